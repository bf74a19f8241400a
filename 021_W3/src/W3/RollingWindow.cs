/*
 * Keeps the last values in a circular buffer. index points at the newest slot and count grows up
 * to the capacity. sum is updated on each Add, so GetAverage needs no scan, while GetRange scans
 * the stored values.
 */
namespace W3
{
    /// <summary>
    /// Maintains the last n values added to it and allows efficient min/max/average calculations.
    /// </summary>
    internal sealed class RollingWindow
    {
        private readonly double[] values;

        private int count;

        private double sum;

        private int index = -1;

        internal RollingWindow(int capacity)
        {
            this.values = new double[capacity];
        }

        /// <summary>
        /// Indicates whether capacity was reached once.
        /// </summary>
        internal bool IsFull()
        {
            return this.count == this.values.Length;
        }

        internal void Add(double value)
        {
            this.sum = this.sum + value;
            // Once the window is full, the slot about to be overwritten holds the oldest value,
            // which is removed from the sum. Example with capacity 3 after adding 1, 2, 3 (sum 6):
            // adding 4 gives 10 − 1 = 9.
            this.index = (this.index + 1) % this.values.Length;
            if (this.IsFull())
            {
                this.sum = this.sum - this.values[this.index];
            }

            this.values[this.index] = value;
            if (this.count < this.values.Length)
            {
                this.count++;
            }
        }

        internal double GetRange()
        {
            double min = System.Double.MaxValue;
            double max = System.Double.MinValue;
            for (int i = 0; i < this.count; i++)
            {
                double value = this.values[i];
                min = System.Math.Min(min, value);
                max = System.Math.Max(max, value);
            }

            return max - min;
        }

        internal double GetAverage()
        {
            // With no values this is 0/0 and returns NaN.
            return this.sum / (double)this.count;
        }

        /// <summary>
        /// Removes all added elements.
        /// </summary>
        internal void Clear()
        {
            // Stored values are not zeroed: count bounds every read, and index restarting at −1
            // refills slots from 0 onward.
            this.count = 0;
            this.index = -1;
            this.sum = 0.0;
        }
    }

}
