/*
 * One named property of a drawing entity, with its value and label order. It is linked to its
 * entity by the same drawing id and entity handle pair that EntitiesTable uses for equality. Flags
 * mark whether it is an attribute or a location, building or floor property.
 */
namespace jalnenex.workingdb;

public class EntityPropertiesTable
{
    public Guid EntityPropertyId { get; set; }

    public string EntityPropertyName { get; set; } = null!;

    public string? EntityPropertyValue { get; set; }

    public bool IsAttribute { get; set; }

    public Guid DrawingId { get; set; }
    public string EntityHandle { get; set; } = null!;

    public int? LabelOrder { get; set; }

    public int EntityPropertyValueTypeSwapi { get; set; }

    public bool? IsLocationProperty { get; set; }

    public bool? IsBuildingProperty { get; set; }

    public bool? IsFloorProperty { get; set; }
    public virtual EntitiesTable? EntitiesTable { get; set; }
}
