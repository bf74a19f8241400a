namespace CircuitTools.WPF_Controls
{
	/// <summary>
	/// What applying a stored palette placement did.
	/// </summary>
	internal enum PlacementResult
	{
		Applied,
		NoRecord,
		Failed
	}
}
