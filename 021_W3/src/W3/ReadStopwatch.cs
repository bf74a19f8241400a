namespace W3
{
    /**
   * A puny, lightweight timer.
   */
    internal sealed class ReadStopwatch
    {
        private System.DateTime startTime;
        private long elapsed;
        private bool stopped;

        /**
   * Initializes a new instance of the <code> ReadStopwatch </code> class.
   */
        public ReadStopwatch() : this(true)
        {
        }

        /**
   * Initializes a new instance of the <code> ReadStopwatch </code> class.
   * @param doStart indicates whether to start counting immediately when this instance is created.
   */
        public ReadStopwatch(bool doStart)
        {
            // Marked stopped first, so that Start() actually records a start time.
            SetStopped(true);
            if (doStart)
            {
                Start();
            }
        }

        /**
   * Start counting.
   *
   * @see #stop
   */
        public void Start()
        {
            // Calling Start while already running does nothing and keeps the current interval.
            if (IsStopped())
            {
                startTime = TimeTools.Now();
                SetStopped(false);
            }
        }

        /**
   * Stop counting.
   * 
   * @see #start
   */
        public void Stop()
        {
            if (!IsStopped())
            {
                // Adds the finished interval into elapsed, so separate runs accumulate.
                elapsed += TimeTools.MillisSince(startTime);
                SetStopped(true);
            }
        }

        /**
   * Start or Stop counting, depending on whether we are currently counting.
   * 
   * @see #start
   * @see #stop
   */
        public void Toggle()
        {
            if (IsStopped())
            {
                Start();
            }
            else
            {
                Stop();
            }
        }

        /**
   * Returns the number of ms we have been counting.
   * @return the number of ms we have been counting.
   */
        public long ElapsedMilliseconds()
        {
            if (IsStopped())
            {
                return elapsed;
            }

            // While running, the open interval is added on top of the accumulated total.
            return elapsed + TimeTools.MillisSince(startTime);
        }

        /**
   * Returns <code> True </code> if we are currently counting.
   * @return <code> True </code> if we are currently counting.
   */
        public bool IsRunning() => !IsStopped();

        /**
   * Returns <code> True </code> if we are currently not counting.
   * @return <code> True </code> if we are currently not counting.
   */
        public bool IsStopped() => stopped;

        private void SetStopped(bool value) => stopped = value;

        /**
         * Resets the number of ms we have been counting to zero and restarts the current interval.
         */
        public void Reset()
        {
            // Keeps the running or stopped state. If stopped, the new startTime is only replaced
            // on the next Start.
            elapsed = 0;
            startTime = TimeTools.Now();
        }


        public override string ToString()
        {
            long l = ElapsedMilliseconds();
            // Splits milliseconds into parts. For example, 125432 ms gives 2 Minutes 5 Seconds 432
            // Millisec.
            long mins = l / (60 * 1000);
            long left = l - (60 * 1000 * mins);
            long secs = left / 1000;
            left = left - 1000 * secs;

            return string.Empty + mins + " Minutes " + secs + " Seconds " + left + " Millisec.";
        }
    }
}
