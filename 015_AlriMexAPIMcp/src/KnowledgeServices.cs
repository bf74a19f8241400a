using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlriMex.API.Mcp.Knowledge;
using Microsoft.Extensions.DependencyInjection;

namespace AlriMex.API.Mcp
{
    /// <summary>Wires the support knowledge into a server's service collection. The host registers the tools itself, guarded by the engine switch.</summary>
    public static class KnowledgeServices
    {
        /// <summary>Where the corpus ships, relative to the server's output.</summary>
        public const string CorpusRelativePath = "Mcp/Knowledge/corpus.jsonl";

        /// <param name="corpusPath">The JSONL corpus; when omitted, the shipped file under the server's output (resolved lazily, so the models can be fed afterwards).</param>
        /// <param name="budget">Per-client download bounds; when omitted, none (for a local corpus there is nothing to guard).</param>
        public static IServiceCollection AddAlriMexKnowledge(this IServiceCollection services, string corpusPath = null, KnowledgeBudget budget = null)
        {
            // Registered as one shared instance, so every caller of this collection draws on the
            // same budget; per-key bounds need a budget per client.
            services.AddSingleton(budget ?? KnowledgeBudget.Unlimited);
            // Resolved on first request, not here, so a corpus file written after registration is
            // still found.
            services.AddSingleton(_ => CorpusStore.Load(ResolveCorpusPath(corpusPath)));
            // The index is built once from the loaded store and reused for all searches.
            services.AddSingleton(sp => Bm25Index.Build(sp.GetRequiredService<CorpusStore>()));
            return services;
        }

        /// <summary>Resolves a corpus file: an explicit rooted path, an explicit name under the server's output, or the shipped file beside the assembly or under the folder the server runs from. When neither shipped file exists, the first is returned.</summary>
        public static string ResolveCorpusPath(string corpusPath = null)
        {
            // Whitespace counts as omitted; a relative name is taken under the output folder, not
            // the working directory.
            if (!string.IsNullOrWhiteSpace(corpusPath))
                return Path.IsPathRooted(corpusPath) ? corpusPath : Path.Combine(AppContext.BaseDirectory, corpusPath);
            var shipped = new List<string>();
            // Location can be empty, for instance for a single-file publish, so the assembly
            // folder is skipped then.
            var assemblyDir = Path.GetDirectoryName(typeof(KnowledgeServices).Assembly.Location);
            if (!string.IsNullOrEmpty(assemblyDir))
                shipped.Add(Path.Combine(assemblyDir, CorpusRelativePath));
            shipped.Add(Path.Combine(AppContext.BaseDirectory, CorpusRelativePath));
            // Returning the first candidate even when missing leaves the not-found failure to the
            // loader, with a concrete path to report.
            return shipped.FirstOrDefault(File.Exists) ?? shipped[0];
        }
    }
}
