using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace AlriMex.EntityCache.Core;

/// <summary>
/// Entity Framework interceptor that automatically triggers cache invalidation
/// when entities are saved via SaveChanges() operations.
/// </summary>
public class CacheInvalidationInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Receives every save, commit and failure notification from this interceptor; the interceptor
    /// itself keeps no state.
    /// </summary>
    private readonly CacheInvalidationService _cacheInvalidationService;

    /// <summary>
    /// Creates a new cache invalidation interceptor.
    /// </summary>
    /// <param name="cacheInvalidationService">The cache invalidation service to coordinate with</param>
    /// <exception cref="ArgumentNullException">Thrown when cacheInvalidationService is null</exception>
    public CacheInvalidationInterceptor(CacheInvalidationService cacheInvalidationService)
    {
        _cacheInvalidationService = cacheInvalidationService ?? throw new ArgumentNullException(nameof(cacheInvalidationService));
    }


    /// <summary>
    /// Called before SaveChanges is executed to detect changes and prepare for cache invalidation.
    /// </summary>
    /// <param name="eventData">Event data containing context information</param>
    /// <param name="result">Current interception result</param>
    /// <returns>Interception result</returns>
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // Changes are captured before the save runs, while the tracked entries still show what is
        // about to be written.
        if (eventData.Context != null)
        {
            // Capturing here means the later commit or rollback call has pending changes to act
            // on.
            _cacheInvalidationService.ProcessChanges(eventData.Context);
        }
        
        // The result is passed through unchanged, so the save always proceeds.
        return base.SavingChanges(eventData, result);
    }

    /// <summary>
    /// Called before SaveChangesAsync is executed to detect changes and prepare for cache invalidation.
    /// </summary>
    /// <param name="eventData">Event data containing context information</param>
    /// <param name="result">Current interception result</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Interception result</returns>
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        if (eventData.Context != null)
        {
            // Runs synchronously even on the async path; cancellation is not checked before it.
            _cacheInvalidationService.ProcessChanges(eventData.Context);
        }
        
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    /// <summary>
    /// Called after SaveChanges successfully completes.
    /// </summary>
    /// <param name="eventData">Event data containing context information</param>
    /// <param name="result">Number of state entries written to the database</param>
    /// <returns>Result</returns>
    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        // Only reached after a successful write, so the captured changes are confirmed only once
        // the database has accepted them.
        if (eventData.Context != null)
        {
            // Na úspěšném uložení označ změny jako potvrzené
            _cacheInvalidationService.MarkChangesCommitted(eventData.Context);
        }
        
        return base.SavedChanges(eventData, result);
    }

    /// <summary>
    /// Called after SaveChangesAsync successfully completes.
    /// </summary>
    /// <param name="eventData">Event data containing context information</param>
    /// <param name="result">Number of state entries written to the database</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result</returns>
    public override ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken cancellationToken = default)
    {
        if (eventData.Context != null)
        {
            // Na úspěšném uložení označ změny jako potvrzené
            _cacheInvalidationService.MarkChangesCommitted(eventData.Context);
        }
        
        return base.SavedChangesAsync(eventData, result, cancellationToken);
    }

    /// <summary>
    /// Called when SaveChanges fails with an exception.
    /// </summary>
    /// <param name="eventData">Event data containing context information and exception</param>
    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        if (eventData.Context != null)
        {
            // On failure, the changes captured in SavingChanges are discarded so they are not
            // applied to the cache.
            _cacheInvalidationService.RollbackChanges(eventData.Context);
        }
        
        base.SaveChangesFailed(eventData);
    }

    /// <summary>
    /// Called when SaveChangesAsync fails with an exception.
    /// </summary>
    /// <param name="eventData">Event data containing context information and exception</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        if (eventData.Context != null)
        {
            // Same rollback as the synchronous path; the returned task comes from the base class
            // only.
            _cacheInvalidationService.RollbackChanges(eventData.Context);
        }
        
        return base.SaveChangesFailedAsync(eventData, cancellationToken);
    }
}
