namespace BelveTix.Data.Interfaces
{
    /// <summary>
    /// Kind of quantity limit checked on a circuit.
    /// </summary>
    public enum CircuitLimitKind
    {
        /// <summary>
        /// Addresses comes first, so a default-initialized value means Addresses.
        /// </summary>
        Addresses,
        UnitLoads
    }
}
