/*
 * Holds the names, MCP descriptions, parameter texts and proxy paths of the two part tools, plus
 * the checks a host uses to route a tool name and to read the environment switch. The description
 * strings are what a client model reads, so their wording sets the rules it is asked to follow,
 * such as answering in its own words and treating missing facts as unknown rather than absent.
 */
using ModelContextProtocol.Server;

namespace AlriMex.API.Mcp.Tools
{
    /// <summary>The tool names of the parts constellation and their proxy paths.</summary>
    public static class PartsToolNames
    {
        public const string PartFacts = "alrimex_part_facts";
        public const string Compatibility = "alrimex_compatibility";

        public const string PartFactsDescription = "Facts about a catalog part from its manufacturer's documents (datasheets, installation manuals): specs and currents, wiring, mounting and back box, installation notes, compatibility notes. Use for what a part needs and how it is wired, mounted or installed. Up to 3 part numbers. Answer in your own words; never quote the documents or cite pages; the datasheet link may be given. No facts on file means unknown, not absent.";
        /// <summary>
        /// Callers are told to send '|' between part numbers and ',' between sections, so any
        /// parsing of these values has to accept exactly those separators.
        /// </summary>
        public const string PartNoParameter = "One to three part numbers separated by '|', e.g. 'SIGA-CT1' or 'SD365|B210LP'.";
        public const string ManufacturerParameter = "Optional manufacturer name to narrow a part number several manufacturers use, e.g. 'Edwards'.";
        public const string SectionParameter = "specs (default), wiring, mounting, installation, compatibility, other, or all; several separated by ','.";

        public const string CompatibilityDescription = "Whether two parts are listed as compatible (detector and base, two-wire detector and panel, appliance and sync module, battery and cabinet, card and assembly), or what is listed with one part. Answers: listed compatible or incompatible (naming the listing), on a datasheet's list (verify), what AlriMex's catalog lets connect (lead with it, then the listing check), or not on file, which never means incompatible: say so, name the document to check, never judge the pair. In your own words; no quotes or page citations.";
        public const string PartAParameter = "The part to check, e.g. 'SIGA-OSD'.";
        public const string PartBParameter = "Optional second part, e.g. 'SIGA-SB'. Omit to list what is on file for part_a (20 at most).";

        /// <summary>
        /// These paths sit under /v1/parts/ rather than under KnowledgeToolNames.PathPrefix, so
        /// KnowledgeToolNames.PathOf does not build them.
        /// </summary>
        public const string FactsPath = "/v1/parts/facts";
        public const string CompatibilityPath = "/v1/parts/compatibility";

        /// <summary>Environment variable the host checks before registering the constellation; "0", "false" or "off" turns it off (the default is on).</summary>
        public const string EngineSwitchVariable = "ALRIMEX_ASSISTANT_PARTS_TOOLS";

        /// <summary>
        /// Matching is ordinal, so "ALRIMEX_PART_FACTS" in capitals is not recognised, and a null
        /// name gives false.
        /// </summary>
        public static bool IsPartsTool(string name) => name != null && System.Linq.Enumerable.Contains(All, name, System.StringComparer.Ordinal);

        /// <summary>The engine switch's off values: "0", "false" or "off", trimmed, the last two in any case.</summary>
        public static bool IsOff(string value) =>
            value != null && (value.Trim().Equals("0", System.StringComparison.Ordinal)
                              || value.Trim().Equals("false", System.StringComparison.OrdinalIgnoreCase)
                              || value.Trim().Equals("off", System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// All lists both tool names and backs IsPartsTool, so a new part tool's name must be added
        /// here before it is recognised.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> All { get; } = new[] { PartFacts, Compatibility };
    }
}
