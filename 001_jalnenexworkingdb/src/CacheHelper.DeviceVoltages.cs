using System;

namespace jalnenex.workingdb
{
    /// <summary>
    /// Helper class to work with cached computation results of circuit devices
    /// Reduces recomputation by reading pre-computed values
    /// </summary>
    public static partial class CacheHelper
    {
        /// <summary>
        /// Get voltage at a device from the cache
        /// V = voltage at this device
        /// </summary>
        public static decimal GetVoltageAtDevice(Guid circuitDeviceId)
        {
            try
            {
                // Because service is dynamic, amtDbHelper, GetCircuitDevice and the property read
                // are bound at run time; a missing member throws RuntimeBinderException, which the
                // catch turns into 0.
                dynamic service = ResolveServiceByName();
                if (service == null)
                    return 0m;

                var circuitDevice = service.amtDbHelper.GetCircuitDevice(circuitDeviceId);
                if (circuitDevice == null)
                    return 0m;

                // V = voltage at this device
                return (decimal)circuitDevice.V;
            }
            catch
            {
                // Every failure collapses to 0, so callers cannot tell a real zero voltage from a
                // missing device, missing service or error.
                return 0m;
            }
        }

        /// <summary>
        /// Get voltage drop from previous device to this device from the cache
        /// Vdrop1 = voltage drop from previous device
        /// </summary>
        public static decimal GetVoltageDropFromPrevious(Guid circuitDeviceId)
        {
            try
            {
                dynamic service = ResolveServiceByName();
                if (service == null)
                    return 0m;

                // The device is fetched again on each call; reading V, Vdrop1 and TotalVdrop for
                // one device resolves the service three times.
                var circuitDevice = service.amtDbHelper.GetCircuitDevice(circuitDeviceId);
                if (circuitDevice == null)
                    return 0m;

                // Vdrop1 = voltage drop from previous
                return (decimal)circuitDevice.Vdrop1;
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Get total accumulated voltage drop from source to this device
        /// This is read from the cache
        /// </summary>
        public static decimal GetTotalVoltageDrop(Guid circuitDeviceId)
        {
            try
            {
                dynamic service = ResolveServiceByName();
                if (service == null)
                    return 0m;

                var circuitDevice = service.amtDbHelper.GetCircuitDevice(circuitDeviceId);
                if (circuitDevice == null)
                    return 0m;

                // This is computed from the cache
                return (decimal)circuitDevice.TotalVdrop;
            }
            catch
            {
                // The explicit decimal cast throws if TotalVdrop is null or not convertible, and
                // that also ends here as 0.
                return 0m;
            }
        }
    }
}
