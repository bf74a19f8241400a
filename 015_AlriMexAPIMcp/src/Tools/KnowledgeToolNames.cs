using System;
using System.Collections.Generic;
using System.Linq;

namespace AlriMex.API.Mcp.Tools
{
    /// <summary>The tool names of the support constellation: the MCP surface and the corresponding paths on the assistant service.</summary>
    public static class KnowledgeToolNames
    {
        /// <summary>
        /// These strings are the MCP tool names and, via PathOf, the tail of the proxy path;
        /// renaming one changes both.
        /// </summary>
        public const string SupportSearch = "alrimex_support_search";
        public const string HowTo = "alrimex_how_to";
        public const string WhatsNew = "alrimex_whats_new";
        public const string CodeAdoption = "alrimex_code_adoption";

        /// <summary>Path prefix under the assistant service's <c>api/</c>.</summary>
        public const string PathPrefix = "/v1/knowledge/";

        /// <summary>The query-string parameter naming the tool in a proxy route.</summary>
        public const string ToolRouteParameter = "tool";

        /// <summary>Environment variable the host checks before registering the constellation; "0", "false" or "off" turns it off (the default is on).</summary>
        public const string EngineSwitchVariable = "ALRIMEX_ASSISTANT_KNOWLEDGE_TOOLS";

        /// <summary>
        /// Ordinal and null-tolerant: a name differing only in case is not a knowledge tool.
        /// </summary>
        public static bool IsKnowledgeTool(string name) => name != null && All.Contains(name, StringComparer.Ordinal);

        /// <summary>The proxy path for a tool.</summary>
        public static string PathOf(string name) => PathPrefix + name;

        /// <summary>
        /// Used by IsKnowledgeTool; a new tool constant must be added here too or it will not be
        /// recognised.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = new[] { SupportSearch, HowTo, WhatsNew, CodeAdoption };
    }
}
