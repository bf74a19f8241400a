/*
 * Answers an MCP tool call asking which NFPA 72, IBC or IFC edition a US state has adopted. The
 * state and the optional code are turned into keys through AdoptionTable, rows are looked up in
 * its current table, and the rows are written out as plain text lines. Each rejected or empty case
 * returns advice text instead of throwing. Any code without a row is reported with NoRecordAdvice,
 * so the assistant is told not to fill the gap from memory.
 */
using System;
using AlriMex.API.Mcp.Knowledge;
using System.Collections.Generic;
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace AlriMex.API.Mcp.Tools
{
    /// <summary>Verified jurisdiction facts the support corpus does not carry.</summary>
    [McpServerToolType]
    public static class CodeTools
    {
        /// <summary>Answer given when AlriMex has no verified record: the assistant must not recall an edition from its own memory.</summary>
        public const string NoRecordAdvice = "Tell the user AlriMex has no verified adoption record for it and to confirm the edition with the AHJ (the state fire marshal or the local building or fire department). Do not give an edition from memory.";

        /// <summary>Jurisdictions decide for themselves; the results repeat this caveat.</summary>
        public const string LocalNote = "Cities and counties may adopt other editions or local amendments, and the AHJ decides for a given project: say so.";

        [McpServerTool(Name = KnowledgeToolNames.CodeAdoption, ReadOnly = true, Idempotent = true), Description("Which edition of NFPA 72, the IBC or the IFC a US state adopts, from AlriMex's verified adoption table (publisher source and date on each row). Answer adoption and edition-in-force questions only from this; no row means no verified record.")]
        public static string CodeAdoption(
            [Description("The state: two-letter code or name, e.g. 'TX' or 'Texas'.")] string state,
            [Description("Optional: 'NFPA 72', 'IBC' or 'IFC'. Default: all three.")] string code = null)
        {
            // A null key means the state text was not recognised, so the caller gets a prompt to
            // name the state instead of an empty lookup.
            var jurisdiction = AdoptionTable.JurisdictionKey(state);
            if (jurisdiction == null) return "Name the state, e.g. 'TX' or 'Texas'.";

            string wantedCode = null;
            if (!string.IsNullOrWhiteSpace(code))
            {
                // An unrecognised code ends the call here and echoes at most 40 characters of the
                // input: a 45-character string comes back as its first 40 characters plus "...".
                wantedCode = AdoptionTable.CodeKey(code);
                if (wantedCode == null)
                    return $"The adoption table covers {string.Join(", ", AdoptionTable.Codes)} only, not \"{Clip(code, 40)}\". {NoRecordAdvice}";
            }

            var found = AdoptionTable.Current.Find(jurisdiction, wantedCode);
            // The label is the state's name followed by the upper-cased key in brackets when
            // StateNames knows the key; otherwise it is the key itself, clipped to 60 characters.
            string label = AdoptionTable.StateNames.TryGetValue(jurisdiction, out var n) ? n + " (" + jurisdiction.ToUpperInvariant() + ")" : Clip(jurisdiction, 60);
            if (found.Count == 0)
                return $"No verified adoption record for {label}" + (wantedCode == null ? "" : ", " + wantedCode) + ". " + NoRecordAdvice;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Verified adoption records for {label}, from AlriMex's adoption table (each checked on the publisher's page on the date shown):");
            // This loop is reached only when at least one row was found. It walks either the one
            // requested code or every code in AdoptionTable.Codes, so a code lacking a row still
            // gets its own no-record line.
            foreach (var c in wantedCode != null ? (IEnumerable<string>)new[] { wantedCode } : AdoptionTable.Codes)
            {
                // Codes are matched ignoring case, and only the first matching row for each code
                // is written.
                var rec = System.Linq.Enumerable.FirstOrDefault(found, r => string.Equals(r.Code, c, StringComparison.OrdinalIgnoreCase));
                if (rec == null) { sb.AppendLine($"- {c}: no verified record. {NoRecordAdvice}"); continue; }
                sb.Append($"- {rec.Code}: {rec.Edition} edition");
                // Optional fields are appended only when they hold text, while the source URL and
                // the verification date are always written.
                if (!string.IsNullOrWhiteSpace(rec.EffectiveDate)) sb.Append($", effective {rec.EffectiveDate}");
                if (!string.IsNullOrWhiteSpace(rec.Scope)) sb.Append($"; applies to: {rec.Scope}");
                sb.Append($". Source: {rec.SourceUrl}");
                if (!string.IsNullOrWhiteSpace(rec.SourcePublisher)) sb.Append($" ({rec.SourcePublisher})");
                sb.Append($", verified {rec.VerifiedOn}.");
                if (!string.IsNullOrWhiteSpace(rec.AmendmentsUrl)) sb.Append($" State amendments: {rec.AmendmentsUrl}.");
                if (!string.IsNullOrWhiteSpace(rec.Notes)) sb.Append($" Note: {rec.Notes}");
                sb.AppendLine();
            }
            sb.Append(LocalNote);
            return sb.ToString();
        }

        private static string Clip(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...";
    }
}
