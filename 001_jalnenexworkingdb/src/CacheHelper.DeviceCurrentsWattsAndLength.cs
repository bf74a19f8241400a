using System;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Helper class to query cached values from CircuitDeviceReadingHistory
    /// These methods look up pre-calculated values - they do NOT perform calculations
    /// </summary>
    public static partial class CacheHelper
    {
        /// <summary>
        /// Get cached StandbyCurrent (I_s) from database
        /// Returns 0 if no cached value found
        /// </summary>
        public static decimal GetStandbyCurrent(Guid circuitDeviceId)
        {
            try
            {
                // ResolveServiceByName is declared in another part of this partial class; a null
                // result means no data context is reachable, so the method reports 0 rather than
                // throwing.
                dynamic dbContext = ResolveServiceByName();
                if (dbContext == null) return 0;

                // The call is bound at run time through dynamic, so a missing member or a result
                // that cannot be cast to decimal throws here and is caught below.
                return (decimal)dbContext.CircuitDeviceReadingHistory.GetStandbyCurrent(circuitDeviceId);
            }
            catch
            {
                // Every failure, including a missing row or binding error, returns 0, so callers
                // cannot tell a failed lookup from a stored zero.
                return 0;
            }
        }

        /// <summary>
        /// Get cached RequiredCurrent from database
        /// </summary>
        public static decimal GetRequiredCurrent(Guid circuitDeviceId)
        {
            try
            {
                dynamic dbContext = ResolveServiceByName();
                if (dbContext == null) return 0;

                // Same dynamic lookup and zero-on-failure rule as GetStandbyCurrent.
                return (decimal)dbContext.CircuitDeviceReadingHistory.GetRequiredCurrent(circuitDeviceId);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Get cached RequiredWatts from database
        /// </summary>
        public static decimal GetRequiredWatts(Guid circuitDeviceId)
        {
            try
            {
                dynamic dbContext = ResolveServiceByName();
                if (dbContext == null) return 0;

                return (decimal)dbContext.CircuitDeviceReadingHistory.GetRequiredWatts(circuitDeviceId);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Get cached LengthFromPrevious from database
        /// </summary>
        public static decimal GetLengthFromPrevious(Guid circuitDeviceId)
        {
            try
            {
                dynamic dbContext = ResolveServiceByName();
                if (dbContext == null) return 0;

                return (decimal)dbContext.CircuitDeviceReadingHistory.GetLengthFromPrevious(circuitDeviceId);
            }
            catch
            {
                return 0;
            }
        }
    }
}
