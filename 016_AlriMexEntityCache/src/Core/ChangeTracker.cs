using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;

namespace AlriMex.EntityCache.Core;

/// <summary>
/// Tracks changes to entities in the database context and notifies the cache manager
/// when entities are modified, added, or deleted. This enables reactive invalidation
/// of the cache to ensure data consistency.
/// </summary>
public class ChangeTracker : IDisposable
{
    private readonly DbContext _dbContext;
    private readonly Action<EntityEntry> _onEntityChanged;
    private readonly ILogger? _logger;
    private bool _disposed;
    private bool _isEnabled = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChangeTracker"/> class.
    /// </summary>
    /// <param name="dbContext">The database context to track changes for.</param>
    /// <param name="onEntityChanged">Callback invoked when an entity changes (Added, Modified, or Deleted).</param>
    /// <param name="logger">Optional logger for change tracking operations.</param>
    public ChangeTracker(
        DbContext dbContext,
        Action<EntityEntry> onEntityChanged,
        ILogger? logger = null)
    {
        _dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        _onEntityChanged = onEntityChanged ?? throw new ArgumentNullException(nameof(onEntityChanged));
        _logger = logger;

        // Subscribe to database context events
        _dbContext.SavingChanges += OnSavingChanges;
        _dbContext.SavedChanges += OnSavedChanges;
        _dbContext.SaveChangesFailed += OnSaveChangesFailed;
    }

    /// <summary>
    /// Gets or sets a value indicating whether change tracking is enabled.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set => _isEnabled = value;
    }

    /// <summary>
    /// Handles the SavingChanges event to track pending changes before they are persisted to the database.
    /// </summary>
    private void OnSavingChanges(object? sender, SavingChangesEventArgs e)
    {
        if (!IsEnabled)
        {
            return;
        }

        // Any failure here is logged and swallowed, so a faulty callback or query never blocks the
        // save that raised this event.
        try
        {
            // Runs before the database write, so the callback sees each entry in its pending state
            // (Added, Modified or Deleted), which the clear after a successful save would
            // otherwise lose.
            var changedEntities = _dbContext.ChangeTracker
                .Entries()
                .Where(e => e.State == EntityState.Added ||
                           e.State == EntityState.Modified ||
                           e.State == EntityState.Deleted)
                .ToList();

            _logger?.LogDebug("Detected {Count} changed entities before saving", changedEntities.Count);

            foreach (var entry in changedEntities)
            {
                HandleEntityChange(entry);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error tracking changes before save");
        }
    }

    /// <summary>
    /// Handles the SavedChanges event to perform actions after changes are persisted to the database.
    /// </summary>
    private void OnSavedChanges(object? sender, SavedChangesEventArgs e)
    {
        // When disabled, the clear below is skipped as well, so the context keeps tracking
        // entities until it is re-enabled or cleared elsewhere.
        if (!IsEnabled)
        {
            return;
        }

        _logger?.LogDebug("Successfully saved {Count} changes to database", e.EntitiesSavedCount);

        // Clear the change tracker to prevent memory leaks with long-running contexts
        _dbContext.ChangeTracker.Clear();
    }

    /// <summary>
    /// Handles the SaveChangesFailed event to log failures.
    /// </summary>
    private void OnSaveChangesFailed(object? sender, SaveChangesFailedEventArgs e)
    {
        // Runs even when IsEnabled is false; nothing is cleared here, so the failed changes remain
        // tracked for a retry.
        _logger?.LogError(e.Exception, "Failed to save changes to database");
    }

    /// <summary>
    /// Handles changes to a specific entity and invokes the callback.
    /// </summary>
    private void HandleEntityChange(EntityEntry entry)
    {
        // Each entry is isolated: one failing callback is logged and the loop moves on to the
        // remaining entries.
        try
        {
            _logger?.LogTrace("Entity {State}: {EntityType}", entry.State, entry.Entity.GetType().Name);

            // Invoke the callback with the entity entry
            _onEntityChanged(entry);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error handling entity change for {EntityType}", entry.Entity.GetType().Name);
        }
    }

    /// <summary>
    /// Manually triggers change detection for all entities in the context.
    /// This is useful after bulk operations or when change tracking is disabled.
    /// </summary>
    public void DetectChanges()
    {
        // Unlike OnSavingChanges, exceptions from DetectChanges or the query propagate to the
        // caller; only per-entry callback failures are caught.
        if (!IsEnabled)
        {
            return;
        }

        // Detects edits made to tracked entities without notifying the context; without it,
        // Entries may still report them as Unchanged.
        _dbContext.ChangeTracker.DetectChanges();

        var changedEntities = _dbContext.ChangeTracker
            .Entries()
            .Where(e => e.State != EntityState.Unchanged && e.State != EntityState.Detached)
            .ToList();

        foreach (var entry in changedEntities)
        {
            HandleEntityChange(entry);
        }
    }

    /// <summary>
    /// Disposes the change tracker and unsubscribes from database context events.
    /// </summary>
    public void Dispose()
    {
        // Makes repeated Dispose calls harmless, so handlers are removed only once.
        if (_disposed)
        {
            return;
        }

        // Unsubscribing releases the context's references to this tracker; without it, the context
        // keeps invoking these handlers.
        _dbContext.SavingChanges -= OnSavingChanges;
        _dbContext.SavedChanges -= OnSavedChanges;
        _dbContext.SaveChangesFailed -= OnSaveChangesFailed;

        _disposed = true;
    }
}
