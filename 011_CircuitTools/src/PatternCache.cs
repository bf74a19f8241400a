using System.Collections.Concurrent;

internal sealed class PatternCache
{
    public PatternCache()
    {
    }

    /// <summary>
    /// Compiled once and shared by all instances, so building it is a one-time cost.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex _pattern = new System.Text.RegularExpressions.Regex(StringLookup.LookupString(735473875), System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Static and concurrent, so every instance and thread shares one text-per-item cache.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Guid, string> _textById = new System.Collections.Concurrent.ConcurrentDictionary<System.Guid, string>();

    /// <summary>
    /// The name of the block definition a reference shows; a dynamic block's anonymous copy answers
    /// with the name of the dynamic block it was made from.
    /// </summary>
    internal static string GetBlockName(ref Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
    {
        var definitionId = blockReference.IsDynamicBlock ? blockReference.DynamicBlockTableRecord : blockReference.BlockTableRecord;
        var definition = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(definitionId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
        return definition.Name;
    }
}
