using System;

namespace jalnenex.workingdb;

/// <summary>
/// Named custom property attached to one device through DeviceId. Name and value are typed nullable
/// here even though their columns are NOT NULL, so a null reaching save is rejected by the
/// database.
/// </summary>
public class CustomPropertiesTable
{
    /// <summary> 
    /// key 
    /// [guid] [uniqueidentifier] NOT NULL 
    /// </summary> 
    public System.Guid CustomPropertyId { get; set; }

    /// <summary> 
    /// [uniqueidentifier] NOT NULL] 
    /// </summary> 
    public System.Guid DeviceId { get; set; }

    /// <summary> 
    /// [nvarchar](255) NOT NULL] 
    /// </summary> 
    public string? CustomPropertyName { get; set; } = default!;

    /// <summary> 
    /// [nvarchar](max) NOT NULL] 
    /// </summary> 
    public string? CustomPropertyValue { get; set; } = default!;

    /// <summary> 
    /// [bit] NOT NULL] 
    /// </summary> 
    public bool IsAttribute { get; set; } = default!;

    /// <summary> 
    /// [int] NULL] 
    /// </summary> 
    public int? LabelOrder { get; set; } = default!;


    /// <summary>
    /// Navigation to the owning device record, matched through DeviceId; virtual so EF Core can
    /// lazy-load it.
    /// </summary>
    public virtual DeviceTable? DeviceTable { get; set; } = default!;
}
