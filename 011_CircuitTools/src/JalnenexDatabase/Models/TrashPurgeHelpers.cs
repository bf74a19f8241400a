using System;

/// <summary>
/// The entries of a purge decision (010's PurgeDecision): each is an entity row of the working
/// database, (drawing id, entity handle), as the purge preview lists them.
/// </summary>
internal static class TrashPurgeHelpers
{
    /// <summary>The entity handle of an entry: what restoring it recreates the block from.</summary>
    internal static string ParseKey((Guid Uuid, string Name) entry) => entry.Name;

    extension((Guid Uuid, string Name) entry)
    {
        /// <summary>The table of an entry: every entry of the purge preview is an entity row.</summary>
        internal string TableName => nameof(JalnenexDatabase.Models.PIDEntityModel);
    }
}

namespace JalnenexDatabase.Models
{
    /// <summary>The name the purge's restore step gives the entity rows (EntitiesTable) it can restore.</summary>
    internal static class PIDEntityModel
    {
    }
}
