/*
 * Wraps the free-form sheets handed to rendering as one batch.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.GenericSheet;

public sealed class GenericSheetRenderPayload
{
    public List<GenericSheetItem> Items { get; set; } = new();
}
