/*
 * Carries summary data about a circuit, filled either by an object initializer or from a
 * working-database circuit.
 */
namespace BelveTix.Reports.Circuit.Models
{
    /// <summary>
    /// Information about a circuit device in the circuit path
    /// </summary>
    public class CircuitInfo
    {
        public CircuitInfo()
        {
        }

        /// <summary>
        /// Copies the identity, assembly, power-limited and current-limit values from the database
        /// circuit, taking NodeName from DynNode and PanelName from DynPanel. CardDeviceId,
        /// MaxCardAmps and MaxCardWatts are not set here and stay null.
        /// </summary>
        public CircuitInfo(jalnenex.workingdb.Circuit circuit)
        {
            CircuitId = circuit.CircuitId;
            CircuitName = circuit.CircuitName;
            AssemblyConfigurationId = circuit.AssemblyConfigurationId;
            UsePowerLimitedCurrent = circuit.UsePowerLimitedCurrent;
            PowerLimitedStandbyCurrent = circuit.PowerLimitedStandbyCurrent;
            CurrentLimit = circuit.CurrentLimit;
            NodeName = circuit.DynNode;
            PanelName = circuit.DynPanel;
        }

        public Guid CircuitId { get; set; }
        public string? CircuitName { get; set; }
        public Guid? AssemblyConfigurationId { get; set; }
        public bool? UsePowerLimitedCurrent { get; set; }
        public decimal? PowerLimitedStandbyCurrent { get; set; }
        public decimal? CurrentLimit { get; set; }
        public string? NodeName { get; set; }
        public string? PanelName { get; set; }
        public Guid? CardDeviceId { get; set; }
        public decimal? MaxCardAmps { get; set; }
        public decimal? MaxCardWatts { get; set; }
    }
}
