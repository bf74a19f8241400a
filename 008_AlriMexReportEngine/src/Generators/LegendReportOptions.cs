using System;
using System.Collections.Generic;
using jalnenex.workingdb;
using AlriMex.ReportEngine.Configuration;
using AlriMex.ReportEngine.Core;

namespace AlriMex.ReportEngine.Generators;

/// <summary>
/// Legend report options
/// </summary>
public class LegendReportOptions
{
    /// <summary>Columns to include in the report</summary>
    public List<ColumnDefinition> Columns { get; set; } = new();

    /// <summary>Include existing parts on the drawing</summary>
    public bool IncludeExistingParts { get; set; } = false;

    /// <summary>Include components of dynamic assemblies</summary>
    public bool IncludeAssemblyComponents { get; set; } = false;

    /// <summary>Place assembly components at the end of the report</summary>
    public bool PlaceAssemblyComponentsLast { get; set; } = false;

    /// <summary>Preview only selected devices (by handles)</summary>
    public List<string>? HandleFilter { get; set; }

    /// <summary>Use a specific drawing (null = current drawing)</summary>
    public Guid? DrawingId { get; set; }
}
