namespace AlriMex.Bridge.Project;

/// <summary>
/// What a <see cref="ProjectSession"/> has open.
/// </summary>
public enum SourceMode
{
    /// <summary>Nothing is open.</summary>
    None,

    /// <summary>The project a running FireCAD holds, read and written live.</summary>
    Live,

    /// <summary>An .atpx loaded into a scratch database.</summary>
    File,

    /// <summary>A device database: the catalog itself, with no drawings.</summary>
    Database,
}
