namespace AlriMex.EntityCache.LabelGenerators;

/// <summary>
/// Stands behind the label generators' hidden strings. The text is not restored: each call returns a
/// placeholder made from its argument.
/// </summary>
internal static class StringCache
{
    public static string hn(int id) => "hn" + id;
}
