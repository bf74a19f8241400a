/*
 * Stores the assistant's design preferences as a serializable value and turns them into one
 * instruction sentence. ToInstructions writes a fixed prefix and then one clause per setting,
 * joined with "; ". Each clause is picked by whether a number is above zero or by which enum value
 * is set. Cleaned free-text Notes are quoted and appended last. Copy and SameAs let an editor work
 * on a detached copy and then test whether anything changed.
 */
using System;
using System.Text;

namespace zalrora.Settings
{
    [Serializable]
    public class AssistantPreferences
    {
        /// <summary>
        /// Clean stops appending once its builder reaches this length, so the cleaned notes are at
        /// most 1000 characters before the final trim.
        /// </summary>
        public const int MaxNotesChars = 1000;

        public double VoltageMarginVolts { get; set; } = 1.0;
        public int SpareCapacityPercent { get; set; } = 20;
        public SpeakerVoltage SpeakerVoltage { get; set; } = SpeakerVoltage.Ask;
        public ApplianceMounting ApplianceMounting { get; set; } = ApplianceMounting.Ask;

        /// <summary>
        /// Default mounting height for speakers/appliances. 0 places them at the plan level.
        /// </summary>
        public double DefaultCeilingHeightFeet { get; set; } = 10.0;

        /// <summary>
        /// Optional free-text "additional instructions" for the assistant.
        /// Cleaned (control chars replaced by spaces) and length-capped, then appended to the
        /// generated instructions.
        /// </summary>
        public string Notes { get; set; } = string.Empty;

        public AssistantPreferences()
        {
        }

        /// <summary>
        /// MemberwiseClone is shallow, but every member is a value type or a string, and strings
        /// are immutable, so edits to the copy don't reach the original.
        /// </summary>
        public AssistantPreferences Copy()
        {
            return (AssistantPreferences)MemberwiseClone();
        }

        public bool SameAs(AssistantPreferences other)
        {
            // A null other is never equal. Doubles are compared with Equals, so NaN matches NaN. A
            // null Notes and an empty Notes count as the same.
            return other != null
                && VoltageMarginVolts.Equals(other.VoltageMarginVolts)
                && SpareCapacityPercent == other.SpareCapacityPercent
                && SpeakerVoltage == other.SpeakerVoltage
                && ApplianceMounting == other.ApplianceMounting
                && DefaultCeilingHeightFeet.Equals(other.DefaultCeilingHeightFeet)
                && string.Equals(Notes ?? string.Empty, other.Notes ?? string.Empty, StringComparison.Ordinal);
        }

        public string ToInstructions(bool pointToPoint)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var parts = new System.Collections.Generic.List<string>();
            parts.Add(pointToPoint ? "Create the area perimeter point to point for each area" : "Create manual vertex AreaBoundary perimeters for each area");
            // Invariant culture keeps decimals as "1.5" whatever the machine locale. Zero or a
            // negative margin selects the no-headroom wording instead.
            parts.Add(VoltageMarginVolts > 0 ? string.Format(c, "leave {0} V of headroom at the furthest device", VoltageMarginVolts) : "do not reserve extra speaker voltage headroom");
            parts.Add(SpareCapacityPercent > 0 ? string.Format(c, "leave {0}% spare speaker capacity", SpareCapacityPercent) : "do not reserve extra spare speaker capacity");
            // Any value other than V25 and V70, including Ask, produces the clause that tells the
            // assistant to ask.
            parts.Add(SpeakerVoltage == SpeakerVoltage.V25 ? "assume 25 V constant-voltage speakers" : SpeakerVoltage == SpeakerVoltage.V70 ? "assume 70 V constant-voltage speakers" : "ask when placing speakers rather than assuming 25 V or 70 V");
            parts.Add(ApplianceMounting == ApplianceMounting.Ceiling ? "mount appliances on the ceiling" : ApplianceMounting == ApplianceMounting.Wall ? "mount appliances on the wall" : "ask when placing appliances rather than assuming ceiling or wall");
            // The default of 10.0 renders as "at 10 ft"; zero or below selects plan level.
            parts.Add(DefaultCeilingHeightFeet > 0 ? string.Format(c, "mount speakers/appliances at {0} ft (no per-device asking)", DefaultCeilingHeightFeet) : "place speakers/appliances at the plan level");

            var sb = new StringBuilder("Assistant preferences: ");
            sb.Append(string.Join("; ", parts));

            // Free-text Notes go LAST (after the structured prefs). Control characters are
            // replaced and the notes are quoted so they read as user-typed remarks.
            var cleaned = Clean(Notes);
            if (cleaned.Length > 0)
            {
                // Clean has already turned double quotes into single quotes, so the notes cannot
                // end this quoted span early.
                sb.Append("; additional notes from the user: \"").Append(cleaned).Append('"');
            }
            return sb.ToString();
        }

        private static string Clean(string text)
        {
            // Null, empty or whitespace-only notes return empty, so ToInstructions adds no notes
            // clause.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var sb = new StringBuilder();
            var t = text.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                // Each control character, such as a newline or tab, becomes a single space, so
                // "a\nb" becomes "a b". Runs of spaces inside the text are kept.
                if (char.IsControl(ch)) { sb.Append(' '); }
                else { sb.Append(ch == '"' ? '\'' : ch); }   // keep a single-quoted shape inside
                // The check comes after the append, so the loop stops with exactly MaxNotesChars
                // characters.
                if (sb.Length >= MaxNotesChars) break;
            }
            // The final trim can shorten the result again when the cut lands on spaces.
            return sb.ToString().Trim();
        }
    }
}
