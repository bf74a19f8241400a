/*
 * Static theme state: a fixed list of resource keys, a resource dictionary URI, two lazily loaded
 * palettes of key-brush pairs, and a weak table of elements.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace zalrora.Infrastructure
{
    internal static partial class ThemeBrushes
    {
        private static readonly string[] BrushKeys = new string[]
        {
            "", "", "", "", "", "", "", "", "", "", "",
            "", "", "", "", "", "", "", "", "", "", ""
        };

        private static readonly Uri ThemeDictionaryUri = new Uri("", UriKind.Relative);

        /// <summary>
        /// LoadPalettes runs once, on the first access to Value, and other threads wait for it. If
        /// it throws, the exception is cached and thrown again on later accesses.
        /// </summary>
        private static readonly Lazy<(IReadOnlyList<KeyValuePair<string, Brush>>, IReadOnlyList<KeyValuePair<string, Brush>>)> Palettes =
            new Lazy<(IReadOnlyList<KeyValuePair<string, Brush>>, IReadOnlyList<KeyValuePair<string, Brush>>)>(LoadPalettes);

        /// <summary>
        /// Entries do not keep their elements alive, and an entry goes away when its element is
        /// collected.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, StrongBox<bool>> AttachedElements =
            new ConditionalWeakTable<FrameworkElement, StrongBox<bool>>();
    }
}
