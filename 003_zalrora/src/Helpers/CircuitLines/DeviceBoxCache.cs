using System;
using System.Collections.Generic;

namespace zalrora.Helpers.CircuitLines;

/// <summary>
/// Session cache of device bounding boxes (logic space) for the certify passes.
/// </summary>
public sealed class DeviceBoxCache
{
    private double _largestExtent;
    /// <summary>Cache outcomes.</summary>
    public long Hits { get; private set; }
    public long Misses { get; private set; }

    /// <summary>
    /// A null box is cached too, so a device known to have no box is not measured again until its
    /// pose changes.
    /// </summary>
    private readonly Dictionary<string, (DeviceBoxPose Pose, BoxD? Box)> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (double X, double Y)> _moved = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _entries.Count;
    public double LargestExtent => _largestExtent;

    public bool TryGet(string handle, DeviceBoxPose pose, out BoxD? box)
    {
        // A hit needs an exact pose match; any change in position, rotation, scale or block counts
        // as a miss.
        if (_entries.TryGetValue(handle, out var entry) && entry.Pose.Equals(pose))
        {
            Hits++;
            box = entry.Box;
            return true;
        }
        Misses++;
        box = null;
        return false;
    }

    /// <summary>
    /// The cached box regardless of pose. The caller revalidates any
    /// hit against the geometry it is tested against.
    /// </summary>
    public bool TryPeek(string handle, out BoxD? box)
    {
        if (_entries.TryGetValue(handle, out var entry))
        {
            box = entry.Box;
            return true;
        }
        box = null;
        return false;
    }

    public void Put(string handle, DeviceBoxPose pose, BoxD? box)
    {
        _entries[handle] = (pose, box);
        // A fresh box replaces any remembered probe point for the device.
        _moved.Remove(handle);
        if (box is { } definite)
        {
            // Only grows; after boxes shrink or are invalidated it stays at the old maximum until
            // Clear or Reset.
            _largestExtent = Math.Max(_largestExtent, Math.Max(definite.Width, definite.Height));
        }
    }

    /// <summary>
    /// Drops the device's box and, when a valid position is given, remembers it
    /// as the device's probe point.
    /// </summary>
    public bool Invalidate(string handle, double? x = null, double? y = null)
    {
        var removed = _entries.Remove(handle);
        // Both coordinates are needed, and NaN in either keeps any earlier probe point.
        if (x is { } mx && y is { } my && !double.IsNaN(mx) && !double.IsNaN(my))
        {
            _moved[handle] = (mx, my);
        }
        return removed;
    }

    /// <summary>
    /// Drops every box but remembers each device's last position as a probe
    /// point.
    /// </summary>
    public void Clear()
    {
        foreach (var entry in _entries)
        {
            // A probe point already recorded by Invalidate is kept over the cached pose.
            if (!_moved.ContainsKey(entry.Key))
            {
                _moved[entry.Key] = (entry.Value.Pose.X, entry.Value.Pose.Y);
            }
        }
        _entries.Clear();
        // Hits and Misses survive Clear; only Reset zeroes them.
        _largestExtent = 0;
    }

    /// <summary>
    /// A new certify session: boxes, last positions and counters all start fresh.
    /// </summary>
    public void Reset()
    {
        _entries.Clear();
        _moved.Clear();
        _largestExtent = 0;
        Hits = 0;
        Misses = 0;
    }

    /// <summary>
    /// Labels whose cached box overlaps the change window, or whose known position lies
    /// in the window padded by the largest box extent.
    /// </summary>
    public List<string> Candidates(IEnumerable<(string Handle, double? X, double? Y)> devices, BoxD window, double fallbackReach)
    {
        var result = new List<string>();
        // With no boxes measured yet, the caller's reach pads the window; a negative fallback
        // counts as 0.
        var reach = _largestExtent > 0 ? _largestExtent : Math.Max(0, fallbackReach);
        var padded = window.Expand(reach);

        foreach (var device in devices)
        {
            var handle = device.Handle;
            if (string.IsNullOrEmpty(handle)) continue;
            // An infinite window selects every named device without consulting the cache.
            if (window.IsInfinite)
            {
                result.Add(handle);
                continue;
            }
            bool cached = false;
            if (_entries.TryGetValue(handle, out var entry))
            {
                cached = true;
                // A cached box that misses the window does not rule the device out; it falls
                // through to the point tests.
                if (entry.Box is { } box && box.Intersects(window))
                {
                    result.Add(handle);
                    continue;
                }
            }
            // A remembered probe point outranks the position the caller supplies.
            if (_moved.TryGetValue(handle, out var point))
            {
                if (padded.Contains(point.X, point.Y)) result.Add(handle);
                continue;
            }
            if (device.X.HasValue && device.Y.HasValue)
            {
                if (padded.Contains(device.X.Value, device.Y.Value)) result.Add(handle);
                continue;
            }
            // A device with a cached null box and no position is skipped, since it was already
            // resolved.
            if (!cached)
            {
                result.Add(handle); // unknown position and no box: resolve it once
            }
        }

        return result;
    }
}

/// <summary>
/// A device's cache key: everything that changes its bounding box.
/// </summary>
public readonly struct DeviceBoxPose : IEquatable<DeviceBoxPose>
{
    public DeviceBoxPose(double x, double y, double rotation, double scaleX, double scaleY, double scaleZ, long blockId)
    {
        X = x; Y = y; Rotation = rotation;
        ScaleX = scaleX; ScaleY = scaleY; ScaleZ = scaleZ; BlockId = blockId;
    }

    public double X { get; }
    public double Y { get; }
    public double Rotation { get; }
    public double ScaleX { get; }
    public double ScaleY { get; }
    public double ScaleZ { get; }
    public long BlockId { get; }

    /// <summary>
    /// double.Equals treats NaN as equal to NaN, so a pose containing NaN can still hit the cache.
    /// </summary>
    public bool Equals(DeviceBoxPose o) =>
        X.Equals(o.X) && Y.Equals(o.Y) && Rotation.Equals(o.Rotation) &&
        ScaleX.Equals(o.ScaleX) && ScaleY.Equals(o.ScaleY) && ScaleZ.Equals(o.ScaleZ) &&
        BlockId == o.BlockId;

    public override bool Equals(object obj) => obj is DeviceBoxPose p && Equals(p);

    public override int GetHashCode() =>
        HashCode.Combine(X, Y, Rotation, ScaleX, ScaleY, ScaleZ, BlockId);
}

/// <summary>
/// A position and rotation.
/// </summary>
public readonly struct DevicePose : IEquatable<DevicePose>
{
    public DevicePose(double x, double y, double rotation)
    {
        X = x; Y = y; Rotation = rotation;
    }

    public double X { get; }
    public double Y { get; }
    public double Rotation { get; }

    public bool Equals(DevicePose o) =>
        X.Equals(o.X) && Y.Equals(o.Y) && Rotation.Equals(o.Rotation);

    public override bool Equals(object obj) => obj is DevicePose p && Equals(p);

    public override int GetHashCode() => HashCode.Combine(X, Y, Rotation);

    public override string ToString() => $"({X}, {Y}) @ {Rotation} rad";
}
