/*
 * Holds one static Guid, CurrentCircuitId, shared across the application domain and starting as
 * Guid.Empty.
 */
using System;

namespace zalrora.Runtime
{
    public class Circuit
    {
        public static Guid CurrentCircuitId = Guid.Empty;
    }
}
