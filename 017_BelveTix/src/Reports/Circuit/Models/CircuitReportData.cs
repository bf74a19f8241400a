/*
 * Holds the per-circuit values that a circuit report works from, built either empty or from a
 * working-database circuit.
 */
namespace BelveTix.Reports.Circuit.Models
{
    /// <summary>
    /// Raw circuit data from the database query
    /// </summary>
    public class CircuitReportData
    {
        public CircuitReportData()
        {
        }

        /// <summary>
        /// Null text fields become empty strings, and a null MinVoltage or CurrentThreshhold
        /// becomes 0. WarnVoltage stays null when absent, so an unset warning level stays distinct
        /// from zero. SourceName comes from DisplayName, PanelName from DynPanel and NodeName from
        /// DynNode. PartType, CardCurrentLimit and CardPartNo are not filled here.
        /// </summary>
        public CircuitReportData(jalnenex.workingdb.Circuit circuit)
        {
            CircuitId = circuit.CircuitId;
            EntityHandle = circuit.EntityHandle ?? string.Empty;
            DrawingId = circuit.DrawingId;
            CircuitName = circuit.CircuitName ?? string.Empty;
            PanelName = circuit.DynPanel ?? string.Empty;
            NodeName = circuit.DynNode ?? string.Empty;
            SourceName = circuit.DisplayName ?? string.Empty;
            CurrentLimit = (double)circuit.CurrentLimit;
            MinVoltage = (double)(circuit.MinVoltage ?? 0m);
            WarnVoltage = (double?)circuit.WarnVoltage;
            CurrentThreshhold = (double)(circuit.CurrentThreshhold ?? 0m);
            AssemblyConfigurationId = circuit.AssemblyConfigurationId;
            CableId = circuit.CableId;
        }

        // Device identification
        public Guid CircuitId { get; set; }
        public string EntityHandle { get; set; } = string.Empty;
        public Guid? DrawingId { get; set; }
        public string CircuitName { get; set; } = string.Empty;
        public string PanelName { get; set; } = string.Empty;
        public string NodeName { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public string PartType { get; set; } = string.Empty;

        // Circuit configuration
        public double CurrentLimit { get; set; }
        public double MinVoltage { get; set; }
        public double? WarnVoltage { get; set; }
        public double CurrentThreshhold { get; set; }

        // Assembly configuration
        public Guid? AssemblyConfigurationId { get; set; }
        public Guid? CableId { get; set; }

        // Card/Device specifications
        public double CardCurrentLimit { get; set; }
        public string? CardPartNo { get; set; }
    }
}
