namespace AlriMex.EntityCache.Core;

/// <summary>
/// How the lines of a wirepath label are laid out.
/// </summary>
public enum WirepathLabelLineMode
{
    /// <summary>
    /// Default is the zero value, which an unset field or a fresh instance takes.
    /// </summary>
    Default,
    SingleLine,
    Stacked
}
