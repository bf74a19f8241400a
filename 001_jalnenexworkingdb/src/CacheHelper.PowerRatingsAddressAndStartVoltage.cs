/*
 * Reads device values for one circuit device id from a database object resolved at run time and
 * accessed dynamically. Each method falls back to zero or an empty string when no database
 * resolves or any step throws, so callers never see an exception.
 */
using System;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Device data lookups against the working database
    /// </summary>
    public static partial class CacheHelper
    {
        /// <summary>Get power ratings (bl, bl1, bl2, br) from DB</summary>
        public static (decimal bl, decimal bl1, decimal bl2, decimal br) GetPowerRatings(Guid circuitDeviceId)
        {
            try
            {
                dynamic db = ResolveServiceByName();
                if (db == null) return (0, 0, 0, 0);

                var cd = db.CircuitDevices.Find(circuitDeviceId);
                // With no device found, cd is null, so reading its members throws and the catch
                // returns all four zeros.
                return (
                    bl: (decimal)cd.Bl,
                    bl1: (decimal)cd.Bl1,
                    bl2: (decimal)cd.Bl2,
                    br: (decimal)cd.Br
                );
            }
            catch { return (0, 0, 0, 0); }
        }
        
        /// <summary>Get device address from DB</summary>
        public static string GetDeviceAddressLabel(Guid circuitDeviceId)
        {
            try
            {
                dynamic db = ResolveServiceByName();
                if (db == null) return string.Empty;

                var address = db.CircuitDevices.Find(circuitDeviceId);
                // A missing device or a null Address both give an empty string, while a non-string
                // Address fails the cast and also ends as empty.
                return (string)(address?.Address ?? string.Empty);
            }
            catch { return string.Empty; }
        }
        
        /// <summary>Get start voltage from DB</summary>
        public static decimal GetStartVoltage(Guid circuitDeviceId)
        {
            try
            {
                dynamic db = ResolveServiceByName();
                if (db == null) return 0;

                var cd = db.CircuitDevices.Find(circuitDeviceId);
                if (cd == null) return 0;

                // A value that can't convert to decimal throws here, which the catch turns into
                // zero.
                return (decimal)cd.StartVoltage;
            }
            catch { return 0; }
        }
    }
}
