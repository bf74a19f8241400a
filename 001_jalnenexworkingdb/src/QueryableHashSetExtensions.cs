using Microsoft.EntityFrameworkCore;

namespace jalnenex.workingdb
{
    /// <summary>
    /// ToHashSetAsync for EF Core 8, which has ToListAsync but not this form.
    /// </summary>
    internal static class QueryableHashSetExtensions
    {
        public static async Task<HashSet<T>> ToHashSetAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default)
            => (await source.ToListAsync(cancellationToken)).ToHashSet();
    }
}
