/*
 * Holds static state shared across the sheet tool catalog: a queue of request times guarded by its
 * own lock object, and JSON options that write compact output and skip null properties.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Shared state for the sheet tool catalog.
/// </summary>
internal static partial class SheetToolCatalog
{
    private static readonly Queue<DateTime> _requestTimes = new Queue<DateTime>();
    private static readonly object _requestTimesLock = new object();
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
