namespace CircuitTools
{
	/// <summary>
	/// Names the plug-in gives its own data in a drawing.
	/// </summary>
	public static class Consts
	{
		public static class Xrecords
		{
			/// <summary>Key of the device data record in a block reference's extension dictionary.</summary>
			public const string CoreDataDictionaryKeyName = "CORE_DATA";
		}
	}
}
