namespace jalnenex.workingdb
{
	/// <summary>
	/// Represents a PnlFunctionValuesEnum entity mapped to the PnlFunctionValuesEnum table.
	/// </summary>
	public class PnlFunctionValuesEnum
	{
		public int Id { get; set; }
		/// <summary>
		/// Name and Description are non-nullable strings with no default, so either may be null.
		/// </summary>
		public string Name { get; set; }
		public string Description { get; set; }
	}
}
