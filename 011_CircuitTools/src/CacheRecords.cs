internal static class CacheRecords
{
	/// <summary>
	/// Record equality compares Key, Title and the two private fields, and the byte array compares
	/// by reference.
	/// </summary>
	internal sealed record CacheRecord
	{
		public CacheRecord(string key, string title, byte[] relatedIdBits, int status)
		{
			Key = key;
			Title = title;
			this.relatedIdBits = relatedIdBits;
			this.status = status;
		}

		public string Key { get; init; }
		public string Title { get; init; }

		private readonly byte[] relatedIdBits;
		private readonly int status;
	}
}
