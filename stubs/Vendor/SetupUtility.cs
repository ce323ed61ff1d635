// Stand-in for the vendor's setup utility (Evritra.Vantage.SetupUtility): the helper's command line,
// progress printed for the setup that launched it, folder helpers and the subscription model.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Evritra.Modern.CoreTypes.Models;

namespace Evritra.Vantage.SetupUtility.Helpers
{
    public class Param
    {
        public string Command { get; set; } = string.Empty;

        public string TempFolder { get; set; } = string.Empty;

        public string InstallFolder { get; set; } = string.Empty;

        public string InstParam { get; set; } = string.Empty;
    }

    public static class LaunchParamHelper
    {
        /// <summary>
        /// "COMMAND [/TempFolder=DIR] [/InstallFolder=DIR] [/InstParam=TEXT]"; keys ignore case.
        /// </summary>
        public static Param ToParam(string[] args)
        {
            var param = new Param();
            for (var i = 0; i < args.Length; i++)
            {
                var split = args[i].IndexOf('=');
                var key = split < 0 ? string.Empty : args[i].Substring(0, split).ToLowerInvariant();
                var value = split < 0 ? args[i] : args[i].Substring(split + 1);
                switch (key)
                {
                    case "/tempfolder": param.TempFolder = value; break;
                    case "/installfolder": param.InstallFolder = value; break;
                    case "/instparam": param.InstParam = value; break;
                    default:
                        if (i == 0)
                        {
                            param.Command = args[i];
                        }

                        break;
                }
            }

            return param;
        }
    }

    public static class ProgressReportHelper
    {
        public static void ReportProgress(string step, int percent) => Console.WriteLine($"Progress {percent}%: {step}");

        public static void ReportException(Exception exception) => Console.WriteLine("Failed: " + exception.Message);
    }
}

namespace Evritra.Vantage.SetupUtility.Utilities
{
    public static class DirectoryUtil
    {
        public static bool CreateFolderIfNotExisted(string path)
        {
            try
            {
                return Directory.CreateDirectory(path).Exists;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace Evritra.Vantage.SetupUtility.Cleanup
{
    public class CleanupManager
    {
        private static readonly CleanupManager Instance = new CleanupManager();

        public static CleanupManager GetInstance() => Instance;

        /// <summary>
        /// The setup utility registers no leftovers of its own in this build: nothing to clean.
        /// </summary>
        public void Cleanup()
        {
        }
    }
}

namespace Evritra.Vantage.SetupUtility.Model
{
    [XmlRoot("PackageSubscription")]
    public class PackageSubscription
    {
        [XmlArray("Packages")]
        public List<Package> PackageList { get; set; } = new List<Package>();
    }

    public class Package
    {
        public PackageInformation PackageInformation { get; set; }

        public List<Filter> ApplicabilityFilter { get; set; } = new List<Filter>();
    }

    public class PackageInformation
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
    }
}
