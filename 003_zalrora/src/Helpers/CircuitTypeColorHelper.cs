/*
 * Picks a colour index for a circuit type or for a comma-separated list of limit types, using
 * wildcard pattern tables. Category and asset-type patterns are compiled once into regexes that
 * sit at the same indexes as their source entries. GetAciForTypeName and GetAciForLimitTypes scan
 * AssetTypes in order, and the first match wins. -1 means no colour applies. GetFallbackAci
 * instead hashes the text into the YellowVariants table, so it always returns a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace zalrora.Helpers
{
    public static partial class CircuitTypeColorHelper
    {
        /// <summary>
        /// Wildcard patterns for category names. A type name matching any of them gets no colour
        /// from GetAciForTypeName.
        /// </summary>
        private static readonly string[] Categories = new[]
        {
            ar.ys(-2141183198),
            ar.ys(-2141183277),
            ar.ys(-2141183292),
            ar.ys(-2141183244),
            ar.ys(-2141183254),
            ar.ys(-2141183331),
            ar.ys(-2141183349),
            ar.ys(-2141183311),
            ar.ys(-2141183318),
            ar.ys(-2141183401),
            ar.ys(-2141183424),
        };

        /// <summary>
        /// Ordered pattern-to-Aci pairs. Earlier entries win, so a more specific pattern must come
        /// before a broader one that would also match.
        /// </summary>
        private static readonly List<(string Pattern, int Aci)> AssetTypes = new()
        {
            (ar.ys(-2141183366), 1),
            (ar.ys(-2141183392), 6),
            (ar.ys(-2141183380), 6),
            (ar.ys(-2141183488), 3),
            (ar.ys(-2141183429), 3),
            (ar.ys(-2141183455), 3),
            (ar.ys(-2141183529), 120),
            (ar.ys(-2141183552), 120),
            (ar.ys(-2141183539), 120),
            (ar.ys(-2141183495), 120),
            (ar.ys(-2141183512), 150),
            (ar.ys(-2141183596), 150),
            (ar.ys(-2141183615), 150),
            (ar.ys(-2141183601), 150),
            (ar.ys(-2141183558), 190),
            (ar.ys(-2141183579), 190),
            (ar.ys(-2141183661), 190),
            (ar.ys(-2141183650), 190),
            (ar.ys(-2141183676), 190),
            (ar.ys(-2141183632), 190),
            (ar.ys(-2141183646), 190),
            (ar.ys(-2141183635), 190),
            (ar.ys(-2141183720), 190),
            (ar.ys(-2141183733), 190),
            (ar.ys(-2141183695), 190),
            (ar.ys(-2141183682), 190),
            (ar.ys(-2141183698), 190),
            (ar.ys(-2141183779), 190),
            (ar.ys(-2141183800), 190),
            (ar.ys(-2141183746), 190),
            (ar.ys(-2141183767), 190),
            (ar.ys(-2141183851), 190),
            (ar.ys(-2141183871), 190),
            (ar.ys(-2141183860), 190),
            (ar.ys(-2141183816), 190),
            (ar.ys(-2141183831), 190),
            (ar.ys(-2141183914), 190),
            (ar.ys(-2141183934), 4),
            (ar.ys(-2141183928), 4),
            (ar.ys(-2141183884), 112),
            (ar.ys(-2141183903), 110),
            (ar.ys(-2141183982), 200),
            (ar.ys(-2141183976), 32),
            (ar.ys(-2141183986), 240),
            (ar.ys(-2141183940), 210),
            (ar.ys(-2141183958), 40),
            (ar.ys(-2141175850), 192),
            (ar.ys(-2141175866), 132),
            (ar.ys(-2141175860), 242),
            (ar.ys(-2141175829), 232),
            (ar.ys(-2141175919), 6),
            (ar.ys(-2141175906), 30),
            (ar.ys(-2141175921), 220),
            (ar.ys(-2141175880), 34),
            (ar.ys(-2141175893), 120),
            (ar.ys(-2141175983), 42),
            (ar.ys(-2141175997), 134),
        };

        /// <summary>
        /// Regex.Escape turns each '*' into "\*", and the replacement makes that a ".*" wildcard
        /// while every other character stays literal. The patterns are not anchored, so a pattern
        /// can match anywhere inside the input.
        /// </summary>
        private static readonly Regex[] CategoryRegexes = Categories
            .Select(pattern => new Regex(Regex.Escape(pattern).Replace("\\*", ".*"), RegexOptions.Compiled))
            .ToArray();

        /// <summary>
        /// The array runs parallel to AssetTypes, and index i of each must stay aligned. Inserting
        /// into one without the other breaks the Aci lookup.
        /// </summary>
        private static readonly Regex[] AssetTypeRegexes = AssetTypes
            .Select(t => new Regex(Regex.Escape(t.Pattern).Replace("\\*", ".*"), RegexOptions.Compiled))
            .ToArray();

        /// <summary>
        /// GetFallbackAci picks from this table by hash modulo its length, so reordering or
        /// resizing it changes the colour of every fallback type.
        /// </summary>
        private static readonly int[] YellowVariants = new[]
        {
            1, 10, 12, 14, 20, 22, 24, 30, 32, 34, 40, 42, 44,
            74, 76, 78, 84, 86, 88, 94, 96, 98, 104, 106, 108,
            114, 116, 118, 124, 126, 128, 130, 132, 134, 136, 138, 140,
            142, 144, 146, 148, 150, 152, 154, 156, 158, 160, 162, 164,
            166, 168, 170, 172, 174, 176, 178, 180, 182, 184, 186, 188,
            190, 192, 194, 196, 198, 200, 202, 204, 206, 208, 210, 212,
            214, 216, 218, 220, 222, 224, 226, 228, 230, 232, 234, 236,
            238, 240, 242, 244, 246, 248,
        };

        public static int GetAciForTypeName(string? typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return -1;

            // Input is uppercased and trimmed before matching, so the patterns only match if they
            // are written in upper case.
            var upper = typeName.ToUpperInvariant().Trim();

            // The category check runs before the asset-type scan, so a category name returns -1
            // even if an asset pattern would also match it.
            if (CategoryRegexes.Any(r => r.IsMatch(upper)))
                return -1;

            for (int i = 0; i < AssetTypes.Count; i++)
            {
                if (AssetTypeRegexes[i].IsMatch(upper))
                    return AssetTypes[i].Aci;
            }

            return -1;
        }

        public static int GetAciForLimitTypes(string? limitTypes)
        {
            if (string.IsNullOrWhiteSpace(limitTypes))
                return -1;

            // Splits on commas, trims each part and drops parts that end up empty. Unlike
            // GetAciForTypeName, there is no category exclusion here.
            var tokens = limitTypes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(t => t.Trim())
                                   .Where(t => !string.IsNullOrEmpty(t))
                                   .ToList();

            // Only tokens accepted by IsTypePatternToken take part. With none left, the result is
            // -1.
            var typeTokens = tokens.Where(IsTypePatternToken).ToList();
            if (typeTokens.Count == 0)
                return -1;

            int firstAci = -1;
            var distinctAcis = new HashSet<int>();

            // Each token contributes at most its first matching Aci, because of the break. Tokens
            // with no match are skipped silently.
            foreach (var token in typeTokens)
            {
                var tokenUpper = token.ToUpperInvariant();
                for (int i = 0; i < AssetTypes.Count; i++)
                {
                    if (AssetTypeRegexes[i].IsMatch(tokenUpper))
                    {
                        if (firstAci < 0)
                            firstAci = AssetTypes[i].Aci;
                        distinctAcis.Add(AssetTypes[i].Aci);
                        break;
                    }
                }
            }

            if (firstAci < 0)
                return -1;

            // When the matched tokens map to more than one distinct Aci, the first one is offset
            // by 2. Example: tokens mapping to 120 and 150 give 122, while two tokens both mapping
            // to 190 give 190.
            return distinctAcis.Count > 1 ? firstAci + 2 : firstAci;
        }

        public static int GetFallbackAci(string? typeString)
        {
            // Blank input gets 7 rather than -1, so this method always returns a usable value.
            if (string.IsNullOrWhiteSpace(typeString))
                return 7;

            // The hash depends only on the trimmed, uppercased text, so each type name gets the
            // same colour every time regardless of case.
            int hash = 17;
            var upper = typeString.ToUpperInvariant().Trim();
            foreach (var ch in upper)
                hash = hash * 31 + ch;

            // The running product can exceed int range. Clearing the sign bit keeps the modulo
            // index non-negative. Example: "A" hashes to 17*31+65 = 592, and 592 % 91 = 46, which
            // selects 160.
            hash = (int)((uint)hash & 0x7FFFFFFF);
            return YellowVariants[hash % YellowVariants.Length];
        }
    }
}
