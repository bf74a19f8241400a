/*
 * Tests whether a block name fits the device-block naming pattern; null or empty names never
 * match.
 */
using System.Text.RegularExpressions;

namespace SytaRa.Utils;

/// <summary>
/// Classifies device block names.
/// </summary>
public static class DeviceBlockName
{
    /// <summary>
    /// One leading character, then "_ ", a short code, optional spaces and trailing digits; for
    /// example "A_ B12" matches, taking B1 then 2 as the code.
    /// </summary>
    private static readonly Regex DeviceBlock = new(
        @"^((?:[^\x00-\x20{}\[\]#$^`;~|\\]|[a-z])_ (?:[1-9]\s*|[ABCDEFGHJKL1-9]+[1-9]|[ABCDEFGHJKL][123]) *)\d*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsDeviceBlock(string blockName)
        => !string.IsNullOrEmpty(blockName) && DeviceBlock.IsMatch(blockName);
}
