/*
 * Keeps a fixed table of specially handled applications, each with a category, a process name and
 * two display names, and derives lists from it. The static constructor appends every process name
 * in the table to the auto-start exclusion list, which then holds three fixed names plus eight
 * from the table.
 */
using System.Collections.Generic;
using System.Linq;

namespace PowerPredictLib
{
    public class SpecialApp
    {
        public SpecialType type;
        public string processName;
        public string uiName;
        /// <summary>
        /// For browser and media entries this equals uiName; only the meeting entries give a
        /// different text.
        /// </summary>
        public string meetUIname;
    }

    public class SpecialAppManager
    {
        public  static List<SpecialApp> special_apps = new List<SpecialApp>() {
                    new SpecialApp { type = SpecialType.Meet, processName = "ms-teams", uiName = "Microsoft Teams", meetUIname = "Microsoft Teams(会議中)"},
                    new SpecialApp { type = SpecialType.Meet, processName = "Zoom", uiName = "Zoom", meetUIname = "Zoom(会議中)" },
                    new SpecialApp { type = SpecialType.Meet, processName = "LINE", uiName = "LineCall", meetUIname = "LineCall(通話中)" },
                    new SpecialApp { type = SpecialType.Meet, processName = "Discord", uiName = "Discord", meetUIname = "Discord(通話中)" },
                    new SpecialApp { type = SpecialType.Broswer, processName = "msedge", uiName = "Microsoft Edge" ,meetUIname = "Microsoft Edge"},
                    new SpecialApp { type = SpecialType.Broswer, processName = "chrome", uiName = "Google Chrome" ,meetUIname = "Google Chrome"},
                    new SpecialApp { type = SpecialType.Broswer, processName = "firefox", uiName = "Mozilla Firefox" ,meetUIname = "Mozilla Firefox"},
                    new SpecialApp { type = SpecialType.Media, processName = "Microsoft.Media.Player", uiName = "Windows メディア プレーヤー" ,meetUIname = "Windows メディア プレーヤー"},
        };

        /// <summary>
        /// Returns the shared list itself, so a caller that adds or removes names changes it for
        /// every later caller.
        /// </summary>
        public static List<string> GetExceptAutoStartProcess()
        {
            return except_auto_start_app_processes;
        }

        static List<string> except_auto_start_app_processes = new List<string>() {
            "OneDrive",
            "Copilot",
            "Xbox",
        };

        /// <summary>
        /// Field initializers run before this body, so both lists already exist when the names are
        /// appended. It runs once per application domain.
        /// </summary>
        static SpecialAppManager()
        {
            except_auto_start_app_processes.AddRange(GetSpecialProcesses());
        }

        public static List<string> GetSpecialProcesses()
        {
            return special_apps.Select(v=>v.processName).ToList();
        }

        /// <summary>
        /// These filters build a new list on each call, but the SpecialApp objects in it are the
        /// table's own instances.
        /// </summary>
        public static List<SpecialApp> GetMeetApps()
        {
            return special_apps.Where(v => v.type == SpecialType.Meet).ToList();
        }

        public static List<SpecialApp> GetMedialAndBroswer()
        {
            return special_apps.Where(v => v.type == SpecialType.Media || v.type == SpecialType.Broswer).ToList();
        }
    }
}
