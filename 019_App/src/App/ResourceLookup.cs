namespace App
{
    /// <summary>
    /// Stands for the program's hidden-string table. The table is not decoded here: each lookup
    /// returns a placeholder made from its number, the same for both names, so a key looked up
    /// under either name finds the same resource.
    /// </summary>
    internal static class ResourceLookup
    {
        public static string bd(int id)
        {
            return "bd" + id;
        }

        public static string GetString(int id)
        {
            return bd(id);
        }
    }
}
