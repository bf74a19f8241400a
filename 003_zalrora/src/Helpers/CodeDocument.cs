/*
 * Record describing one code document; Display joins Document and Title around a fixed separator.
 */
namespace zalrora.Helpers
{
    public sealed record CodeDocument(
        string? Category,
        string? Document,
        string? Title,
        CodeSlot Slot,
        string[] Editions,
        string? SummaryName = null)
    {
        public string Display => Document + ar.ys(-2141175948) + Title;
    }
}
