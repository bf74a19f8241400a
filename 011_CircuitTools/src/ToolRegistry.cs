/*
 * Holds the JSON settings and the row shape that ToolRegistry uses for export data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

static partial class ToolRegistry
{
    /// <summary>
    /// Writes compact JSON and leaves out any property whose value is null.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed record ExportRow(Guid Id, string Name, Guid GroupId, string Code, int Count, List<string> Tags, List<string> Notes);
}
