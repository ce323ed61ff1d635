/*
 * Declares SpecialType with three members; Meet, value 0, is the default.
 */
namespace PowerPredictLib
{
    public enum SpecialType
    {
        Meet,
        Broswer,
        Media,
    }
}
