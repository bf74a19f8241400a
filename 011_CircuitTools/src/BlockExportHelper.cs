internal static partial class BlockExportHelper
{
    /// <summary>
    /// A rectangle in drawing units, from its lower-left to its upper-right corner.
    /// </summary>
    internal readonly record struct BoundingBox(double MinX, double MinY, double MaxX, double MaxY)
    {
        public double GetMinX() => MinX;
        public double GetMinY() => MinY;
        public double GetMaxX() => MaxX;
        public double GetMaxY() => MaxY;
        public double GetWidth() => MaxX - MinX;
        public double GetHeight() => MaxY - MinY;
    
        /// <summary>The box as the assistant tools write it into their JSON answers.</summary>
        public object ToJsonObject() => new { minX = MinX, minY = MinY, maxX = MaxX, maxY = MaxY };
}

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

    /// <summary>A context on the open project's working database.</summary>
    internal static jalnenex.workingdb.WorkingDbModel CreateContext() =>
        new jalnenex.workingdb.WorkingDbModel(jalnenex.projectdb.WorkingDataHelper.CreateWorkingConnectionOptions(AlriMex.Infrastructure.Database.PathHelper.DefaultWorkingDatabaseName));
}
