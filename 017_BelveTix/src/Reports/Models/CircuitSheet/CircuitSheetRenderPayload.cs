/*
 * Wraps the list of circuit sheets handed to rendering as one batch.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.CircuitSheet;

public sealed class CircuitSheetRenderPayload
{
    public List<CircuitSheetItem> Items { get; set; } = new();
}
