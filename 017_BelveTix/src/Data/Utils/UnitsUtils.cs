/*
 * Returns 1 when the drawing units value lies in 4–7 or 11–17 inclusive, and 0 for any other
 * value.
 */
namespace BelveTix.Data.Utils
{
    public static class UnitsUtils
    {
        public static int DrawingUnitsToUnits(int drawingUnits)
        {
            return drawingUnits switch
            {
                >= 4 and <= 7 => 1,
                >= 11 and <= 17 => 1,
                _ => 0 // default
            };
        }
    }
}
