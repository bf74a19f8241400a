using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace jalnenex.Initialization
{
    // The edit the menu header needs so that its partial-menu list names this build's partial once, by bare name:
    //   * bare-named entries: keep the first, drop the rest (and any entries with a path);
    //   * no bare entry but entries with a path: turn the first into the bare name and drop the rest;
    //   * no entry at all: add one.
    //
    // An entry that is another profile's FireCAD menu is surplus in every case and is dropped.
    internal sealed class OemMenuHeaderPlan
    {
        /// <summary>
        /// RemoveIndexes are positions in the original list, in descending order, so removing them
        /// one by one leaves the lower ones valid.
        /// </summary>
        private OemMenuHeaderPlan(int? replaceAtIndex, IReadOnlyList<int> removeIndexes, bool addBare)
        {
            ReplaceAtIndex = replaceAtIndex;
            RemoveIndexes = removeIndexes;
            AddBare = addBare;
        }

        internal int? ReplaceAtIndex { get; }

        internal IReadOnlyList<int> RemoveIndexes { get; }

        internal bool AddBare { get; }

        internal bool IsNoOp
        {
            get { return !ReplaceAtIndex.HasValue && RemoveIndexes.Count == 0 && !AddBare; }
        }

        internal static OemMenuHeaderPlan For(IEnumerable<string> entries, string partialFileName)
        {
            return For(entries, partialFileName, null);
        }

        internal static OemMenuHeaderPlan For(IEnumerable<string> entries, string partialFileName, Func<string, bool> isOtherFireCadMenu)
        {
            var bareIndexes = new List<int>();
            var pathIndexes = new List<int>();
            var otherCompanionIndexes = new List<int>();
            int position = 0;
            foreach (string item in entries)
            {
                string entry = (item ?? string.Empty).Trim();
                // An entry that does not name this build's file but is recognised as another profile's FireCAD menu
                // is surplus.
                bool ours = string.Equals(Path.GetFileName(entry), partialFileName, StringComparison.OrdinalIgnoreCase);
                // Only matters when a matcher is given and the entry is non-empty; entries with
                // this build's file name are never classed as another profile's.
                if (!ours && isOtherFireCadMenu != null && entry.Length > 0 && isOtherFireCadMenu(entry))
                {
                    otherCompanionIndexes.Add(position);
                    position++;
                    continue;
                }
                // Entries that match neither rule are left alone; position still advances, so
                // indexes stay aligned with the input.
                if (string.Equals(Path.GetFileName(entry), partialFileName, StringComparison.OrdinalIgnoreCase))
                {
                    // A bare-named entry is the desired state; one with a path is to be replaced or dropped.
                    if (string.Equals(entry, partialFileName, StringComparison.OrdinalIgnoreCase))
                    {
                        bareIndexes.Add(position);
                    }
                    else
                    {
                        pathIndexes.Add(position);
                    }
                }
                position++;
            }

            // For ["a\\x.cuix", "x.cuix", "x.cuix"] with partial "x.cuix", this removes [2, 0] and
            // keeps index 1.
            if (bareIndexes.Count > 0)
            {
                // Keep the first bare entry; remove the other entries. Removals are listed in descending order.
                var remove = bareIndexes.Skip(1).Concat(pathIndexes).Concat(otherCompanionIndexes).OrderByDescending(i => i).ToList();
                return new OemMenuHeaderPlan(null, remove, false);
            }

            if (pathIndexes.Count > 0)
            {
                // Removals all come after the first path entry or from other profiles, so they
                // never include ReplaceAtIndex.
                var remove = pathIndexes.Skip(1).Concat(otherCompanionIndexes).OrderByDescending(i => i).ToList();
                return new OemMenuHeaderPlan(pathIndexes[0], remove, false);
            }

            if (otherCompanionIndexes.Count > 0)
            {
                // Nothing of this build's name in the list: the other profile's entries go and the bare name is added.
                var remove = otherCompanionIndexes.OrderByDescending(i => i).ToList();
                return new OemMenuHeaderPlan(null, remove, true);
            }

            // An empty list, or one with only unrelated entries, gets the bare name added without
            // removing anything.
            return new OemMenuHeaderPlan(null, new int[0], true);
        }
    }
}
