namespace SmartChargePlus.Helper
{
    /// <summary>
    /// Stands in for the Modern Standby usage record of Windows, which does not exist here: no
    /// standby session is recorded, so the rate is 0 over any number of days.
    /// </summary>
    public class SmartStandbyHelper
    {
        public static double GetSmartStandbyModsRate(int days)
        {
            return 0;
        }
    }
}
