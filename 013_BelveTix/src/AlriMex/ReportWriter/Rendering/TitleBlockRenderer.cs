/*
 * Builds a two-column TITLE BLOCK sheet: a merged title, a blank row, then one section per
 * property category in a fixed order. Each section is a gray merged header, label and value rows,
 * then a blank row. Value cells get a FIELD|name token string rather than the property's value;
 * with AllCaps the labels are uppercased and the token gains an UPPER suffix.
 */
using ClosedXML.Excel;
using BelveTix.Reports.Models.TitleBlock;


namespace AlriMex.ReportWriter.Rendering;

internal sealed class TitleBlockRenderer
{
    public IXLWorksheet Render(IXLWorkbook workbook, TitleBlockRenderPayload payload)
    {
        var ws = workbook.AddWorksheet("TITLE BLOCK");

        int row = 1;
        ws.Column(1).Width = 20;
        ws.Column(2).Width = 40;

        // Header
        ws.Range(row, 1, row, 2).Merge();
        ws.Cell(row, 1).Value = "TITLE BLOCK";
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 14;
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        row++;
        // The second increment leaves row 2 empty, so the first section header lands on row 3.
        row++;

        // Group by category
        var groupedProperties = payload.Properties
            .GroupBy(p => p.Category)
            .OrderBy(g => GetCategoryOrder(g.Key));

        foreach (var group in groupedProperties)
        {
            // Add category header
            var categoryDisplayName = GetCategoryDisplayName(group.Key);
            AddSectionHeader(ws, ref row, categoryDisplayName);

            // Add properties in this category
            foreach (var property in group)
            {
                var displayName = property.DisplayName;
                // For a property named Address this gives FIELD|Address, or FIELD|Address|UPPER
                // when AllCaps is set.
                var valueToken = $"FIELD|{property.PropertyName}";
                
                if (payload.AllCaps)
                {
                    displayName = displayName.ToUpper();
                    valueToken = $"FIELD|{property.PropertyName}|UPPER";
                }

                AddDataRow(ws, ref row, displayName, valueToken);
            }

            row++;
        }

        // Wrap text
        ws.RangeUsed().Style.Alignment.SetWrapText(true);
        ws.RangeUsed().Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        return ws;
    }

    /// <summary>
    /// The five known categories get fixed titles; any other category is shown in uppercase, e.g.
    /// Site becomes SITE.
    /// </summary>
    private static string GetCategoryDisplayName(string category)
    {
        return category switch
        {
            "Project" => "PROJECT INFORMATION",
            "Codes" => "CODES AND STANDARDS",
            "Owner" => "OWNER/OCCUPANT INFORMATION",
            "Contractor" => "CONTRACTOR INFORMATION",
            "Engineer" => "ENGINEER INFORMATION",
            _ => category.ToUpper()
        };
    }

    /// <summary>
    /// Unknown categories rank 99, placing them after the five known ones.
    /// </summary>
    private static int GetCategoryOrder(string category)
    {
        return category switch
        {
            "Project" => 1,
            "Codes" => 2,
            "Owner" => 3,
            "Contractor" => 4,
            "Engineer" => 5,
            _ => 99
        };
    }

    /// <summary>
    /// Merges columns A and B, fills light gray and advances the shared row cursor by one.
    /// </summary>
    private static void AddSectionHeader(IXLWorksheet ws, ref int row, string headerText)
    {
        ws.Range(row, 1, row, 2).Merge();
        ws.Cell(row, 1).Value = headerText;
        ws.Cell(row, 1).Style.Font.Bold = true;
        ws.Cell(row, 1).Style.Font.FontSize = 11;
        ws.Cell(row, 1).Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 211, 211, 211));
        ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        row++;
    }

    /// <summary>
    /// Writes a bold label in column A and the value in column B, then advances the row cursor.
    /// </summary>
    private static void AddDataRow(IXLWorksheet ws, ref int row, string label, string value)
    {
        ws.Cell(row, 1).Value = label;
        ws.Cell(row, 1).Style.Font.Bold = true;
        
        ws.Cell(row, 2).Value = value;
        row++;
    }
}
