namespace DataCollection.DataItems.State_battery_app
{
    enum UserMode
    {
        /// <summary>
        /// As the first member it is the value 0, the enum's default.
        /// </summary>
        Unkown,
        AllFullCharge,
        MoreFullCharge,
        LessFullCharge,
        AllClimping
    }
}
