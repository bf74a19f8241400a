namespace zalrora.Runtime
{
    using System;

    /// <summary>
    /// This is process-wide mutable state, so every reader sees the last value written by any
    /// caller.
    /// </summary>
    public class StaticRuntimeVars
    {
        /// <summary>
        /// the current circuitId we are processing
        /// </summary>
        public static Guid CurrentCircuitId = Guid.Empty;
    }
}
