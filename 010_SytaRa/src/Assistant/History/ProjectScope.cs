using System;

namespace SytaRa.Assistant.History;

/// <summary>
/// A project's identity for scoping stored conversations: a stable id plus
/// display text.
/// </summary>
public sealed class ProjectScope
{
    public ProjectScope(string projectId, string displayName)
    {
        // The id is the storage key, so blank ids are refused; a null display name becomes empty.
        if (string.IsNullOrWhiteSpace(projectId))
            throw new ArgumentException("A project scope needs a project id.", nameof(projectId));
        ProjectId = projectId;
        DisplayName = displayName ?? string.Empty;
    }

    /// <summary>The stable storage key.</summary>
    public string ProjectId { get; }

    /// <summary>Human text for logs — never a key.</summary>
    public string DisplayName { get; }

    public override string ToString() => $"{DisplayName} [{ProjectId}]";
}

/// <summary>
/// Remembers the resolved ProjectScope of the last document path.
/// </summary>
public sealed class ProjectScopeCache
{
    private readonly object  _gate = new();
    private          string? _path;
    private          ProjectScope? _value;
    private          int      _generation;

    /// <summary>The computed scope for the path (cached by path), or null when none could be computed.</summary>
    public ProjectScope? Get(string path, Func<string, ProjectScope?> compute)
        => Get(path, p => (compute(p), true));

    /// <summary>
    /// The computed scope plus whether it may be cached (<c>true</c>) or must be
    /// computed again on the next call.
    /// </summary>
    /// <remarks>
    /// The generation guard keeps an Invalidate from being undone by a
    /// computation that started before it: a computed value is only cached when the
    /// invalidation generation is unchanged.
    /// </remarks>
    public ProjectScope? Get(string path, Func<string, (ProjectScope? Value, bool CacheIt)> compute)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        
        int generation;
        lock (_gate)
        {
            // A hit needs a cached value and the same path ignoring case; a null cached value
            // always recomputes.
            if (_value != null && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
                return _value;
            // Captured under the lock so the later store can tell whether Invalidate ran during
            // compute.
            generation = _generation;
        }
        
        // Compute runs outside the lock, so concurrent callers may compute the same path at once.
        var(value, cacheIt) = compute(path);
        // Null results are never cached, so the next call computes again.
        if (value == null) return null;
        if (!cacheIt) return value;

        lock (_gate)
            if (_generation == generation)
            {
                _path  = path;
                _value = value;
            }

        return value;
    }

    public void Invalidate()
    {
        lock (_gate)
        {
            // Bumping the generation stops in-flight computations from restoring the dropped
            // value.
            _generation++;
            _path  = null;
            _value = null;
        }
    }
}
