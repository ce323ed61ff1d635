using DataCollection.Helper;
using System;
using System.Security.Cryptography;
using static Logging.Logger;

namespace DataCollection
{
    /// <summary>
    /// Shared values for the whole collector. Everything here is a compile-time const except
    /// DEPLOY_FOLDER, which is computed once at type initialisation because it depends on the
    /// machine's common application data folder. Registry paths are relative to whatever hive the
    /// caller opens. Several unrelated groups reuse the same numbers, so a value only has meaning
    /// next to the constant it is compared against. For example ALS_UNSUPPORTED and ALS_OFF are
    /// both 0, and SMARTCHARGE_MANUAL_SELECT is 0 too. Event reason codes are strings, not numbers,
    /// so they must be compared as text; "15" appears under two names. ESTIMATEDRUNTIME_10MIN_TIMER
    /// is in milliseconds: 10 * 60 * 1000 = 600000.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// The deploy folder_
        /// </summary>
        public static readonly string DEPLOY_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+ "\\CALTETIX\\Power\\DataCollection";

        /// <summary>
        /// Package identity strings are matched as exact text, so any change must match the
        /// installed package name character for character.
        /// </summary>
        public const string CON_APPPACKAGENAME = "B3CD3740.LAVIE5.0";
        /// <summary>
        /// This is kept separate from CON_APPPACKAGENAME; code that checks for either package has
        /// to test both values.
        /// </summary>
        public const string COM_APPPACKAGENAME = "B3CD3740.PC3.0";

        //RE050189 XPS機と注文Galaxy PBS機判定機能(クロール廃止) R5 ins Srt
        /// <summary>
        /// The preload packagename_file
        /// </summary>
        public const string PRELOAD_PACKAGE_FILENAME = "MFGSTAT";
        //RE050189 XPS機と注文Galaxy PBS機判定機能(クロール廃止) R5 ins End

        //Registry keys name
        public const string CALTETIX_REG_PATH = @"SOFTWARE\CALTETIX";
        /// <summary>
        /// This must stay equal to the last segment of DATACOLLECTION_REG_PATH, because the key is
        /// sometimes opened by name under CALTETIX_REG_PATH and sometimes by full path.
        /// </summary>
        public const string DATACOLLECTION_REG_KEY_NAME = @"DataCollection";
        /// <summary>
        /// This is the full path of CALTETIX_REG_PATH plus DATACOLLECTION_REG_KEY_NAME; the
        /// per-collector values such as state_count and send_gadata_interval are named relative to
        /// it.
        /// </summary>
        public const string DATACOLLECTION_REG_PATH = @"SOFTWARE\CALTETIX\DataCollection";
        /// <summary>
        /// This subkey sits under the DataCollection key and is a different location from
        /// COEFFICIENT_REG_PATH, which sits under PowerSavingMode; mixing the two up reads or
        /// writes the wrong coefficient.
        /// </summary>
        public const string POWERPREDICT_REG_PATH = @"SOFTWARE\CALTETIX\DataCollection\Coefficient";
        /// <summary>
        /// The state_ count_ reg_ key_ name
        /// </summary>
        public const string STATECOUNT_REG_KEY_NAME = "state_count";
        /// <summary>
        /// The os_ enter_ time_ reg_ key_ name
        /// </summary>
        public const string OS_ENTER_TIME_REG_KEY_NAME = "os_enter_s0_time";
        /// <summary>
        /// The totalenergyconsumption_ reg_ key_ name
        /// </summary>
        public const string TOTAL_ENERGYCONSUMPTION_REG_KEY_NAME = "total_energycon_sumption";
        /// <summary>
        /// The sendgadata_ interval_ reg_ key_ name
        /// </summary>
        public const string SEND_GADATA_INTERVAL_REG_KEY_NAME = "send_gadata_interval";
        /// <summary>
        /// The APP uninstall registry path
        /// </summary>
        public const string APP_UNINSTALL_REG_PATH = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{BDCD6BA7-FCB9-4B41-97FF-0EFABD6384B9}_is1";
        /// <summary>
        /// The app display name
        /// </summary>
        public const string APP_UNINSTALL_APPNAME_KEYNAME = "DisplayName";
        //2019.06.27 2in1チューニング ins Srt AIDC機能
        /// <summary>
        /// The networ k_ reg_ path
        /// </summary>
        public const string NETWORK_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\Network";
        /// <summary>
        /// The usag e_ locatio n_ reg_ path
        /// </summary>
        public const string USAGE_LOCATION_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\Network\network";
        /// <summary>
        /// The usag e_ locatio n_ reg_ ke y_ name
        /// </summary>
        public const string USAGE_LOCATION_REG_KEY_NAME = "network";
        /// <summary>
        /// The usag e_ locatio n_ reg_ ke y_ valu e_ name
        /// </summary>
        public const string USAGE_LOCATION_REG_KEY_VALUE_NAME = "network";
        /// <summary>
        /// The usag e_ locatio n_ reg_ valu e_ name
        /// </summary>
        public const string USAGE_LOCATION_REG_VALUE_NAME = "idType";
        /// <summary>
        /// The usag e_ locatio n_ outday
        /// </summary>
        public const string USAGE_LOCATION_OUTDAY = "2";
        /// <summary>
        /// The usag e_ locatio n_ base
        /// </summary>
        public const string USAGE_LOCATION_BASE = "1";
        /// <summary>
        /// The usag e_ locatio n_ uncertain
        /// </summary>
        public const string USAGE_LOCATION_UNCERTAIN = "0";
        //2019.06.27 2in1チューニング ins End AIDC機能

        //[/RE50395] AIパワーマネジメント 巻き戻り対策1（R5,ins,srt、登録系）レジストリ実装修正 AIDC無し srt
        /// <summary>
        /// The npspee d_ re g_ path
        /// </summary>
        public const string NPSPEED_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed";
        /// <summary>
        /// The power savin g_ mod e_ re g_ path
        /// </summary>
        public const string POWERSAVINGMODE_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\PowerSavingMode";
        /// <summary>
        /// The power savin g_ mod e_ re g_ ke y_ name
        /// </summary>
        public const string POWERSAVINGMODE_REG_KEY_NAME = "PowerSavingMode";
        /// <summary>
        /// The workmod l_ typ e_ re g_ valu e_ name
        /// </summary>
        public const string WORKMODELTYPE_REG_VALUE_NAME = "WorkModelType";
        //[/RE50395] AIパワーマネジメント 巻き戻り対策1（R5,ins,srt、登録系）レジストリ実装修正 AIDC無し End
        /// <summary>
        /// The preload ve r_ re g_ ke y_ name
        /// </summary>
        public const string PRELOAD_VERSION_REG_KEY_NAME = "PreloadVersion";

        //RE50122 R4を修正
        //Enum PowerSaveMode デフォルト、ロング、エコ
        /// <summary>
        /// The eco mod e_ default
        /// </summary>
        public const int ECO_MODE_DEFAULT = 0;

        /// <summary>
        /// The eco mod e_ longbattery
        /// </summary>
        public const int ECO_MODE_LONGBATTERY = 1;

        /// <summary>
        /// The eco mod e_ eco
        /// </summary>
        public const int ECO_MODE_ECO = 2;

        //RE50126 R4-1 省電力切り替えの判斷
        /// <summary>
        /// The energysaver_ reg_ key_ name
        /// </summary>
        public const string ENERGYSAVER_REG_KEY_NAME = "aSystemEnergySaver";
        /// <summary>
        /// The energysaver_ unkown
        /// </summary>
        public const int ENERGYSAVER_UNKOWN = -1;

        /// <summary>
        /// The energysaver_ off
        /// </summary>
        public const int ENERGYSAVER_OFF = 0;

        /// <summary>
        /// The energysaver_ on
        /// </summary>
        public const int ENERGYSAVER_ON = 1;

        /// <summary>
        /// The NPU unsupport
        /// </summary>
        public const string NPU_UNSUPPORT = "-1";

        /// <summary>
        /// The NPU off
        /// </summary>
        public const string NPU_OFF = "0";

        /// <summary>
        /// The NPU on
        /// </summary>
        public const string NPU_ON = "1";

        /// <summary>
        /// The NPU unsupport value
        /// </summary>
        public const string NPU_UNSUPPORT_VALUE = "unsupported";

        /// <summary>
        /// The NPU off value
        /// </summary>
        public const string NPU_OFF_VALUE = "off";

        /// <summary>
        /// The NPU on value
        /// </summary>
        public const string NPU_ON_VALUE = "on";


        //RE050121 R4-2
        /// <summary>
        /// The al s_ re g_ path
        /// </summary>
        public const string ALS_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\ALS";
        /// <summary>
        /// The al s_ re g_ ke y_ name
        /// </summary>
        public const string ALS_REG_KEY_NAME = "ALS";
        /// <summary>
        /// The al s_ re g_ capibilit y_ valu e_ name
        /// </summary>
        public const string ALS_REG_CAPIBILITY_VALUE_NAME = "Capibility";
        /// <summary>
        /// The al s_ unsupported
        /// </summary>
        public const int ALS_UNSUPPORTED = 0;

        /// <summary>
        /// The al s_ supported
        /// </summary>
        public const int ALS_SUPPORTED = 1;
        /// <summary>
        /// The al s_ re g_ ke y_ chec k_ valu e_ name
        /// </summary>
        public const string ALS_REG_KEY_CHECK_VALUE_NAME = "AlsCheckVal";
        /// <summary>
        /// The al s_ off
        /// </summary>
        public const int ALS_OFF = 0;

        /// <summary>
        /// The al s_ on
        /// </summary>
        public const int ALS_ON = 1;

        /// <summary>
        /// The calende r_ re g_ path
        /// </summary>
        public const string CALENDER_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\Calender";
        /// <summary>
        /// The calende r_ re g_ ke y_ name
        /// </summary>
        public const string CALENDER_REG_KEY_NAME = "Calender";
        /// <summary>
        /// The calende r_ re g_ typ e_ valu e_ name
        /// </summary>
        public const string CALENDER_REG_TYPE_VALUE_NAME = "type";
        /// <summary>
        /// The calende r_ unsupported
        /// </summary>
        public const int CALENDER_UNSUPPORTED = 0;

        /// <summary>
        /// The calende r_ supported
        /// </summary>
        public const int CALENDER_SUPPORTED = 1;
        /// <summary>
        /// The calende r_ off
        /// </summary>
        public const int CALENDER_OFF = 0;

        /// <summary>
        /// The calende r_ on
        /// </summary>
        public const int CALENDER_ON = 1;

        //RE315244 AIDC PCでのオフアイ機能不具合改修
        /// <summary>
        /// The lenov o_ re g_ path
        /// </summary>
        public const string EVRITRA_REG_PATH = @"SOFTWARE\WOW6432Node\Evritra";
        /// <summary>
        /// The smartstandby_ re g_ path
        /// </summary>
        public const string SMARTSTANDBY_REG_PATH = @"SOFTWARE\WOW6432Node\Evritra\SmartStandby";
        /// <summary>
        /// The smartstandby_ re g_ ke y_ name
        /// </summary>
        public const string SMARTSTANDBY_REG_KEY_NAME = "SmartStandby";
        /// <summary>
        /// The smartstandby_ isenable d_ re g_ valu e_ name
        /// </summary>
        public const string SMARTSTANDBY_ISENABLED_REG_VALUE_NAME = "IsEnabled";
        /// <summary>
        /// The smartstandby_ unsupported
        /// </summary>
        public const int SMARTSTANDBY_UNSUPPORTED = 0;

        /// <summary>
        /// The smartstandby_ supported
        /// </summary>
        public const int SMARTSTANDBY_SUPPORTED = 1;
        /// <summary>
        /// The smartstandby_ off
        /// </summary>
        public const int SMARTSTANDBY_OFF = 0;

        /// <summary>
        /// The smartstandby_ on
        /// </summary>
        public const int SMARTSTANDBY_ON = 1;
        /// <summary>
        /// The smartstandby_ isautonomi c_ re g_ valu e_ name
        /// </summary>
        public const string SMARTSTANDBY_ISAUTONOMIC_REG_VALUE_NAME = "IsAutonomic";
        /// <summary>
        /// The smartstandb y_ autonomi c_ off
        /// </summary>
        public const int SMARTSTANDBY_AUTONOMIC_OFF = 0;

        /// <summary>
        /// The smartstandb y_ autonomi c_ on
        /// </summary>
        public const int SMARTSTANDBY_AUTONOMIC_ON = 1;
        /// <summary>
        /// The smartstandb y_ autonomi c_ re g_ path
        /// </summary>
        public const string SMARTSTANDBY_AUTONOMIC_REG_PATH = @"SOFTWARE\WOW6432Node\Evritra\SmartStandby\Autonomic";
        /// <summary>
        /// The smartstandb y_ activehour s_ re g_ valu e_ name
        /// </summary>
        public const string SMARTSTANDBY_ACTIVEHOURS_REG_VALUE_NAME = "SmartActiveHours";
        /// <summary>
        /// The smartstandb y_ activetimestar t_ re g_ valu e_ name
        /// </summary>
        public const string SMARTSTANDBY_ACTIVETIMESTART_REG_VALUE_NAME = "ActiveTimeStart";
        /// <summary>
        /// The smartstandb y_ activetimestar t_ deaul t_ value
        /// </summary>
        public const string SMARTSTANDBY_ACTIVETIMESTART_DEAULT_VALUE = "07:00";
        /// <summary>
        /// The smartstandb y_ activetimeen d_ re g_ valu e_ name
        /// </summary>
        public const string SMARTSTANDBY_ACTIVETIMEEND_REG_VALUE_NAME = "ActiveTimeEnd";
        /// <summary>
        /// The smartstandb y_ activetimeen d_ deaul t_ value
        /// </summary>
        public const string SMARTSTANDBY_ACTIVETIMEEND_DEAULT_VALUE = "23:00";
        /// <summary>
        /// The smartstandb y_ dayofweekof f_ re g_ valu e_ name
        /// </summary>
        public const string SMARTSTANDBY_DAYOFWEEKOFF_REG_VALUE_NAME = "DayOfWeekOff";
        /// <summary>
        /// The smartstandb y_ dayofweekof f_ deaul t_ value
        /// </summary>
        public const int SMARTSTANDBY_DAYOFWEEKOFF_DEAULT_VALUE = 130;
        /// <summary>
        /// The smartstandb y_ auto trained_ off
        /// </summary>
        public const int SMARTSTANDBY_AutoTrained_OFF = 0;

        /// <summary>
        /// The smartstandb y_ auto trained_ on
        /// </summary>
        public const int SMARTSTANDBY_AutoTrained_ON = 1;
        
        /// <summary>
        /// The smar t_ standb y_ manua l_ default
        /// </summary>
        public const int SMARTSTANDBY_MANUAL_DEFAULT = 1;

        /// <summary>
        /// The smar t_ standb y_ manua l_ tuning
        /// </summary>
        public const int SMARTSTANDBY_MANUAL_TUNING = 2;

        /// <summary>
        /// The smartcharge_ off
        /// </summary>
        public const int SMARTCHARGE_OFF = 0;
        /// <summary>
        /// The smartcharge_ re g_ ke y_ name
        /// </summary>
        public const string SMARTCHARGE_REG_KEY_NAME = "SmartCharge";
        /// <summary>
        /// The smartcharge_ re g_ path
        /// </summary>
        public const string SMARTCHARGE_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge";

        //smart charge event
        /// <summary>
        /// The smartchargeevent_ re g_ path
        /// </summary>
        public const string SMARTCHARGEEVENT_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\SmartChargeEvent";
        /// <summary>
        /// The smartchargeevent_ re g_ ke y_ name
        /// </summary>
        public const string SMARTCHARGEEVENT_REG_KEY_NAME = "SmartChargeEvent";
        /// <summary>
        /// The smartchargeevent_ functio n_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGEEVENT_FUNCTION_REG_VALUE_NAME = "SmartChargeFunction";
        /// <summary>
        /// The smartchargeevent_ ope n_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGEEVENT_OPEN_REG_VALUE_NAME = "SmartChargeOpen";
        /// <summary>
        /// The smartchargeevent_ automod e_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGEEVENT_AUTOMODE_REG_VALUE_NAME = "AutoModeSmartCharge";
        /// <summary>
        /// The smartchargeevent_ functio n_ notsupport
        /// </summary>
        public const string SMARTCHARGEEVENT_FUNCTION_NOTSUPPORT = "-1";
        /// <summary>
        /// The smartcharg e_ unsupported
        /// </summary>
        public const int SMARTCHARGE_UNSUPPORTED = 0;

        /// <summary>
        /// The smartcharg e_ supported
        /// </summary>
        public const int SMARTCHARGE_SUPPORTED = 1;

        /// <summary>
        /// The smartcharg e_ use r_ re g_ path
        /// </summary>
        public const string SMARTCHARGE_USERMODE_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge\userMode";
        /// <summary>
        /// The smartcharg e_ use r_ re g_ ke y_ name
        /// </summary>
        public const string SMARTCHARGE_USERMODE_REG_KEY_NAME = "userMode";

        /// <summary>
        /// The smartcharg e_ lo w_ usag e_ re g_ ke y_ name
        /// </summary>
        public const string SMARTCHARGE_LOWUSAGE_REG_KEY_NAME = "lowUsage";
        /// <summary>
        /// The smartcharg e_ use r_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGE_USERMODE_REG_VALUE_NAME = "userMode";
        /// <summary>
        /// The smartcharg e_ isemporar y_ mod e_ enoug h_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGE_ISTEMPORARYMODEENOUGH_REG_VALUE_NAME = "isTemporaryModeEnough";
        /// <summary>
        /// The smartcharg e_ activetim e_ re g_ path
        /// </summary>
        public const string SMARTCHARGE_ACTIVETIME_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\ActiveTime";
        /// <summary>
        /// The smartcharg e_ activetim e_ re g_ ke y_ name
        /// </summary>
        public const string SMARTCHARGE_ACTIVETIME_REG_KEY_NAME = "ActiveTime";
        /// <summary>
        /// The smartcharg e_ reverse_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGE_REVERSE_REG_VALUE_NAME = "reverse";
        /// <summary>
        /// The smartcharge_ revers e_ of wee k_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGE_REVERSEOFWEEK_REG_VALUE_NAME = "reverseOfWeek";
        /// <summary>
        /// The smartcharg e_ typ e_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGE_STEPTYPE_REG_VALUE_NAME = "stepType";

        //smart charge setting
        /// <summary>
        /// The smartcharg e_ settin g_ re g_ path
        /// </summary>
        public const string SMARTCHARGE_SETTING_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\SmartCharge\setting";
        /// <summary>
        /// The smartcharg e_ settin g_ re g_ ke y_ name
        /// </summary>
        public const string SMARTCHARGE_SETTING_REG_KEY_NAME = "setting";
        /// <summary>
        /// The smartcharg e_ settin g_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGE_SETTING_REG_VALUE_NAME = "setting";
        /// <summary>
        /// The smartcharg e_ settin g_ manua l_ key
        /// </summary>
        public const string SMARTCHARGE_SETTING_MANUAL_KEY = "manual";
        /// <summary>
        /// The smartcharg e_ settin g_ typ e_ key
        /// </summary>
        public const string SMARTCHARGE_SETTING_TYPE_KEY = "type";


        //OVAまたは以降のVにあるバッテリ開始終了電池残量%を取得
        /// <summary>
        /// The pwrmgrv_ dat a_ re g_ path
        /// </summary>
        public const string PWRMGRV_DATA_REG_PATH = @"SOFTWARE\WOW6432Node\Evritra\PWRMGRV\ConfKeys\Data";
        /// <summary>
        /// The pwrmgrv_ battery1_ re g_ ke y_ name
        /// </summary>
        public const string PWRMGRV_BATTERY1_REG_KEY_NAME = "Battery1";
        /// <summary>
        /// The pwrmgrv_ battery1_ barcod e_ re g_ ke y_ name
        /// </summary>
        public const string PWRMGRV_BATTERY1_BARCODE_REG_KEY_NAME = @"Barcode Number";
        /// <summary>
        /// The pwrmgrv_ battery1_ star t_ percentag r_ re g_ ke y_ name
        /// </summary>
        public const string PWRMGRV_BATTERY1_START_PERCENTAGR_REG_KEY_NAME = @"ChargeStartPercentage";
        /// <summary>
        /// The pwrmgrv_ battery1_ sto p_ percentag r_ re g_ ke y_ name
        /// </summary>
        public const string PWRMGRV_BATTERY1_STOP_PERCENTAGR_REG_KEY_NAME = @"ChargeStopPercentage";

        /* OVAまたは以降のVにあるサービスのレジストリを定義*/
        /* OVAまたは以降のモード直接インストール定義*/
        /// <summary>
        /// The smartcharg e_ autonottrained
        /// </summary>
        public const int SMARTCHARGE_AUTONOTTRAINED = 0;

        //AUTO モード
        //smartcharge profile
        /// <summary>
        /// The smartcharg e_ autoprofile1
        /// </summary>
        public const int SMARTCHARGE_AUTOPROFILE1 = 1;
        /// <summary>
        /// The smartcharg e_ autoprofile2
        /// </summary>
        public const int SMARTCHARGE_AUTOPROFILE2 = 2;
        /// <summary>
        /// The smartcharg e_ autoprofile3
        /// </summary>
        public const int SMARTCHARGE_AUTOPROFILE3 = 3;
        /// <summary>
        /// The smartcharg e_ autoprofile4
        /// </summary>
        public const int SMARTCHARGE_AUTOPROFILE4 = 4;

        //MANUAL モード
        //smartcharge profile
        /// <summary>
        /// The smartcharg e_ manuala l_ profil e_ notselect
        /// </summary>
        public const int SMARTCHARGE_MANUALPROFILE_NOTSELECT = -1;
        /// <summary>
        /// The smartcharg e_ manuala l_ profil e1
        /// </summary>
        public const int SMARTCHARGE_MANUALPROFILE1 = 1;
        /// <summary>
        /// The smartcharg e_ manuala l_ profil e2
        /// </summary>
        public const int SMARTCHARGE_MANUALPROFILE2 = 2;
        /// <summary>
        /// The smartcharg e_ manuala l_ profil e3
        /// </summary>
        public const int SMARTCHARGE_MANUALPROFILE3 = 3;
        /// <summary>
        /// The smartcharg e_ manuala l_ profil e4
        /// </summary>
        public const int SMARTCHARGE_MANUALPROFILE4 = 4;

        //R4-6 smartcharge で夜用の ServiceModeID の取得変更 20190327
        /// <summary>
        /// The smartcharg e_ autoprofil e1_ night
        /// </summary>
        public const int SMARTCHARGE_AUTOPROFILE1_NIGHT = 5;
        /// <summary>
        /// The smartcharg e_ autoprofil e2_ night
        /// </summary>
        public const int SMARTCHARGE_AUTOPROFILE2_NIGHT = 6;
        /// <summary>
        /// The smartcharg e_ autoprofil e3_ night
        /// </summary>
        public const int SMARTCHARGE_AUTOPROFILE3_NIGHT = 7;
        /// <summary>
        /// The smartcharg e_ autoprofil e4_ night
        /// </summary>
        public const int SMARTCHARGE_AUTOPROFILE4_NIGHT = 8;

        //RE050182 2in1対応
        /// <summary>
        /// The smartcharg e_ automod e_ selec t_ autoprofile
        /// </summary>
        public const int SMARTCHARGE_AUTOMODE_SELECT_AUTOPROFILE = 0;

        /// <summary>
        /// The smartcharg e_ automod e_ selec t_ manuala l_ profile
        /// </summary>
        public const int SMARTCHARGE_AUTOMODE_SELECT_MANUALPROFILE = 1;


        //R5 smartchargeモードレジスト変更	20190701
        //smart charge profile
        /// <summary>
        /// The smartchargemod e_ manua l_ default
        /// </summary>
        public const string SMARTCHARGEMODE_MANUAL_DEFAULT = "manual_default";
        /// <summary>
        /// The smartchargemod e_ manua l_ tuning
        /// </summary>
        public const string SMARTCHARGEMODE_MANUAL_TUNING = "manual_tuning";

        //2019.06.27 スマート節電状態通知　オート承認等データ　ins Srt AIDC機能
        /// <summary>
        /// Flag for Indicates whether next day is possible Modifications（0:manual 1:automatic）
        /// </summary>
        public const int SMARTCHARGE_AUTOMATIC_SELECT = 1;

        /// <summary>
        /// The smartcharg e_ manua l_ select
        /// </summary>
        public const int SMARTCHARGE_MANUAL_SELECT = 0;

        /// <summary>
        /// The smartcharg e_ week s_ re g_ valu e_ name
        /// </summary>
        public const string SMARTCHARGE_WEEKS_REG_VALUE_NAME = "weeks";

        /// <summary>
        /// The smartcharg e_ settin g_ days_ key
        /// </summary>
        public const string SMARTCHARGE_SETTING_DAYS_KEY = "days";

        /// <summary>
        /// The camer a_ stat e_ unsupported
        /// </summary>
        public const string CAMERA_STATE_UNSUPPORTED = "unsupported";

        /// <summary>
        /// The camer a_ stat e_ on
        /// </summary>
        public const string CAMERA_STATE_ON = "on";

        /// <summary>
        /// The camer a_ stat e_ off
        /// </summary>
        public const string CAMERA_STATE_OFF = "off";

        /// <summary>
        /// The camer a_ stat e_ close
        /// </summary>
        public const string CAMERA_STATE_CLOSE = "Close";

        /// <summary>
        /// The camer a_ stat e_ open
        /// </summary>
        public const string CAMERA_STATE_OPEN = "Open";

        /// <summary>
        /// The H PD_ stat e_ unsupported
        /// </summary>
        public const string HPD_STATE_UNSUPPORTED = "unsupported";

        /// <summary>
        /// The H PD_ stat e_ on
        /// </summary>
        public const string HPD_STATE_ON = "on";

        /// <summary>
        /// The H PD_ stat e_ off
        /// </summary>
        public const string HPD_STATE_OFF = "off";

        //RE50345 PowerPredict V2 レジストリ、モニタリングスレッド、収集データ　ins Srt
        /// <summary>
        /// The estimatedrunti me_10 min
        /// </summary>
        public const int ESTIMATEDRUNTIME_10MIN = 10;
        /// <summary>
        /// The estimatedrunti me_10 mi n_ timer
        /// </summary>
        public const int ESTIMATEDRUNTIME_10MIN_TIMER = 10 * 60 * 1000;


        /// <summary>
        /// The beforelifeti me_ re g_ valu e_ name
        /// </summary>
        public const string BEFORELIFETIME_REG_VALUE_NAME = "BeforeLifeTime";

        /// <summary>
        /// The effectivelifeti me_ re g_ valu e_ name
        /// </summary>
        public const string EFFECTIVELIFETIME_REG_VALUE_NAME = "EffectiveLifeTime";

        //Registry keys name
        /// <summary>
        /// The machineinf o_ re g_ path
        /// </summary>
        public const string MACHINEINFO_REG_PATH = @"SOFTWARE\\CALTETIX\\MachineInfo";

        /// <summary>
        /// The productnam e_ re g_ valu e_ name
        /// </summary>
        public const string PRODUCTNAME_REG_VALUE_NAME = "ProductName";


        //2019.09.12 スマートポーリング周期設定機能 ins Srt AIDC機能
        /// <summary>
        /// The coefficien t_ re g_ path
        /// </summary>
        public const string COEFFICIENT_REG_PATH = @"SOFTWARE\CALTETIX\NPSpeed\PowerSavingMode\Coefficient";

        /// <summary>
        /// The coefficien t_ re g_ valu e_ name
        /// </summary>
        public const string COEFFICIENT_REG_VALUE_NAME = "Coefficient";

        /// <summary>
        /// The RP c_ endpoin t_ guid
        /// </summary>
        public const string RPC_ENDPOINT_GUID = "1B730CEB-F3EB-4A63-86F5-17FF8841F572";

        // contracts, commands
        /// <summary>
        /// The contrac t_ s k u_ hw
        /// </summary>
        public const string CONTRACT_SKU_HW = "sku_hw";
        /// <summary>
        /// The comman d_ ge t_ scree n_ size
        /// </summary>
        public const string COMMAND_GET_SCREEN_SIZE = "get_screen_size";

        /// <summary>
        /// The contrac t_ usag e_ situatio n_1
        /// </summary>
        public const string CONTRACT_USAGE_SITUATION_1 = "usage_situation_1";
        /// <summary>
        /// The comman d_ lc d_ brightness
        /// </summary>
        public const string COMMAND_LCD_BRIGHTNESS = "lcd_brightness";

        /// <summary>
        /// The contrac t_ stat e_ othe r1
        /// </summary>
        public const string CONTRACT_STATE_OTHER1 = "state_other1";
        /// <summary>
        /// The comman d_ al s_ issupport
        /// </summary>
        public const string COMMAND_ALS_ISSUPPORT = "als_issupport";
        /// <summary>
        /// The comman d_ camer a_ issupport
        /// </summary>
        public const string COMMAND_CAMERA_ISSUPPORT = "camera_issupport";
        /// <summary>
        /// The comman d_ ge t_ camer a_ stat e_ notification
        /// </summary>
        public const string COMMAND_GET_CAMERA_STATE = "get_camera_state";
        /// <summary>
        /// The comman d_ ge t_ displa y_ count
        /// </summary>
        public const string COMMAND_GET_DISPLAY_COUNT = "get_display_count";
        /// <summary>
        /// The comman d_ ge t_ syste m_ executionstat e_ notification
        /// </summary>
        public const string COMMAND_GET_SYSTEM_EXECUTIONSTATE= "get_system_executionstate";

        /// <summary>
        /// The contrac t_ reconnect
        /// </summary>
        public const string CONTRACT_RECONNECT = "ReConnect";

        /// <summary>
        /// The comman d_ connectt o_ server
        /// </summary>
        public const string COMMAND_CONNECTTOSERVER = "ConnectToServer";

        /// <summary>
        /// The contrac t_ datachange
        /// </summary>
        public const string CONTRACT_DATACHANGE = "DataChange";
        /// <summary>
        /// The comman d_ alssatechanged
        /// </summary>
        public const string COMMAND_ALSSTATECHANGED = "OnAlsStateChanged";
        /// <summary>
        /// The comman d_ displaysizechanged
        /// </summary>
        public const string COMMAND_DISPLAYSIZECHANGED = "DisplaySizeChanged";
        /// <summary>
        /// The comman d_ powersuspendchanged
        /// </summary>
        public const string COMMAND_POWERSUSPENDCHANGED = "PowerSuspendChanged";
        /// <summary>
        /// The comman d_ camerasatechanged
        /// </summary>
        public const string COMMAND_CAMERASTATECHANGED = "OnCameraStateChanged";
        /// <summary>
        /// The comman d_ displaycountsatechanged
        /// </summary>
        public const string COMMAND_DISPLAYCOUNTSTATECHANGED = "OnDisplayCountStateChanged";
        /// <summary>
        /// The comman d_ systemexecutionsatechanged
        /// </summary>
        public const string COMMAND_SYSTEMEXECUTIONSTATECHANGED = "OnSystemExecutionStateChanged";

        /// <summary>
        /// The contrac t_ bataryA i_ reconnect
        /// RE381401	【産近Galaxy IPF機】MachineLearningServiceを追加(R5 D6 R4 pro Srt)
        /// </summary>
        public const string CONTRACT_BATTERYAI = "BatteryAI";

        /// <summary>
        /// The comman d_ getvisualprocessdatas
        /// </summary>
        public const string COMMAND_GETVISUALPROCESSDATAS = "GetVisualProcessDatas";

        //前半期間で利用
        /// <summary>
        /// The secon d_ displa y_ count
        /// </summary>
        public const int SECOND_DISPLAY_COUNT = 2;

        // RE336603=> RE357024=> RE358831 機種別電力チューニング【M2 AIDC通知とPcnyを非対象（I4am通知も非対象）、ARKTOSは日付有効化AIDC通知】 srt

        /// <summary>
        /// The even t_ i d_50 6_ fo r_ mod s_ suppor t
        /// </summary>
        public const int EVENT_ID_506_FOR_MODS_SUPPORT = 506;  // 前半期間で対応した506イベント項目内容
        /// <summary>
        /// The even t_ reaso n_ slee p_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_SLEEP_FOR_MODS_SUPPORT = "11";  // 「11」：休止状態復帰（S3→S0）
        /// <summary>
        /// The even t_ reaso n_ butto n_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_BUTTON_FOR_MODS_SUPPORT = "1";  // 「１」：電源ボタン操作
        /// <summary>
        /// The even t_ reaso n_ lidclos e_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_LIDCLOSE_FOR_MODS_SUPPORT = "15";  //「１５」：液晶カバー情報受信
        /// <summary>
        /// The even t_ reaso n_ idletimeou t_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_IDLETIMEOUT_FOR_MODS_SUPPORT = "12"; //「１２」：システムアイドルタイムアウト

        /// <summary>
        /// The even t_ i d_ fo r_ mod s_ no n_ suppor t
        /// </summary>
        public const int EVENT_ID_42_FOR_MODS_NON_SUPPORT = 42;  //　前半期間で対応した４２イベント項目内容
        /// <summary>
        /// The even t_ reaso n_ slee p_ fo r_ mod s_ no n_ suppor t
        /// </summary>
        public const string EVENT_REASON_SLEEP_FOR_MODS_NON_SUPPORT = "4";  //「４」：スリープ状態復帰（S3→S0）

        // RE336603=> RE357024=> RE358831 機種別電力チューニング【M2 AIDC通知とPcnyを非対象（I4am通知も非対象）、ARKTOSは日付有効化AIDC通知】 end

        //RE337291 オフアイチューニング見直し（SOHO de Srt）

        /// <summary>
        /// The even t_ i d_ fo r_ mod s_ suppor t
        /// </summary>
        public const int EVENT_ID_507_FOR_MODS_SUPPORT = 507;  //　S0復帰イベント項目内容
        /// <summary>
        /// The even t_ reaso n_ inputkeyboar d_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_INPUTKEYBOARD_FOR_MODS_SUPPORT = "31";  // 「３１」：キーボード入力
        /// <summary>
        /// The even t_ reaso n_ inputmous e_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_INPUTMOUSE_FOR_MODS_SUPPORT = "32";  //「３２」：マウス入力
        /// <summary>
        /// The even t_ reaso n_ lid_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_LID_FOR_MODS_SUPPORT = "15";     // 「１５」：液晶カバー情報受信
        /// <summary>
        /// The even t_ reaso n_5 2_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_52_FOR_MODS_SUPPORT = "52";     // 「５２」：モニター表示状態変更(-1→1)
        /// <summary>
        /// The even t_ reaso n_acd c_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_ACDC_FOR_MODS_SUPPORT = "5";     // 「５」：アダプター接続状態変更
        /// <summary>
        /// The even t_ reaso n_touchpa d_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_TOUCHPAD_FOR_MODS_SUPPORT = "33";     // 「３３」：タッチパッド操作
        /// <summary>
        /// The even t_ reaso n_25_ fo r_ mod s_ suppor t
        /// </summary>
        public const string EVENT_REASON_25_FOR_MODS_SUPPORT = "25";     //「２５」：ディスプレイ情報受信


        //機種別電力チューニング【M2-2】　srt

        /// <summary>
        /// The powe r_ suspen d_ s0
        /// </summary>
        public const string POWER_SUSPEND_S0 = "s0";
        /// <summary>
        /// The powe r_ suspen d_ s3
        /// </summary>
        public const string POWER_SUSPEND_S3 = "s3";
        /// <summary>
        /// The powe r_ suspen d_ ms
        /// </summary>
        public const string POWER_SUSPEND_MS = "ms";
        /// <summary>
        /// The powe r_ suspen d_ s5
        /// </summary>
        public const string POWER_SUSPEND_S5 = "s5";




        /// <summary>
        /// The powerschemes_ re g_ path
        /// </summary>
        public const string POWERSCHEMES_REG_PATH = @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes";
        /// <summary>
        /// The activepowerschem e_ re g_ valu e_ name
        /// </summary>
        public const string ACTIVEPOWERSCHEME_REG_VALUE_NAME = "ActivePowerScheme";

        //[R5] MS機追加機能のチューニング対応
        /// <summary>
        /// The pollingdurati on_ re g_ valu e_ name
        /// </summary>
        public const string POLLINGDURATION_REG_VALUE_NAME = "l_polling_duration_time";
        /// <summary>
        /// The measuremen t_ versio n_ re g_ valu e_ name
        /// </summary>
        public const string MEASUREMENT_VERSION_REG_VALUE_NAME = "measurement_version";

    }
}
