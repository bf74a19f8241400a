namespace jalnenex.workingdb
{
	/// <summary>
	/// Represents a PnlLoopTypeEnum entity mapped to the PnlLoopTypeEnum table.
	/// </summary>
	public class PnlLoopTypeEnum
	{
		/// <summary>
		/// Lookup rows keyed by int, unlike the Guid keys on the entity tables.
		/// </summary>
		public int Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
	}
}
