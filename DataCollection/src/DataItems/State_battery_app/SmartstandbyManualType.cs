namespace DataCollection.DataItems.State_battery_app
{
    /// <summary>
    /// Whether Smart Standby keeps its default active time (07:00 to 23:00, day mask 130).
    /// </summary>
    public enum SmartstandbyManualType
    {
        Ismanualdefault_tuning = 0,
        Ismanualdefault_default = 1,
    }
}
