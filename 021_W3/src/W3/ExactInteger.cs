/*
 * Exact integer arithmetic that stays on long while a result is known to fit and otherwise falls
 * back to the big-integer type. Each operation first checks that both operands are in long form
 * and that a cheap bound rules out overflow. If not, both operands are converted by GetBigValue,
 * which creates and caches the big value, and the result goes through the big-value constructor.
 * That constructor switches back to long form whenever B2rq holds, so results can return to the
 * fast path.
 */
using System;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Orthogonal;
using zaldaNia.Geometry;
using zaldaNia.Utils;
using zaldaNia.Annotations;

namespace W3 {
    /// <summary>
    /// An integer kept as a long while it fits and switched to the big-number value otherwise. isLong
    /// marks the long form.
    /// </summary>
    class ExactInteger: IExactNumber {
        internal readonly bool      isLong;
        internal readonly long      longValue;
        private readonly int        sign;
        /// <summary>
        /// Filled lazily for long-form values by GetBigValue and reused after that; set directly in
        /// big form.
        /// </summary>
        internal ExactBigInteger               bigValue             = null;
        /// <summary>
        /// Cache for LeadingZeros, -1 until computed; only read for long-form values.
        /// </summary>
        internal int                cachedLeadingZeros             = -1;

        internal ExactInteger(long v) {
            this.isLong = true;
            longValue = v;
            sign = v != 0 ? ((v > 0) ? 1 : -1) : 0;
        }

        internal ExactInteger([NotNull] ExactBigInteger initValue) {
            bigValue = initValue;
            if(initValue.B2rq()) {
                this.isLong = true;
                longValue = initValue.K2rJ();
                this.sign = longValue != 0 ? ((longValue > 0) ? 1 : -1) : 0;
            }
            else {
                this.isLong = false;
                // In big form longValue and sign are placeholders; sign checks go through the big value
                // instead.
                longValue = 1;
                this.sign = 0;
            }
        }



        [NotNull]
        private ExactBigInteger GetBigValue() {
            if(bigValue == null) {
                bigValue = ExactBigInteger.P2ru(longValue);
            }
            return bigValue;
        }


        /// <summary>
        /// Takes the sign from the big value whenever one exists, even in long form after
        /// GetBigValue has cached it.
        /// </summary>
        internal int x2Ry() {
            if(bigValue == null) {
                return sign;
            } else {
                return bigValue.t2rS();
            }

        }

        [NotNull]
        public IExactNumber Add( [NotNull] IExactNumber number) {
            ExactInteger num = (ExactInteger)number;
            // Different signs, or one zero, cannot overflow because the magnitudes partly cancel.
            // Same signs stay on long only if both are under half of Int64.MaxValue, e.g. 4e18 +
            // 4e18 = 8e18 < 9.22e18. Two zeros match neither branch and take the big path, which
            // still returns a long-form 0.
            if(isLong && num.isLong) {
                if(sign != num.sign) {
                    return new ExactInteger(longValue + num.longValue);
                }
                if(sign > 0) {
                    if(longValue < Int64.MaxValue / 2 && num.longValue < Int64.MaxValue / 2) {
                        return new ExactInteger(longValue + num.longValue);
                    }
                }else if(sign < 0) {
                    if(longValue > -(Int64.MaxValue / 2) && num.longValue > -(Int64.MaxValue / 2)) {
                        return new ExactInteger(longValue + num.longValue);
                    }
                }
            }
            return new ExactInteger(GetBigValue().r2rR(num.GetBigValue()));
        }

        [NotNull]
        public IExactNumber Subtract( [NotNull] IExactNumber number) {
            ExactInteger num = (ExactInteger)number;
            // Equal signs cannot overflow since the magnitudes cancel. With opposite signs the
            // same half-range bound keeps the difference inside long. A zero minuend with a
            // nonzero subtrahend takes the big path.
            if(isLong && num.isLong) {
                if(sign == num.sign) {
                    return new ExactInteger(longValue - num.longValue);
                }
                if(sign > 0) {
                    if(longValue < Int64.MaxValue / 2 && num.longValue > -(Int64.MaxValue / 2)) {
                        return new ExactInteger(longValue - num.longValue);
                    }
                } else if(sign < 0) {
                    if(longValue > -(Int64.MaxValue / 2) && num.longValue < Int64.MaxValue / 2) {
                        return new ExactInteger(longValue - num.longValue);
                    }
                }
            }
            return new ExactInteger(GetBigValue().m2re( num.GetBigValue()));
        }

        [NotNull]
        public IExactNumber Multiply(  [NotNull] IExactNumber number) {
            ExactInteger num = (ExactInteger)number;
            if(isLong && num.isLong) {
                // If the magnitudes need 64-a and 64-b bits, the product is below 2^(128-a-b), and
                // a+b > 64 keeps it below 2^63. E.g. 3 (62 leading zeros) times 5 (61) gives 123 >
                // 64, so 15 is computed on long. Zero has 64 and stays on long with any operand
                // except Int64.MinValue.
                if (LeadingZeros() + num.LeadingZeros() > 64) {
                    return new ExactInteger(longValue*num.longValue);
                }
            }
            return new ExactInteger(GetBigValue().U2r8(num.GetBigValue()));
        }

        /// <summary>
        /// Counts the leading zero bits of |longValue| by binary search and caches the result in cachedLeadingZeros,
        /// where -1 means not yet computed.
        /// </summary>
        private int LeadingZeros() {
            if(cachedLeadingZeros >= 0) {
                return cachedLeadingZeros;
            }
            // Math.Abs throws on Int64.MinValue, so that value is counted as using all 64 bits.
            if(longValue == Int64.MinValue) {
                cachedLeadingZeros = 0;
                return cachedLeadingZeros;
            }
            long magnitude = Math.Abs(longValue);
            if(magnitude == 0) {
                cachedLeadingZeros = 64;
                return cachedLeadingZeros;
            }

            // Halving search: each step keeps only the upper part when it is nonzero. E.g. 5
            // passes the 32, 16, 8 and 4 steps unchanged, becomes 1 with count 62 at the 2 step,
            // and the final shift is 0, so the result is 62 - 1 = 61, matching the 3 bits of
            // binary 101.
            long shifted;
            int count = 64;
            shifted = magnitude >> 32;
            if(shifted != 0) {
                count -= 32;
                magnitude = shifted;
            }
            shifted = magnitude >> 16;
            if(shifted != 0) {
                count -= 16;
                magnitude = shifted;
            }
            shifted = magnitude >> 8;
            if(shifted != 0) {
                count -= 8;
                magnitude = shifted;
            }
            shifted = magnitude >> 4;
            if(shifted != 0) {
                count -= 4;
                magnitude = shifted;
            }
            shifted = magnitude >> 2;
            if(shifted != 0) {
                count -= 2;
                magnitude = shifted;
            }
            shifted = magnitude >> 1;
            cachedLeadingZeros = shifted != 0 ? count - 2 : (int)(count - magnitude);
            return cachedLeadingZeros;
        }

        public int GetSign() {
            if(!isLong) {
                return GetBigValue().t2rS();
            }

            return sign;
        }

        [NotNull]
        public IExactNumber Negate() {
            if(!isLong) {
                return new ExactInteger(GetBigValue().y2rG());
            }

            return new ExactInteger(-longValue);
        }

        /// <summary>
        /// When either side is in big form, both compare as big values so mixed forms still order
        /// correctly.
        /// </summary>
        public int CompareTo([NotNull] object number) {
            ExactInteger num = (ExactInteger)number;
            if(!isLong || !num.isLong) {
                return GetBigValue().E2ra(num.GetBigValue());
            }

            return IEnumerableExtensions.Compare(longValue, num.longValue);
        }


        public double ToDouble() {
            if(isLong) {
                return longValue;
            }

            // If the big value cannot be converted, the result saturates by sign to
            // Double.MinValue or Double.MaxValue.
            try {
                return GetBigValue().K2rD();
            }
            catch(Exception) {
                return (GetBigValue().t2rS() == -1) ? Double.MinValue : Double.MaxValue;
            }
        }

        public override bool Equals([CanBeNull] Object obj) {
            if(obj == this) {
                return true;
            }

            if(!(obj is ExactInteger)) {
                return false;
            }

            ExactInteger num = (ExactInteger)obj;
            // Values of different forms count as unequal without comparing them; long form
            // compares longValue and big form compares the big values.
            if(isLong != num.isLong) {
                return false;
            }

            if(isLong) {
                return longValue == num.longValue;
            }

            return GetBigValue().Equals(num.GetBigValue());
        }

        /// <summary>
        /// Always hashes the big value, creating and caching it for long-form numbers.
        /// </summary>
        public override int GetHashCode() {
            return GetBigValue().GetHashCode();
        }


        [NotNull]
        public override string ToString() {
            if(!isLong) {
                return GetBigValue().ToString();
            }

            // Convert.ToString with base 16 prints negative longs in two's complement, so the
            // magnitude is printed with a leading minus instead, e.g. -26 gives -1a.
            if(sign < 0) {
                return "-" + Convert.ToString(-longValue, 16);
            }
            return Convert.ToString(longValue, 16);
        }
    }
}
