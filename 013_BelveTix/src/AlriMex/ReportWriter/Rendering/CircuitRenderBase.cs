/*
 * Shared base for worksheet renderers that turn circuit report data into formatted ClosedXML
 * sheets. It supplies the page setup, fill and font styles for input, output, good, bad and
 * warning cells, a three-tier voltage rating, a circuit-name joiner, a generic table formatting
 * pass and sheet-name sanitizing. UniqueSheetName cleans and shortens a name and then hands it to
 * EnsureUnique, which adds or renumbers a " (n)" suffix until no sheet in the workbook has that
 * name.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using BelveTix.Reports.Models;

namespace AlriMex.ReportWriter.Rendering;

internal abstract class CircuitRenderBase
{
    /// <summary>
    /// Unboxes the numeric types listed below and JSON numbers into a double. Anything else,
    /// including null, strings and other integer widths such as short, gives false with result 0.
    /// </summary>
    protected static bool TryGetNumericValue(object value, out double result)
    {
        switch (value)
        {
            case double d:
                result = d;
                return true;
            case decimal m:
                result = (double)m;
                return true;
            case float f:
                result = f;
                return true;
            case int i:
                result = i;
                return true;
            case long l:
                result = l;
                return true;
            // Only JSON number elements are accepted; the result and return value come straight
            // from TryGetDouble.
            case JsonElement { ValueKind: JsonValueKind.Number } element:
                return element.TryGetDouble(out result);
            default:
                result = 0;
                return false;
        }
    }

    /// <summary>
    /// Each style helper starts from the workbook default style and sets a fixed ARGB fill, font
    /// colour and weight.
    /// </summary>
    protected IXLStyle CreateInputStyle()
    {
        var style = XLWorkbook.DefaultStyle;
        style.Fill.SetBackgroundColor(
            XLColor.FromArgb(255, 255, 204, 153));
        style.Font.SetFontColor(
            XLColor.FromArgb(255, 63, 63, 118));
        style.Font.SetBold(false);
        return style;
    }

    protected IXLStyle CreateOutputStyle()
    {
        var style = XLWorkbook.DefaultStyle;
        style.Fill.SetBackgroundColor(
            XLColor.FromArgb(255, 242, 242, 242));
        style.Font.SetFontColor(
            XLColor.FromArgb(255, 0, 0, 0));
        style.Font.SetBold(true);
        return style;
    }

    protected IXLStyle CreateBadStyle()
    {
        var style = XLWorkbook.DefaultStyle;
        style.Fill.SetBackgroundColor(
            XLColor.FromArgb(255, 255, 199, 206));
        style.Font.SetFontColor(
            XLColor.FromArgb(255, 156, 0, 6));
        style.Font.SetBold(true);
        return style;
    }

    protected IXLStyle CreateWarnStyle()
    {
        var style = XLWorkbook.DefaultStyle;
        style.Fill.SetBackgroundColor(
            XLColor.FromArgb(255, 255, 235, 156));
        style.Font.SetFontColor(
            XLColor.FromArgb(255, 156, 87, 0));
        style.Font.SetBold(true);
        return style;
    }

    /// <summary>
    /// Bad is tested before warning, so a voltage below the minimum is bad whatever the warning
    /// level. With min 108 and warn 112: 105 is bad, 110 is warn and 115 is good. A value equal to
    /// a limit does not fall below it. With no warning level, only bad or good is returned.
    /// </summary>
    protected IXLStyle EndVoltageStyle(
        double endVoltage,
        double minVoltage,
        double? warnVoltage)
    {
        if (endVoltage < minVoltage)
        {
            return CreateBadStyle();
        }

        if (warnVoltage.HasValue
            && endVoltage < warnVoltage.Value)
        {
            return CreateWarnStyle();
        }

        return CreateGoodStyle();
    }

    protected IXLStyle CreateGoodStyle()
    {
        var style = XLWorkbook.DefaultStyle;
        style.Fill.SetBackgroundColor(
            XLColor.FromArgb(255, 198, 239, 206));
        style.Font.SetFontColor(
            XLColor.FromArgb(255, 0, 97, 0));
        style.Font.SetBold(true);
        return style;
    }

    /// <summary>
    /// Skips null or empty parts, so no delimiter is doubled. For example ("P1", "", "C3", "-")
    /// gives "P1-C3", and all-empty parts give "".
    /// </summary>
    protected string BuildCircuitName(
        string panelName,
        string nodeName,
        string circuitName,
        string delimiter)
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(panelName))
        {
            parts.Add(panelName);
        }

        if (!string.IsNullOrEmpty(nodeName))
        {
            parts.Add(nodeName);
        }

        if (!string.IsNullOrEmpty(circuitName))
        {
            parts.Add(circuitName);
        }

        return string.Join(delimiter, parts);
    }

    protected void ConfigurePageSetup(IXLWorksheet worksheet)
    {
        // Fits the print to one page across, in landscape on letter paper, with 0.75 top and
        // bottom margins and 0.25 side margins.
        worksheet.PageSetup.PagesWide = 1;
        worksheet.PageSetup.SetShowGridlines(true);
        worksheet.PageSetup.PageOrientation =
            XLPageOrientation.Landscape;
        worksheet.PageSetup.PaperSize = XLPaperSize.LetterPaper;
        worksheet.PageSetup.Margins.Bottom = 0.75;
        worksheet.PageSetup.Margins.Left = 0.25;
        worksheet.PageSetup.Margins.Top = 0.75;
        worksheet.PageSetup.Margins.Right = 0.25;
    }

    protected virtual void ApplyFormatting(
        IXLWorksheet ws,
        List<ReportColumn> reportColumns,
        bool allCaps)
    {
        ws.Style.Alignment.SetHorizontal(
            XLAlignmentHorizontalValues.Center);
        ws.Style.Alignment.SetVertical(
            XLAlignmentVerticalValues.Center);

        // Widths are set by position, so the first report column sizes sheet column 1 and so on.
        var columnNumber = 1;
        foreach (var reportColumn in reportColumns)
        {
            ws.Column(columnNumber).Width =
                reportColumn.ColumnWidth;
            columnNumber++;
        }

        foreach (var row in ws.RowsUsed())
        {
            row.AdjustToContents();
            row.ClearHeight();
        }

        ws.Columns().Style.Alignment.WrapText = true;

        // Thin borders go on every cell before the medium outline at the end. Reversing the order
        // would let the per-cell thin borders overwrite the outer edge.
        foreach (var cell in ws.RangeUsed().Cells())
        {
            cell.Style.Border.SetOutsideBorder(
                XLBorderStyleValues.Thin);
        }

        // Every non-formula, non-number, non-date cell is upper-cased before the true/false check
        // when allCaps is set. "true"/"false" become "TRUE"/"FALSE", which bool.TryParse still
        // reads case-insensitively as X or blank.
        foreach (var row in ws.RowsUsed())
        {
            foreach (var cell in row.Cells())
            {
                if (cell.HasFormula
                    || cell.DataType == XLDataType.Number
                    || cell.DataType == XLDataType.DateTime)
                {
                    continue;
                }

                if (allCaps)
                {
                    cell.Value = cell.Value.ToString().ToUpper();
                }

                if (bool.TryParse(
                        cell.Value.ToString(),
                        out var boolValue))
                {
                    cell.Value = boolValue ? "X" : "";
                }
            }
        }

        ws.RangeUsed().Style.Border.SetOutsideBorder(
            XLBorderStyleValues.Medium);
    }

    /// <summary>
    /// Replaces \ / ? * : [ ] and comma with "_" and cuts the result to 24 characters. That leaves room
    /// for a " (n)" suffix inside the 31-character sheet-name limit.
    /// </summary>
    protected static string UniqueSheetName(
        IXLWorkbook workbook,
        string desiredName)
    {
        var sanitized = Regex.Replace(
            desiredName,
            "([\\\\/?*:,\\[\\]])",
            "_",
            RegexOptions.IgnoreCase);

        sanitized = sanitized.Length > 24
            ? sanitized.Substring(0, 24)
            : sanitized;

        return EnsureUnique(workbook, sanitized);
    }

    /// <summary>
    /// Keeps trying names until none is taken. The first clash on "Panel A" gives "Panel A (1)". If
    /// that is also taken, the text between the parentheses is replaced, giving "Panel A (2)", and
    /// so on.
    /// </summary>
    protected static string EnsureUnique(
        IXLWorkbook workbook,
        string name,
        int maxLength = 31)
    {
        var iteration = 1;

        while (workbook.Worksheets.TryGetWorksheet(
                   name,
                   out _))
        {
            // The greedy match takes everything between the first "(" and the last ")". So a taken
            // name such as "Feed (Main)" becomes "Feed (1)".
            if (Regex.IsMatch(name, @"(?<=\()(.*)(?=\))"))
            {
                name = Regex.Replace(
                    name,
                    @"(?<=\()(.*)(?=\))",
                    iteration.ToString());
            }
            else
            {
                var suffix =
                    " (" + iteration + ")";

                // The base is cut so that name and suffix fit in maxLength. A 30-character name
                // with " (1)" keeps 27 characters, for 31 in total. Names of 24 characters or
                // fewer from UniqueSheetName are never cut.
                var truncated = name.Length + suffix.Length > maxLength
                    ? name.Substring(
                        0,
                        Math.Max(
                            0,
                            maxLength - suffix.Length))
                    : name;

                name = truncated + suffix;
            }

            iteration++;
        }

        return name;
    }
}
