using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Runtime.Remoting.Contexts;
using System.Windows.Forms;
using System.Security.AccessControl;
using Evritra.VantageService.Utilities;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Evritra.Vantage;
using System.ServiceProcess;

using System.Management;
using SmartChargePlus.NetworkAnalyze;

namespace SmartChargePlus.Helper
{
    public class UserModeHelper
    {
        /// <summary>
        /// Maps each record to its weekday slot (Sunday is index 0) and returns a seven-entry week
        /// of mode values; a day with no record stays 0, and a later record for the same weekday
        /// overwrites an earlier one.
        /// </summary>
        public static int[] UserModeDataAnalyze(List<TemporaryUserMode> query)
        {
            int[] weeks = new int[7];
            try
            {
                foreach (TemporaryUserMode cs in query)
                {
                    int dayOfWeek = (int)cs.inferDate.DayOfWeek;
                    weeks[dayOfWeek] = (int)cs.userMode;
                }
            }
            catch (Exception ex)
            {               
                // Any exception while filling the week, for example a null list or a null record,
                // makes the whole result null instead of a partial week.
                return null;
            }


            // Both counts are taken before any slot is rewritten, so AllFullCharge wins over
            // LessFullCharge when both appear in the week.
            int origin_full_count = weeks.Where(v => v == (int)UserMode.AllFullCharge).Count();
            int origin_less_count = weeks.Where(v => v == (int)UserMode.LessFullCharge).Count();
            if(origin_full_count > 0)
            {
                // Every slot except AllClimping is overwritten, including empty 0 days; for
                // example [0, AllClimping, LessFullCharge, 0, 0, 0, 0] becomes [Less, AllClimping,
                // Less, Less, Less, Less, Less].
                for(int i = 0; i < weeks.Length; i++)
                {
                    if (weeks[i] != (int)UserMode.AllClimping)
                    {
                        weeks[i] = (int)UserMode.AllFullCharge;
                    }
                }
                
            } else if(origin_less_count > 0)
            {
                for (int i = 0; i < weeks.Length; i++)
                {
                    if (weeks[i] != (int)UserMode.AllClimping)
                    {
                        weeks[i] = (int)UserMode.LessFullCharge;
                    }
                }
            }
           
            // When the week holds neither AllFullCharge nor LessFullCharge, the per-day values are
            // returned unchanged.
            return weeks;
        }

        /// <summary>
        /// user使用智充大于7天，没有选择智充模式后使用智充模式，根据所弹提示框类型（1、更改为全时制2、更改为延长寿命模式3、延长寿命仅国补）设置相应智充模式
        /// </summary>
        /// <param name="userMode"></param>
        public static void SetUserMode(UserMode userMode)
        {
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE, userMode, RegistryValueKind.DWord);
            // Clearing the timer here means Apply finds an empty value and shows no follow-up
            // dialog for an earlier timed mode.
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE_TIMER, string.Empty,RegistryValueKind.String);
            // recommend and choice are both set to the same mode, so a later SetUserModeTimer call
            // with this mode is skipped by its recommend check.
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "recommend", userMode, RegistryValueKind.DWord);
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "choice", userMode, RegistryValueKind.DWord);
        }
        /// <summary>
        /// user第一次使用缓解修复模式，自动切换为延长寿命或延长寿命+快速充电模式，根据所弹提示框类型（2、更改为延长寿命模式3、延长寿命仅国补）设置相应智充模式
        /// </summary>
        /// <param name="userMode"></param>
        public static void SetUserModeTimer(UserMode userMode, int dialogType)
        {
            //获取共享信息recommend
            var recommend = RegistryHelperEx.GetMachineRegItemVal<int>(Constant.SMARTCHARGE_PATH + "\\" + Constant.USER_MODE, "recommend");
            // 1.写入共享，设置系统当前日期
            // Constant.USER_MODE_TIMER设置键值为开始计时的日期，使用USER_MODE_TIMER判断是否为第一次启动计时缓解修复模式
            // userModeTimer 其中dialogType字段为记录软件所客户打开时弹出的Dialog，根据不同的Dialog设置客户接受Dialog后的智充模式
            UserModeTimer userModeTimer = new UserModeTimer() { timer = DateTime.Now.Date , dialogType = dialogType};
            //判断是窗口1，2
            if (userMode == UserMode.LessFullCharge)
            {
                // When "recommend" already holds LessFullCharge (3), nothing is
                // written, so the timer, mode, recommend and choice all keep their earlier values.
                if (recommend != (int)UserMode.LessFullCharge)
                {
                    //判断recommend是窗口一时,除USER_MODE_TIMER，其他信息更改
                    RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE_TIMER, JsonConvert.SerializeObject(userModeTimer), RegistryValueKind.String);
                    //大于7天后修改成缓解修复模式
                    RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE, userMode, RegistryValueKind.DWord);
                    // recommend is written together with the timer, which makes the check above
                    // fail on later calls with the same mode; the timer keeps its first date and
                    // the wait in Apply is not restarted.
                    RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "recommend", userMode, RegistryValueKind.DWord);
                    RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "choice", userMode, RegistryValueKind.DWord);
                    
                }
                
            } else if (userMode == UserMode.AllClimping)
            {
                // Any mode other than LessFullCharge or AllClimping falls through both branches
                // and writes nothing.
                if (recommend != (int)UserMode.AllClimping)
                {
                    //判断recommend是窗口二时,除第一次使用具有特殊性，USER_MODE_TIMER为上一次信息，其他信息更改
                    RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE_TIMER, JsonConvert.SerializeObject(userModeTimer), RegistryValueKind.String);
                    //大于7天后修改成缓解修复模式
                    RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE, userMode, RegistryValueKind.DWord);
                    RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "recommend", userMode, RegistryValueKind.DWord);
                    RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "choice", userMode, RegistryValueKind.DWord);
                }
            }


            
        }
        /// <summary>
        /// user自主更改智充模式，修改当前智充模式，不影响week数据
        /// </summary>
        /// <param name="userMode"></param>
        public static void ChoiceChangeUserMode(UserMode userMode)
        {
            //修改智充模式
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE, userMode, RegistryValueKind.DWord);
            //消除缓解模式下记录的json信息(即使没有该信息也下修改为空)
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE_TIMER, string.Empty, RegistryValueKind.String);

            //修改Choice,保留recommend用于延长缓解修复模式生效
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "choice", userMode, RegistryValueKind.DWord);

            //是否要更改week数据
            //获取week
            var weeks = RegistryHelperEx.GetMachineRegItemVal<string>(Constant.SMARTCHARGE_PATH + "\\" + Constant.USER_MODE, "weeks");

            // A missing or empty weeks value skips the rewrite, but the mode, timer and choice
            // above are already written.
            if (!string.IsNullOrEmpty(weeks))
            {
                List<UserMode> weekModes = JsonConvert.DeserializeObject<List<UserMode>>(weeks);
                for (int i = 0; i < weekModes.Count(); i++)
                {
                    // Days stored as 0 had no data and stay 0 whatever mode is chosen.
                    if(weekModes[i] != 0)
                    {
                        // LessFullCharge and AllFullCharge replace every recorded day, including
                        // AllClimping days.
                        if (userMode == UserMode.LessFullCharge || userMode == UserMode.AllFullCharge)
                        {
                            weekModes[i] = userMode;
                        }
                        else if (weekModes[i] == UserMode.AllClimping)
                        {
                            // Any other chosen mode keeps AllClimping days; for example weeks [0,
                            // AllClimping, AllFullCharge] with a chosen mode X become [0,
                            // AllClimping, X].
                            continue;
                        }
                        else
                        {
                            weekModes[i] = userMode;
                        }
                    }
                }

                // The rewritten list is serialized back into the same weeks value, replacing the
                // stored week.
                RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "weeks", JsonConvert.SerializeObject(weekModes), RegistryValueKind.String);
            }

            // Called last, after the mode, timer, choice and weeks values have all been written.
            SmartChargeHelper.TramsformUserModeToSetting();

        }

        /// <summary>
        /// Same writes as ChoiceChangeUserMode, minus the weeks rewrite: recommend and the stored
        /// week keep their values.
        /// </summary>
        public static void ChoiceUnChangeUserMode(UserMode userMode)
        {
            //修改智充模式
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE, userMode, RegistryValueKind.DWord);

            //消除缓解模式下记录的json信息(即使没有该信息也下修改为空)
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, Constant.USER_MODE_TIMER, string.Empty, RegistryValueKind.String);

            //修改Choice,保留recommend用于延长缓解修复模式生效
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "choice", userMode, RegistryValueKind.DWord);

            // Called after the three registry writes above, matching the order in
            // ChoiceChangeUserMode.
            SmartChargeHelper.TramsformUserModeToSetting();
        }

        /// <summary>
        /// 设置用户模式的周记录
        /// </summary>
        /// <param name="weeks"></param>
        public static void SetUserModeWeeks(string weeks)
        {
            // The string is stored as given, with no parsing; ChoiceChangeUserMode later reads it
            // back as a JSON list of modes.
            RegistryHelperEx.SetMachineSmartChargeItemValEx(Constant.USER_MODE, "weeks", weeks, RegistryValueKind.String);
        }

        //应用智充过后的功效
        public static void Apply()
        {
            LogUtil.Logger.Info("Apply Start!");
            
            // In long battery mode or during a battery reset, Apply stops before reading any smart
            // charge state.
            if(SmartChargeHelper.IsLongBatteryMode() || SmartChargeHelper.IsBatteryReset()) { return; }

            //更改判断条件 state changing
            bool _open1 = SmartChargeHelper.IsSmartChargeOpenOpen();

            bool _select = SmartChargeHelper.IsSmartChargeManualSelect();     
            LogUtil.Logger.Info($"Apply _open1:{_open1}, _select:{_select}, condition: {!_open1 | _select}");
            // Both flags are already read, so the non-short-circuit | changes nothing; Apply
            // continues only when smart charge is open and not manually selected.
            if (!_open1 | _select) { return; }

            var userModeTimer = RegistryHelperEx.GetMachineRegItemVal<string>(Constant.SMARTCHARGE_PATH + "\\" + Constant.USER_MODE, Constant.USER_MODE_TIMER);
            if (!string.IsNullOrEmpty(userModeTimer))
            {
                UserModeTimer modeTimer = JsonConvert.DeserializeObject<UserModeTimer>(userModeTimer);
                // Only whole days count and the test is strictly greater than 7: a timer dated the
                // 1st gives 7 on the 8th (no dialog) and 8 on the 9th (dialog).
                if ((DateTime.Now.Date - modeTimer.timer).Days > 7)
                {

                    // The timer is not cleared here, so the same dialog shows on every later Apply
                    // until SetUserMode or one of the Choice methods empties it; a dialogType
                    // other than 1, 2 or 3 shows nothing.
                    switch (modeTimer.dialogType)
                    {
                        case 1:
                            SmartChargeHelper.ShowSmartChargeDialog("SmartCharge2", "1");
                            break;

                        case 2:
                            SmartChargeHelper.ShowSmartChargeDialog("SmartCharge2", "2");
                            break;

                        case 3:
                            SmartChargeHelper.ShowSmartChargeDialog("SmartCharge2", "3");
                            break;
                    }
                }
            }
        }

        
    }
}
