/*
 * Lists the title-block properties to show, with all caps off by default.
 */
using System.Collections.Generic;

namespace BelveTix.Reports.Models.TitleBlock;

public sealed class TitleBlockRenderPayload
{
    public List<TitleBlockFieldRow> Properties { get; set; } = new();
    public bool AllCaps { get; set; } = false;
}
