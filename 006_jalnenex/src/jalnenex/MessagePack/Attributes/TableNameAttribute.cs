namespace jalnenex.MessagePack.Attributes
{
    /// <summary>
    /// Names the working-database table that a project-file model's rows are read from and
    /// written to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
