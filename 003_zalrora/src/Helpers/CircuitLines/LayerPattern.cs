using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.Helpers.CircuitLines
{
    /// <summary>
    /// Layer pattern parsing, matching and adding, kept in one place so that
    /// every caller accepts the same saved patterns.
    /// </summary>
	public static class LayerPattern
    {
        /// <summary>Accepted layer patterns, from the saved field value.</summary>
		public static IReadOnlyList<string> Parse(string list)
			=> (list ?? string.Empty)
				.Split(new[] { ',', ';' },
					StringSplitOptions.RemoveEmptyEntries)
				.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

		/// <summary>
		/// Whether the layer matches any pattern. Case is not significant to
		/// the comparison.
		/// </summary>
		public static bool Matches(string layer,
			IReadOnlyList<string> patterns)
		{
			// An empty pattern list matches no layer.
			return patterns.Any(p => Match(layer, p));
		}

		/// <summary>
		/// Appends the layer to the saved list when it is not already
		/// accepted there.
		/// </summary>
		public static string AddLayer(string list, string layer)
		{
			var all = Parse(list).ToList();
			// A blank layer, or one already covered by a wildcard in the list, leaves the list
			// unchanged apart from being rewritten in its parsed form.
			if (string.IsNullOrWhiteSpace(layer)
				|| all.Any(p => Match(layer, p)))
			{
				// The saved list is always rewritten comma-joined and trimmed, even when a
				// semicolon separated it before.
				return string.Join(",", all);
			}
			all.Add(layer.Trim());
			return string.Join(",", all);
		}

		/// <summary>
		/// Wildcard matching: ? takes one character and * any run,
		/// including none, with upper case and lower case equal.
		/// </summary>
		public static bool Match(string text, string pattern)
        {
			// Iterative two pointer match: on a mismatch, '*' takes one more
			// character back from the last star, '?' takes one character,
			// case aside.
			int t = 0, p = 0, star = -1, starT = 0;
			while (t < text.Length)
			{
				if (p < pattern.Length
					&& (pattern[p] == '?'
						|| char.ToUpperInvariant(pattern[p])
						== char.ToUpperInvariant(text[t])))
				{
					t++;
					p++;
				}
				else if (p < pattern.Length && pattern[p] == '*')
				{
					// Remember where the star sits and how far the text had got, so a later
					// mismatch can retry with the star taking one more character.
					star = p++;
					starT = t;
				}
				else if (star >= 0)
				{
					p = star + 1;
					// Backtrack: the last star swallows one more text character and matching
					// resumes just after it.
					t = ++starT;
				}
				else
				{
					return false;
				}
			}
			// Trailing stars can match nothing, so "AB*" still matches "AB".
			while (p < pattern.Length && pattern[p] == '*')
				p++;
			return p == pattern.Length;
		}
    }
}
