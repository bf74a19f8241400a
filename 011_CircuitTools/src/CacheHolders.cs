internal static class CacheHolders
{
    /// <summary>
    /// As a record, it compares by value, so two keys with equal fields match as dictionary keys.
    /// </summary>
    internal sealed record LookupKey
    {
        private readonly bool _flag;
        private readonly string _name;

        public LookupKey(bool flag, string name)
        {
            _flag = flag;
            _name = name;
        }
    }
}
