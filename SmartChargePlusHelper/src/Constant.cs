/*
 * Re-exports two SmartCharge registry names from DataCollection's Constants and adds the
 * userModeTimer name.
 */
using DataCollection;

namespace SmartChargePlus.Helper
{
    public class Constant
    {
        public const string SMARTCHARGE_PATH = Constants.SMARTCHARGE_REG_PATH;
        public const string USER_MODE = Constants.SMARTCHARGE_USERMODE_REG_KEY_NAME;
        public const string USER_MODE_TIMER = "userModeTimer";
    }
}
