/*
 * Lists user modes; Unkown is zero, so it is the default.
 */
namespace SmartChargePlus.NetworkAnalyze
{
    public enum UserMode
    {
        Unkown,
        AllFullCharge,
        MoreFullCharge,
        LessFullCharge,
        AllClimping
    }
}
