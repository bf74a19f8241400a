using System;

namespace JalvoTor.Common
{
    /// <summary>
    /// Extension helpers on Direction. Every helper that maps a direction throws ArgumentException
    /// for any value other than the four compass directions.
    /// </summary>
    internal static class DirectionExtensions
    {
        /// <summary>
        /// Convenience method to rotate this direction by 90 degrees in the clockwise direction.
        /// </summary>
        public static zaldaNia.Layout.Direction RotateClockwise(this zaldaNia.Layout.Direction d)
        {
            // Rotating clockwise four times returns the input, and this method is the inverse of
            // RotateCounterClockwise.
            switch (d)
            {
                case zaldaNia.Layout.Direction.Up:
                    return zaldaNia.Layout.Direction.Right;
                case zaldaNia.Layout.Direction.Right:
                    return zaldaNia.Layout.Direction.Down;
                case zaldaNia.Layout.Direction.Down:
                    return zaldaNia.Layout.Direction.Left;
                case zaldaNia.Layout.Direction.Left:
                    return zaldaNia.Layout.Direction.Up;
                default:
                    throw new ArgumentException("Invalid direction: " + d);
            }
        }

        /// <summary>
        /// Convenience method to rotate this direction by 90 degrees in the anti-clockwise direction.
        /// </summary>
        public static zaldaNia.Layout.Direction RotateCounterClockwise(this zaldaNia.Layout.Direction d)
        {
            switch (d)
            {
                case zaldaNia.Layout.Direction.Up:
                    return zaldaNia.Layout.Direction.Left;
                case zaldaNia.Layout.Direction.Right:
                    return zaldaNia.Layout.Direction.Up;
                case zaldaNia.Layout.Direction.Down:
                    return zaldaNia.Layout.Direction.Right;
                case zaldaNia.Layout.Direction.Left:
                    return zaldaNia.Layout.Direction.Down;
                default:
                    throw new ArgumentException("Invalid direction: " + d);
            }
        }

        /// <summary>
        /// Convenience method to rotate this direction by 180 degrees.
        /// </summary>
        public static zaldaNia.Layout.Direction Opposite(this zaldaNia.Layout.Direction d)
        {
            // This gives the same result as rotating twice in either direction.
            switch (d)
            {
                case zaldaNia.Layout.Direction.Up:
                    return zaldaNia.Layout.Direction.Down;
                case zaldaNia.Layout.Direction.Right:
                    return zaldaNia.Layout.Direction.Left;
                case zaldaNia.Layout.Direction.Down:
                    return zaldaNia.Layout.Direction.Up;
                case zaldaNia.Layout.Direction.Left:
                    return zaldaNia.Layout.Direction.Right;
                default:
                    throw new ArgumentException("Invalid direction: " + d);
            }
        }

        /// <summary>
        /// Returns true if this direction is either LEFT or RIGHT.
        /// </summary>
        public static bool IsHorizontal(this zaldaNia.Layout.Direction d)
        {
            // IsHorizontal and IsVertical are false for any value other than the four compass
            // directions; they do not throw.
            return d == zaldaNia.Layout.Direction.Right || d == zaldaNia.Layout.Direction.Left;
        }

        /// <summary>
        /// Returns true if this direction is either UP or DOWN.
        /// </summary>
        public static bool IsVertical(this zaldaNia.Layout.Direction d)
        {
            return d == zaldaNia.Layout.Direction.Up || d == zaldaNia.Layout.Direction.Down;
        }
    }
}
