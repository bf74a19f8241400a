/*
 * Holds a case-insensitive compiled pattern and a cache keyed by a Guid and a number.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using zaldaNia.Layout;

internal static class PortLayoutCache
{
    private static readonly Regex pattern = new Regex(StringLookup.LookupString(735536228), RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A key can map to null, which differs from the key being absent.
    /// </summary>
    private static readonly Dictionary<(Guid, double), (Dictionary<int, (PortSides, double)>, Dictionary<int, (PortSides, double)>)?> cache =
        new Dictionary<(Guid, double), (Dictionary<int, (PortSides, double)>, Dictionary<int, (PortSides, double)>)?>();
}
