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

		public static class ContainerBlocks
		{
			/// <summary>Tag prefix of a container block's free attributes (bks_att_m, bks_att_dl, ...).</summary>
			public const string FreeAttributePrefix = "bks_att_";
		}
	}
}
