namespace zalrora.UI;

/// <summary>
/// A picture that has been made fit for the clipboard, or the reason it could not be.
/// </summary>
public sealed class PreparedImage
{
    /// <summary>
    /// The defaults mean an instance that sets only Error still has a non-null, empty Data,
    /// MediaType and FileName.
    /// </summary>
    public byte[] Data { get; init; } = Array.Empty<byte>();

    public string MediaType { get; init; } = string.Empty;

    public string FileName { get; init; } = string.Empty;

    /// <summary>An optional remark about how the picture was prepared.</summary>
    public string? Note { get; init; }

    /// <summary>Set when the picture cannot be used at all.</summary>
    public string? Error { get; init; }
}
