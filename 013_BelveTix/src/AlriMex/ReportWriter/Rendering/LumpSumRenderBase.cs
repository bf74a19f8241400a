/*
 * Adds a three-row "Calculation Methods" footer to a lump-sum worksheet, covering a header plus
 * the resistance and voltage-drop formulas. Each row is merged across columns 1 to endColumn.
 */
using ClosedXML.Excel;

namespace AlriMex.ReportWriter.Rendering;

internal abstract class LumpSumRenderBase : CircuitRenderBase
{
    /// <summary>
    /// Returns the row after the footer. Starting at currentRow 10, rows 10–12 are written and 13
    /// is returned, so callers can keep writing below it.
    /// </summary>
    protected int AddCalculationMethodsFooter(IXLWorksheet worksheet, int currentRow, int endColumn, int units, bool allCaps)
    {
        var header = allCaps ? "Calculation Methods:".ToUpper() : "Calculation Methods:";
        worksheet.Cell(currentRow, 1).SetValue(header);
        worksheet.Range(currentRow, 1, currentRow, endColumn).Merge();
        worksheet.Cell(currentRow, 1).Style.Font.Bold = true;
        worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        currentRow++;

        // A units value of 0 selects feet, and any other value selects metres.
        var lengthUnit = units == 0 ? "Ft" : "M";
        // With allCaps the whole line is upper-cased, including the unit prefix, so "kFt" becomes
        // "KFT".
        var resistanceFormula = $"Total Resistance (Ω) = Wire Resistance (Ω/k{lengthUnit}) x 2 x Total Circuit Length ({lengthUnit}) / 1000";
        worksheet.Cell(currentRow, 1).SetValue(allCaps ? resistanceFormula.ToUpper() : resistanceFormula);
        worksheet.Range(currentRow, 1, currentRow, endColumn).Merge();
        worksheet.Cell(currentRow, 1).Style.Font.FontColor = XLColor.BrickRed;
        worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        currentRow++;

        var voltageDropFormula = "Total Voltage Drop = Total Resistance (Ω) x Total Circuit Current (A)";
        worksheet.Cell(currentRow, 1).SetValue(allCaps ? voltageDropFormula.ToUpper() : voltageDropFormula);
        worksheet.Range(currentRow, 1, currentRow, endColumn).Merge();
        worksheet.Cell(currentRow, 1).Style.Font.FontColor = XLColor.BrickRed;
        worksheet.Cell(currentRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        currentRow++;

        return currentRow;
    }
}
