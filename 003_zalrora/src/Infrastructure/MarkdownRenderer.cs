/*
 * Keeps two shared FontFamily instances, one for body text and one for code.
 */
using System.Windows.Media;

namespace zalrora.Infrastructure
{
    internal static class MarkdownRenderer
    {
        private static readonly FontFamily BodyFont = new FontFamily("");
        private static readonly FontFamily CodeFont = new FontFamily("");
    }
}
