/*
 * Attaches one named string property to a device. Each row carries its own Guid, the owning
 * DeviceId, a name and a value, an IsAttribute flag and an optional LabelOrder, and the Device
 * navigation is required.
 */
namespace jalnenex.serverdb.Models;

public class CustomPropertiesTable
{
    private Guid _deviceId;
    private Guid _customPropertyId;
    private string _customPropertyName;
    private string _customPropertyValue;
    private bool _isAttribute;
    private int? _labelOrder;

    public Guid DeviceId { get => _deviceId; set => _deviceId = value; }
    public Guid CustomPropertyId { get => _customPropertyId; set => _customPropertyId = value; }
    public string CustomPropertyName { get => _customPropertyName; set => _customPropertyName = value; }
    public string CustomPropertyValue { get => _customPropertyValue; set => _customPropertyValue = value; }
    public bool IsAttribute { get => _isAttribute; set => _isAttribute = value; }
    /// <summary>
    /// Nullable, and null means no position was set, which is distinct from 0.
    /// </summary>
    public int? LabelOrder { get => _labelOrder; set => _labelOrder = value; }

    public virtual DeviceTable Device { get; set; } = null!;
}
