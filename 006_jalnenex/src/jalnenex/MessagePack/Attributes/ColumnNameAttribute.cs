namespace jalnenex.MessagePack.Attributes
{
    /// <summary>
    /// Names the table column of a model property whose name differs from the column's.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ColumnNameAttribute : Attribute
    {
        public ColumnNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
