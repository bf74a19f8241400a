using System;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// This class represents a direction in four-item per rectangle models.
    /// Values: up, right, down, left and an invalid direction.
    /// Implements methods to increment, decrement, reverse, etc.
    /// </summary>
    internal class FourItemModelDirection
    {

        /// <summary>
        /// The upward direction.
        /// </summary>
        public static readonly FourItemModelDirection Up = new FourItemModelDirection(0);

        /// <summary>
        /// The rightward direction.
        /// </summary>
        public static readonly FourItemModelDirection Right = new FourItemModelDirection(1);

        /// <summary>
        /// The downward direction.
        /// </summary>
        public static readonly FourItemModelDirection Down = new FourItemModelDirection(2);

        /// <summary>
        /// The leftward direction.
        /// </summary>
        public static readonly FourItemModelDirection Left = new FourItemModelDirection(3);

        /// <summary>
        /// This is used for not valid directions (mostly for undefined source/target port directions).
        /// </summary>
        public static readonly FourItemModelDirection Invalid = new FourItemModelDirection(1000);

        private readonly int value;

        /// <summary>
        /// Any value other than the Invalid marker 1000 is wrapped into 0..3; for example -1
        /// becomes 3 and 5 becomes 1.
        /// </summary>
        private FourItemModelDirection(int direction)
        {
            if (direction != 1000)
            {
                while (direction < 0)
                {
                    direction += 4;
                }
                while (direction > 3)
                {
                    direction -= 4;
                }
            }
            value = direction;
        }

        /// <summary>
        /// Find a FourItemModelDirection from an angle in radian.
        /// </summary>
        /// <param name="angleInRadian">The angle to get the FourItemModelDirection for.</param>
        /// <returns>The new created FourItemModelDirection.</returns>
        public static FourItemModelDirection FromAngle(double angleInRadian)
        {
            // The epsilon keeps values just below a whole number from dropping a step when
            // floored. The angle is counted in quarter turns of 2π, and the floored value is then
            // wrapped like FromInt.
            return FromInt((int)Math.Floor(angleInRadian / (Math.PI / 2) + AngleEpsilon));
        }

        /// <summary>
        /// Finds a FourItemModelDirection from an integer value.
        /// </summary>
        /// <param name="intdirection">The direction as an mathematical orientation.</param>
        /// <returns>A new created FourItemModelDirection.</returns>
        public static FourItemModelDirection FromInt(int intdirection)
        {
            // Wrapping here maps any integer to one of the four shared instances, so reference
            // equality with Up, Right, Down and Left stays valid.
            if (intdirection != 1000)
            {
                while (intdirection < 0)
                {
                    intdirection += 4;
                }
                while (intdirection > 3)
                {
                    intdirection -= 4;
                }
            }

            switch (intdirection)
            {
                case 0:
                    return Up;
                case 1:
                    return Right;
                case 2:
                    return Down;
                case 3:
                    return Left;
                case 1000:
                    return Invalid;
                default:
                    throw new Exception("Invalid number in direction construction: " + intdirection);
            }
        }

        /// <summary>
        /// Gets a direction from a character.
        /// </summary>
        /// <param name="charDirection">This declares the desired direction.</param>
        /// <returns> A FourItemModelDirection from the character.</returns>
        public static FourItemModelDirection FromChar(char charDirection)
        {
            int intDirection = -1;
            switch (charDirection)
            {
                case '^':
                    intDirection = 0;
                    break;
                case '>':
                    intDirection = 1;
                    break;
                case '_':
                    intDirection = 2;
                    break;
                case '<':
                    intDirection = 3;
                    break;
                // '+' is the Invalid marker and matches ToChar and ToString for Invalid.
                case '+':
                    intDirection = 1000;
                    break;
                default:
                    throw new Exception(@"Direction Constructor: Invalid character: " + charDirection);

            }
            return FromInt(intDirection);

        }


        /// <summary>
        /// Increment the FourItemModelDirection object by one.
        /// </summary>
        /// <returns>A new FourItemModelDirection which is the old FourItemModelDirection incremented by one.</returns>
        public FourItemModelDirection Increment()
        {
            // Invalid stays Invalid, because its value 1000 skips wrapping in FromInt.
            if (this == Invalid) return FromInt(value);
            int direction = value + 1;
            if (direction > 3) direction = 0;
            return FromInt(direction);
        }

        /// <summary>
        /// Increment the FourItemModelDirection.
        /// </summary>
        /// <param name="increment"> The integer for incrementing.</param>
        /// <returns> A new FourItemModelDirection which is the actual FourItemModelDirection incremented by the parameter.</returns>
        public FourItemModelDirection Increment(int increment)
        {
            // A negative or zero increment returns this direction unchanged.
            if (this == Invalid) return FromInt(value);
            FourItemModelDirection result = this;
            for (int i = 0; i < increment; i++)
                result = result.Increment();
            return result;
        }

        /// <summary>
        /// Decrement the FourItemModelDirection object by one.
        /// </summary>
        /// <returns> A new FourItemModelDirection which is the old FourItemModeldirection decremented by one </returns>
        public FourItemModelDirection Decrement()
        {
            if (this == Invalid) return FromInt(value);
            int direction = value - 1;
            if (direction < 0) direction = 3;
            return FromInt(direction);
        }

        /// <summary>
        /// Decrement the FourItemModelDirection.
        /// </summary>
        /// <param name="increment">The integer for decrementing.</param>
        /// <returns>A new FourItemModelDirection which is the old Direction decremented by the parameter.</returns>
        public FourItemModelDirection Decrement(int increment)
        {
            if (this == Invalid) return FromInt(value);
            FourItemModelDirection result = this;
            for (int i = 0; i < increment; i++)
                result = result.Decrement();
            return result;
        }

        /// <summary>
        /// Reverse the Direction.
        /// </summary>
        /// <returns> A new Direction which is the old Direction turned by 180 degrees.</returns>
        public FourItemModelDirection Reverse()
        {
            // Adds two quarter turns; for example Right (1) becomes Left (3).
            if (this == Invalid) return Invalid;
            int direction = value + 2;
            if (direction > 3) direction -= 4;
            return FromInt(direction);
        }

        /// <summary>
        /// Checks whether an direction is directed in the x-axis (right or left).
        /// </summary>
        /// <returns>true, if the FourItemModelDirection is Rightward or Leftward.</returns>
        public bool IsHorizontal()
        {
            int direction = GetValue();
            return direction == 1 || direction == 3;
        }

        /// <summary>
        /// Checks whether a direction is directed in the y-axis (up, down).
        /// </summary>
        /// <returns>true, if the FourItemModelDirection is Upward or Downward.</returns>
        public bool IsVertical()
        {
            int direction = GetValue();
            return direction == 0 || direction == 2;
        }

        /// <summary>
        /// Checks whether two valid directions lie on the same axis.
        /// </summary>
        /// <param name="direction"> The other FourItemModelDirection.</param>
        /// <returns>true, if both directions lie on the same axis.</returns>
        public bool IsParallel(FourItemModelDirection direction)
        {
            // Any sum involving Invalid is at least 1000, so Invalid is never parallel to
            // anything. Two valid values have an even sum only when they share an axis, such as 1
            // + 3.
            int i = value + direction.value;
            return i < 1000 && i % 2 == 0;
        }

        /// <summary>
        /// Checks whether two valid FourItemModelDirections are equal.
        /// </summary>
        /// <param name="direction">The FourItemModelDirection which to check for.</param>
        /// <returns>True, if the FourItemModelDirections are equal and valid.</returns>
        public bool IsSameAs(FourItemModelDirection direction)
        {
            if (this == Invalid || direction == Invalid) return false;
            return value == direction.GetValue();
        }

        /// <summary>
        /// Returns the int for the direction.
        /// </summary>
        /// <returns>The int for the direction.</returns>
        public int GetValue()
        {
            return value;
        }

        /// <summary>
        /// Gets the integer representing this FourItemModelDirection.
        /// </summary>
        /// <returns> The integer representing this FourItemModelDirection. (Rightward = 1, Up = 0, Downward = 2, Leftward = 3)</returns>
        public int ToInt()
        {
            return value;
        }

        /// <summary>
        /// Gets a char representing this FourItemModelDirection.
        /// </summary>
        /// <returns>the char representing this FourItemModelDirection.</returns>
        public char ToChar()
        {
            if (this == Invalid) return '+';
            return DirectionChars[value];
        }

        /// <summary>
        /// Return the string representing this direction.
        /// </summary>
        /// <returns> The string representing this direction.</returns>
        public override String ToString()
        {
            if (this == Invalid) return "+";
            return DirectionStrings[value];
        }

        /// <summary>
        /// Counts quarter turns from this direction to the given one, wrapping negatives; -1
        /// becomes 3. Equal directions give 2, not 0.
        /// </summary>
        internal int GetClockwiseSteps(FourItemModelDirection direction)
        {
            int num = direction.value - value;
            if (num == 4 || num == 0)
            {
                num = 2;
            }
            else if (num < 0)
            {
                num += 4;
            }

            return num;
        }


        /// <summary>
        /// The array of strings for printing directions.
        /// </summary>
        private static readonly String[] DirectionStrings = { "^", ">", "_", "<" };

        /// <summary>
        /// The array of chars for printing directions.
        /// </summary>
        private static readonly char[] DirectionChars = { '^', '>', '_', '<' };

        /// <summary>
        /// Associated constant.
        /// </summary>
        private static readonly double AngleEpsilon = 0.0001;
    }
}
