/*
 * Resolves two display strings for a circuit from the shared ProjectCache: a panel ID and a node
 * name. GetPanel first uses the EntityProperties value that matches the circuit's drawing ID and
 * entity handle. Failing that, it uses the core address label of one CircuitDevice on the same
 * drawing and handle, and otherwise returns empty. GetNode reads NodeName from the circuit's
 * AssemblyConfiguration. Both catch and log every exception, so callers always receive a string
 * and never a throw.
 */
using jalnenex.workingdb;
using AlriMex.EntityCache.Core;
using Microsoft.Extensions.Logging;

namespace AlriMex.EntityCache.LabelGenerators;

/// <summary>
/// Generates panel ID and node name strings from cached Circuit, EntityProperties,
/// CircuitDevice and AssemblyConfiguration entities.
///
/// When no entity property value is present, the panel ID falls back to the core device
/// address produced by the address label generator.
/// Circular-reference protection uses a [ThreadStatic] HashSet.
/// </summary>
public class PanelNodeGenerator
{
    private readonly ProjectCache _cache;
    private readonly ILogger<PanelNodeGenerator>? _logger;
    private readonly IDeviceAddressLabelGenerator _addressGenerator;
    /// <summary>
    /// Per-thread set of circuit IDs whose GetPanel call is still running on this thread. An ID
    /// already present can only come from a re-entrant call on the same thread, such as one through
    /// the address generator, and that inner call returns empty instead of recursing.
    /// </summary>
    [ThreadStatic] private static HashSet<Guid>? _visited;

    public PanelNodeGenerator(ProjectCache cache, IDeviceAddressLabelGenerator addressGenerator,
        ILogger<PanelNodeGenerator>? logger = null)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _addressGenerator = addressGenerator ?? throw new ArgumentNullException(nameof(addressGenerator));
        _logger = logger;
    }

    /// <summary>
    /// Returns the panel ID string for a circuit.
    /// Priority: EntityProperties value → CircuitDevice core address → empty string.
    /// </summary>
    public string GetPanel(Guid circuitId)
    {
        // A [ThreadStatic] field starts null on every thread, so each thread creates its own set
        // on first use.
        var visited = _visited ??= new HashSet<Guid>();
        if (!visited.Add(circuitId))
        {
            _logger?.LogWarning("PanelNodeGenerator: circular reference detected for circuit {CircuitId}; returning empty. Chain: {Chain}",
                circuitId, string.Join(" -> ", visited));
            return string.Empty;
        }
        try
        {
            var circuit = _cache.Circuits.Get(circuitId)?.Entity;
            if (circuit == null)
            {
                _logger?.LogWarning("PanelNodeGenerator: circuit {CircuitId} not found in cache; returning empty", circuitId);
                return string.Empty;
            }
            // Without both a drawing ID and an entity handle there is no key to match properties
            // or devices on, so the panel is empty.
            if (!circuit.DrawingId.HasValue || string.IsNullOrEmpty(circuit.EntityHandle))
            {
                return string.Empty;
            }
            var drawingId = circuit.DrawingId.Value;
            var entityHandle = circuit.EntityHandle;
            // Scans the cached entries until the first match, so if several rows share this
            // drawing and handle, whichever GetAll yields first decides the panel.
            var propEntry = _cache.EntityProperties.GetAll()
                .Where(e => e.Entity.DrawingId == drawingId && e.Entity.EntityHandle == entityHandle)
                .FirstOrDefault();
            var entityProps = propEntry?.Entity;
            // An empty property value counts as absent and falls through to the device address.
            if (entityProps != null && !string.IsNullOrEmpty(entityProps.EntityPropertyValue))
            {
                return entityProps.EntityPropertyValue;
            }
            var deviceEntries = _cache.CircuitDevices.GetAll()
                .Where(d => d.Entity.DrawingId == drawingId && d.Entity.EntityHandle == entityHandle)
                .ToList();
            var targetDevice = SelectDevice(circuit, deviceEntries.Select(d => d.Entity).ToList());
            if (targetDevice != null)
            {
                // The address generator may itself return empty, in which case the method falls
                // through to the final empty result.
                var coreAddress = _addressGenerator.GenerateCoreAddressLabel(targetDevice.CircuitDeviceId);
                if (!string.IsNullOrEmpty(coreAddress))
                {
                    return coreAddress;
                }
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PanelNodeGenerator: unexpected error for circuit {CircuitId}; returning empty", circuitId);
            return string.Empty;
        }
        finally
        {
            // Removing in finally keeps the set balanced on every return path and on exceptions.
            // Without it, a later call on this thread for the same circuit would be taken for a
            // cycle.
            visited.Remove(circuitId);
        }
    }

    /// <summary>
    /// Returns null for no devices and the only device for one. Otherwise it ranks devices that
    /// appear as DeviceId in one of this circuit's CircuitLimits first (true sorts before false
    /// under descending order). Ties are broken by lowest MasterSequence, then CircuitId, then
    /// CircuitDeviceId, so the choice is repeatable. Example: A without a limit at sequence 1 and B
    /// with a limit at sequence 5 gives B.
    /// </summary>
    private CircuitDevice? SelectDevice(Circuit circuit, IReadOnlyList<CircuitDevice> devices)
    {
        if (devices.Count <= 1)
        {
            return devices.FirstOrDefault();
        }
        var circuitLimitDeviceIds = _cache.CircuitLimits.GetAll()
            .Where(l => l.Entity.CircuitId == circuit.CircuitId)
            .Select(l => l.Entity.DeviceId)
            .ToHashSet();
        var ranked = devices
            .OrderByDescending(d => circuitLimitDeviceIds.Contains(d.CircuitDeviceId))
            .ThenBy(d => d.MasterSequence)
            .ThenBy(d => d.CircuitId)
            .ThenBy(d => d.CircuitDeviceId);
        return ranked.First();
    }

    /// <summary>
    /// Returns the node name string for a circuit.
    /// Priority: AssemblyConfiguration.NodeName → empty string.
    /// </summary>
    public string GetNode(Guid circuitId)
    {
        try
        {
            var circuit = _cache.Circuits.Get(circuitId)?.Entity;
            if (circuit == null)
            {
                _logger?.LogWarning("PanelNodeGenerator: circuit {CircuitId} not found in cache; returning empty", circuitId);
                return string.Empty;
            }
            // A missing configuration ID, a configuration absent from the cache, or an empty
            // NodeName all give an empty node.
            if (circuit.AssemblyConfigurationId.HasValue)
            {
                var assemblyConfig = _cache.AssemblyConfigurations.Get(circuit.AssemblyConfigurationId.Value)?.Entity;
                if (assemblyConfig != null && !string.IsNullOrEmpty(assemblyConfig.NodeName))
                {
                    return assemblyConfig.NodeName;
                }
            }
            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "PanelNodeGenerator: unexpected error for circuit {CircuitId}; returning empty", circuitId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns a tuple of (panel, node).
    /// </summary>
    public (string panel, string node) GetPanelAndNode(Guid circuitId)
    {
        // Panel is evaluated before node, and each call looks the circuit up in the cache
        // separately.
        return (GetPanel(circuitId), GetNode(circuitId));
    }
}
