internal static partial class BlockExportHelper
{
    private sealed partial class Entity2
    {
        public string Name = string.Empty;
        public string Path = string.Empty;
        public string Title4 = string.Empty;
        /// <summary>
        /// -1 marks the index as unassigned; both indices start unset.
        /// </summary>
        public int StartIndex = -1;
        public int EndIndex = -1;
    }
}
