using System;

namespace jalnenex.workingdb
{
	/// <summary>
	/// Represents a PnlCircuitFunction entity mapped to the PnlCircuitFunctions table.
	/// </summary>
	public class PnlCircuitFunction
	{
		public Guid Id { get; set; }
		public Guid CircuitTemplateId { get; set; }
		/// <summary>
		/// Point and function type ids are plain ints with no navigation; they are not checked
		/// against the enum tables here.
		/// </summary>
		public int PointTypeId { get; set; }
		public int FunctionTypeId { get; set; }
	}
}
