/*
 * Builds wire path labels for circuits and for the devices on them, all read from the shared
 * in-memory cache. A circuit's label template comes from its own label (or a supplied format),
 * with case-insensitive %%7...%% tokens swapped for the circuit name, panel, node and cable
 * fields. The quantity token is left in the template and filled in later by the static helpers.
 * Device labels add the address of the neighbouring device on the same circuit by Sequence,
 * falling back to "FACP". Results are memoised per cache entry under named keys, which the
 * Invalidate methods clear.
 */
namespace AlriMex.EntityCache.LabelGenerators;

using AlriMex.EntityCache.Core;
using global::jalnenex.workingdb;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

/// <summary>
/// Generates wire path labels for circuits and circuit devices using the in-memory cache.
/// </summary>
public class WirePathLabelGenerator : IWirePathLabelGenerator, ILabelGenerator<Guid>
{
    private readonly ProjectCache _cache;
    /// <summary>
    /// Used only to look up the address of the previous or next device in the device wire labels.
    /// </summary>
    private readonly DeviceAddressLabelGenerator _deviceLabelGen;
    private readonly ILogger<WirePathLabelGenerator>? _logger;

    /// <summary>
    /// The cache and the device address generator are required. The logger is optional, and each
    /// log call is skipped when it is null.
    /// </summary>
    public WirePathLabelGenerator(
        ProjectCache cache,
        DeviceAddressLabelGenerator deviceLabelGen,
        ILogger<WirePathLabelGenerator>? logger = null)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _deviceLabelGen = deviceLabelGen ?? throw new ArgumentNullException(nameof(deviceLabelGen));
        _logger = logger;
    }

    /// <summary>
    /// IWirePathLabelGenerator: Generate wire path label for a circuit.
    /// The quantity token of the label template is set to 1.
    /// </summary>
    public string GenerateWirePathLabel(Guid circuitId) => SubstituteQuantity(GenerateWirePathLabelTemplate(circuitId), 1);

    /// <summary>
    /// The result is cached on the circuit's entry under "WirePathLabel" and may still hold
    /// %%7qty%%. A missing circuit returns an empty string and caches nothing.
    /// </summary>
    public string GenerateWirePathLabelTemplate(Guid circuitId)
    {
        var circuit = _cache.Circuits.Get(circuitId);
        if (circuit == null)
        {
            _logger?.LogWarning("[WIREPATH] Circuit {CircuitId} not found in cache", circuitId);
            return string.Empty;
        }

        return circuit.GetOrCompute("WirePathLabel", () => ReplaceTokenV2(circuit.Entity));
    }

    /// <summary>
    /// Skips the cache on every call, because the result depends on the caller's format rather than
    /// on the circuit alone.
    /// </summary>
    public string GenerateWirePathLabelTemplate(Guid circuitId, string labelFormat)
    {
        var circuit = _cache.Circuits.Get(circuitId);
        if (circuit == null)
        {
            _logger?.LogWarning("[WIREPATH] Circuit {CircuitId} not found in cache", circuitId);
            return string.Empty;
        }

        return ReplaceTokenV2(circuit.Entity, labelFormat);
    }

    /// <summary>
    /// The search ignores case, and a null or empty label gives false.
    /// </summary>
    public static bool ContainsQuantityToken(string? label)
    {
        return !string.IsNullOrEmpty(label) && label.IndexOf("%%7qty%%", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Every occurrence is replaced. A label with no token, including null, is returned as passed.
    /// For example, "%%7QTY%% #14" with 3 becomes "3 #14".
    /// </summary>
    public static string SubstituteQuantity(string? label, int quantity)
    {
        if (!ContainsQuantityToken(label))
        {
            return label!;
        }

        return ReplaceToken(label!, "%%7qty%%", quantity.ToString());
    }

    public static string RemoveQuantityToken(string? label)
    {
        if (!ContainsQuantityToken(label))
        {
            return label!;
        }

        // Removing the token can leave a leading or doubled space. For example, "%%7qty%% #14"
        // becomes " #14" and then "#14" after trimming.
        var result = ReplaceToken(label!, "%%7qty%%", string.Empty);
        // Repeats because one Replace pass over three spaces still leaves two.
        while (result.Contains("  "))
        {
            result = result.Replace("  ", " ");
        }

        return result.Trim();
    }

    /// <summary>
    /// Generate wire label from the previous circuit device to this one.
    /// </summary>
    public string GenerateWireLabelFromPrevious(Guid circuitDeviceId)
    {
        var circuitDevice = _cache.CircuitDevices.Get(circuitDeviceId);
        if (circuitDevice == null)
        {
            _logger?.LogWarning("[WIREPATH] CircuitDevice {CircuitDeviceId} not found", circuitDeviceId);
            return string.Empty;
        }

        // The cached value already has the circuit's wire path baked in. Clearing "WirePathLabel"
        // on the circuit does not clear this key, because it lives on the device entry.
        return circuitDevice.GetOrCompute("WireLabelFromPrevious", () => ReplaceTokenV2(circuitDevice.Entity));
    }

    /// <summary>
    /// Generate wire label from this device to the next.
    /// </summary>
    public string GenerateWireLabelToNext(Guid circuitDeviceId)
    {
        var circuitDevice = _cache.CircuitDevices.Get(circuitDeviceId);
        if (circuitDevice == null)
        {
            _logger?.LogWarning("[WIREPATH] CircuitDevice {CircuitDeviceId} not found", circuitDeviceId);
            return string.Empty;
        }

        return circuitDevice.GetOrCompute("WireLabelToNext", () => ReplaceTokenToNext(circuitDevice.Entity));
    }

    /// <summary>
    /// The text source is chosen in order: strLabel if given, else a non-empty CircuitLabel, else
    /// CircuitName, else empty. Any exception is logged and gives an empty string.
    /// </summary>
    private string ReplaceTokenV2(Circuit circuitEntity, string? strLabel = null)
    {
        try
        {
            Cable? cable = circuitEntity.CableId.HasValue
                ? _cache.Cables.Get(circuitEntity.CableId.Value)?.Entity
                : null;

            // Get panel and node info for this circuit
            var panel = _cache.PanelNode.GetPanel(circuitEntity.CircuitId);
            var node = _cache.PanelNode.GetNode(circuitEntity.CircuitId);

            var label = strLabel ?? (string.IsNullOrEmpty(circuitEntity.CircuitLabel)
                ? circuitEntity.CircuitName ?? string.Empty
                : circuitEntity.CircuitLabel);

            // %%7qty%% is not touched here, so it survives into the template for
            // SubstituteQuantity or RemoveQuantityToken.
            label = ReplaceToken(label, "%%7CircuitName%%", circuitEntity.CircuitName ?? string.Empty);
            label = ReplaceToken(label, "%%7Node%%", node);
            label = ReplaceToken(label, "%%7Panel%%", panel);
            // With no cable, every cable token becomes empty rather than staying as literal token
            // text.
            label = ReplaceToken(label, "%%7cableawg%%", cable?.AWG.ToString() ?? string.Empty);
            label = ReplaceToken(label, "%%7cableconductor%%", cable?.Conductors?.ToString() ?? string.Empty);
            label = ReplaceToken(label, "%%7cablelabel%%", cable?.Label ?? string.Empty);

            // Collapses the gaps left by tokens that were replaced with empty values.
            while (label.Contains("  "))
            {
                label = label.Replace("  ", " ");
            }

            return label.Trim();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[WIREPATH] Error generating label for circuit {CircuitId}", circuitEntity.CircuitId);
            return string.Empty;
        }
    }

    private static string ReplaceToken(string label, string token, string value)
    {
        // An empty label is returned unchanged. Regex.Escape makes the % signs in the token match
        // literally.
        if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(token))
            return label;

        // Case-insensitive replacement
        return Regex.Replace(label, Regex.Escape(token), value, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The previous device is the one on the same circuit with the highest Sequence below this
    /// device's. Finding it scans every circuit device in the cache.
    /// </summary>
    private string ReplaceTokenV2(CircuitDevice circuitDeviceEntity)
    {
        try
        {
            // Find previous device on same circuit
            var previousDevice = _cache.CircuitDevices.GetAll()
                .Where(cd => cd.Entity.CircuitId == circuitDeviceEntity.CircuitId &&
                            cd.Entity.Sequence < circuitDeviceEntity.Sequence)
                .OrderByDescending(cd => cd.Entity.Sequence)
                .Select(cd => cd.Entity)
                .FirstOrDefault();

            var deviceAddress = previousDevice != null
                ? _deviceLabelGen.GenerateDeviceAddressLabel(previousDevice.CircuitDeviceId)
                : null;

            // The first device, or a neighbour whose address label is empty, is labelled back to
            // "FACP".
            if (string.IsNullOrEmpty(deviceAddress))
                deviceAddress = "FACP";

            var wirePath = GenerateWirePathLabel(circuitDeviceEntity.CircuitId);
            // The leading space is added only when the template has no quantity token. Template
            // "%%7qty%% #14" gives "1 #14 BACK TO X", while "#14" gives " #14 BACK TO X".
            var rightText = (ContainsQuantityToken(GenerateWirePathLabelTemplate(circuitDeviceEntity.CircuitId)) ? string.Empty : " ") +
                            wirePath + " BACK TO " + deviceAddress;

            return rightText;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[WIREPATH] Error generating label for circuit device {CircuitDeviceId}", circuitDeviceEntity.CircuitDeviceId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Mirrors the previous-device label. It picks the lowest Sequence above this device's, and the
    /// last device continues to "FACP".
    /// </summary>
    private string ReplaceTokenToNext(CircuitDevice circuitDeviceEntity)
    {
        try
        {
            // Find next device on same circuit
            var nextDevice = _cache.CircuitDevices.GetAll()
                .Where(cd => cd.Entity.CircuitId == circuitDeviceEntity.CircuitId &&
                            cd.Entity.Sequence > circuitDeviceEntity.Sequence)
                .OrderBy(cd => cd.Entity.Sequence)
                .Select(cd => cd.Entity)
                .FirstOrDefault();

            var deviceAddress = nextDevice != null
                ? _deviceLabelGen.GenerateDeviceAddressLabel(nextDevice.CircuitDeviceId)
                : null;

            if (string.IsNullOrEmpty(deviceAddress))
                deviceAddress = "FACP";

            var wirePath = GenerateWirePathLabel(circuitDeviceEntity.CircuitId);
            var rightText = (ContainsQuantityToken(GenerateWirePathLabelTemplate(circuitDeviceEntity.CircuitId)) ? string.Empty : " ") +
                            wirePath + " CONTINUE TO " + deviceAddress;

            return rightText;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[WIREPATH] Error generating label for circuit device {CircuitDeviceId}", circuitDeviceEntity.CircuitDeviceId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Here the key is a circuit id, so the label has quantity 1. ToDictionary throws if keys
    /// repeats an id.
    /// </summary>
    public string GenerateLabel(Guid key) => GenerateWirePathLabel(key);
    public Dictionary<Guid, string> GenerateLabels(IEnumerable<Guid> keys) => keys.ToDictionary(k => k, GenerateLabel);

    /// <summary>
    /// The key may be a circuit id or a circuit device id. Both lookups are tried, and only the
    /// entry that exists has its keys cleared.
    /// </summary>
    public void InvalidateLabel(Guid key)
    {
        _cache.Circuits.Get(key)?.InvalidateCache("WirePathLabel");
        var circuitDevice = _cache.CircuitDevices.Get(key);
        circuitDevice?.InvalidateCache("WireLabelFromPrevious");
        circuitDevice?.InvalidateCache("WireLabelToNext");
    }

    /// <summary>
    /// Clears all three label keys on every circuit and device entry. Each label is then recomputed
    /// on its next request.
    /// </summary>
    public void InvalidateAll()
    {
        foreach (var c in _cache.Circuits.GetAll())
        {
            c.InvalidateCache("WirePathLabel");
        }

        foreach (var cd in _cache.CircuitDevices.GetAll())
        {
            cd.InvalidateCache("WireLabelFromPrevious");
            cd.InvalidateCache("WireLabelToNext");
        }
    }
}
