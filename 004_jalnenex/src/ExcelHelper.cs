/*
 * Moves device and table data between a SQL Server database and ClosedXML workbooks, and rewrites
 * document XML markup with regular expressions. The export methods run a query, load the result
 * into a DataTable and add it to a worksheet as a named Excel table. They then set a date or
 * number format on each column according to its .NET type. ImportProjectDevices reads the first
 * table on a sheet named device as text and merges each row into the devices tracked by an Entity
 * Framework context; it never saves them. ImportExcelToDatabase writes straight to the database
 * instead: it finds each table's primary key through ExecuteScalar, then updates or inserts one
 * row at a time. The methods keep no fields between calls.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using jalnenex.master.Classes;
using jalnenex.master.Extensions;
using jalnenex.serverdb.Data;
using jalnenex.serverdb.Models;
using jalnenex.master.Controls;
using jalnenex.Dialogs;
using jalnenex.master.Enums;
using System.Data;

namespace jalnenex
{
    public partial class ExcelHelper
    {
        public ExcelHelper()
        {

        }
        /// <summary>
        /// Turns paragraph, span and frame tags into w:p and w:r tags through a fixed chain of
        /// case-insensitive regex replacements, and returns a null input unchanged. The order
        /// matters. Body paragraphs are deleted with their content before the generic text:p rule
        /// runs, so only non-Body paragraphs are left to be renamed.
        /// </summary>
        public static string XmlToString(string xml)
        {


            if (xml != null)
            {
                // Example: <text:p text:style-name="Body">Hi</text:p> disappears entirely, while
                // <text:p text:style-name="Title">Hi</text:p> later becomes <w:p>Hi</w:p>. Without
                // RegexOptions.Singleline the dot stops at a line break, so a Body paragraph
                // spread over several lines is not removed here. It is renamed like any other
                // paragraph instead.
                xml = Regex.Replace(xml, "<text:p text:style-name=\"Body\">(.*?)</text:p>", string.Empty, RegexOptions.IgnoreCase);
                // Opening w:p tags whose rsidR value is quoted are deleted here, not rewritten to
                // <w:p>.
                xml = Regex.Replace(xml, "<w:p wsp:rsidR=\"(.*?)\">", string.Empty, RegexOptions.IgnoreCase);

                // Removes the rsidRPr attribute from run tags; the lazy match ends at the first
                // closing angle bracket after it.
                xml = Regex.Replace(xml, "<w:r wsp:rsidRPr=(.*?)>", "<w:r>", RegexOptions.IgnoreCase);
                // Any tag that begins with text:p becomes a plain opening w:p, with or without
                // attributes.
                xml = Regex.Replace(xml, "<text:p(.*?)>", "<w:p>", RegexOptions.IgnoreCase);
                // Drawing frames become paragraphs; their closing tags are rewritten two steps
                // later to match.
                xml = Regex.Replace(xml, "<draw:frame(.*?)>", "<w:p>", RegexOptions.IgnoreCase);

                xml = Regex.Replace(xml, "</draw:frame>", "</w:p>", RegexOptions.IgnoreCase);
                // Spans become runs, and together with the closing-tag rule below, each text:span
                // pair maps to a w:r pair.
                xml = Regex.Replace(xml, "<text:span(.*?)>", "<w:r>", RegexOptions.IgnoreCase);
                xml = Regex.Replace(xml, "</text:p>", "</w:p>", RegexOptions.IgnoreCase);
                xml = Regex.Replace(xml, "</text:span>", "</w:r>", RegexOptions.IgnoreCase);
                // These last two replacements run again after all the renaming above.
                xml = Regex.Replace(xml, "<w:p wsp:rsidR=(.*?)>", "<w:p>", RegexOptions.IgnoreCase);
                xml = Regex.Replace(xml, "<w:r wsp:rsidRPr=(.*?)>", "<w:r>", RegexOptions.IgnoreCase);
            }

            // Returns the rewritten markup, or null when the input was null.
            return xml;

        }

        /// <summary>
        /// Writes the device table to one sheet and one Excel table, both named device. It then
        /// sizes every column and row to its contents and saves the workbook to filePath.
        /// </summary>
        public static void ExportProjectDevices(string connectionString, string filePath)
        {
            // The column list is fixed, and BlockOrientation is selected as the constant 0 instead
            // of being read from the table, so every exported row shows 0 in that column.
            var sql = @"SELECT  PartNo, Model, Description, DefaultLayer, Approvals, Chicago, Csfm, Fm, Ul, Ulc, Nycbsa, Nycmea, Mounting, Box, Size, Trim, IsCeilingMount, partTypeId, 0 as BlockOrientation, 
                       DefaultScale, AssemblyBatteryBoxCapacity, AssemblyBatterySizeList, AssemblyBatteryQuantity, AddressQuantity, AssemblyTotalAvailableCurrent, AssemblyTotalAvailableWatts, 
                         GenerateBatteryCalculation, BatteryCalcCurrentAlarm, BatteryCalcCurrentStdby, AdditionalCurrentAlarm, RequiredVoltage, MinimumVoltage, AdditionalWatts, ListPrice, HoleQty, 
                         IncludeInBatteryCalc, blockId, riserBlockId, ptpBlockId, LayerState, PdfFilePath, DetailDwgFilePath, Notes, ExcludeFromReport, ExcludeFromRiser, ExcludeFromLegend, 
                         IsPassThrough, ReportSequence, manufacturerGuid, productLineGuid, categoryGuid, defaultColor, deviceId
FROM           device";

            // The workbook outlives the connection: it is filled inside the using block below,
            // then sized and saved after the connection has closed.
            using var dc = new XLWorkbook();

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                DataTable dataTable = new DataTable("device");

                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        // Load takes each column's type from the reader, and those types decide
                        // the formats chosen in the loop below.
                        dataTable.Load(reader);
                    }
                }

                // AddWorksheet places the data as an Excel table starting at column A with headers
                // in row 1, so DataTable column i lines up with Excel column i + 1.
                IXLWorksheet worksheet1 = dc.AddWorksheet(dataTable, "device", "device");

                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    DataColumn column = dataTable.Columns[i];
                    IXLColumn excelColumn = worksheet1.Column(i + 1);

                    if (column.DataType == typeof(DateTime))
                    {
                        // In an Excel format code, mm placed right after hh means minutes, so this
                        // shows the full timestamp.
                        excelColumn.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                    }
                    else if (column.DataType == typeof(decimal) || column.DataType == typeof(double) || column.DataType == typeof(float))
                    {
                        // The format #.0000 shows four decimals with no forced leading zero: 12
                        // shows as 12.0000 and 0.5 as .5000.
                        excelColumn.Style.NumberFormat.Format = "#.0000";
                    }
                    else if (column.DataType == typeof(int) || column.DataType == typeof(long))
                    {
                        // Integer columns use format 0, so no decimals or thousands separators are
                        // added.
                        excelColumn.Style.NumberFormat.Format = "0";
                    }
                }


            }

            foreach (var worksheet in dc.Worksheets)
            {
                // Auto-adjust column widths to fit contents
                worksheet.Columns().AdjustToContents();

                // Autofit the row heights if necessary
                worksheet.Rows().AdjustToContents();
            }

            // Save the Excel file
            dc.SaveAs(filePath);

        }


        /// <summary>
        /// Merges the rows of the first Excel table on the sheet named device into the devices
        /// tracked by dc, and returns how many rows had a part number. Every lookup runs against a
        /// DbSet's Local view, which holds only entities the context already tracks, so database
        /// rows that were never loaded are not matched. The results stay as tracked changes in dc;
        /// this method calls no SaveChanges.
        /// </summary>
        public static int ImportProjectDevices(string fileName, ref ServerDataMdfContext dc)
        {
            int importedRows = 0;

            // The progress dialog is disposed at the end of this using block, after every row has
            // been processed.
            using (JalnenexProgressDialog progDlg = new JalnenexProgressDialog())

            {
                progDlg.AutoClose = false;
                progDlg.CancelButton = false;
                progDlg.Marquee = false;
                progDlg.Show();
                progDlg.Line1 = "Processing File ....";
                progDlg.Title = "Import Excel Spec";
                progDlg.ShowTimeRemaining = false;

                // Local is EF Core's in-memory view of tracked entities and sends no query.
                // Entities added to the context appear in it at once, which the duplicate handling
                // below relies on.
                var deviceTable = dc.DeviceTables.Local;
                var manufacturerTable = dc.Manufacturers.Local;
                var categoryTable = dc.Categories.Local;
                var productLineTable = dc.ProductLines.Local;
                var BlockTable = dc.DefaultBlockDefinitions.Local;
                var LimitType = dc.LimitTypes.Local;
                var CustomPropTable = dc.CustomPropertiesTables.Local;
                var VoltageTable = dc.VoltageTypes.Local;

                XLWorkbook wb;
                // The workbook is read while the stream is open; FileShare.Read still lets other
                // readers open the same file in the meantime.
                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    wb = new XLWorkbook(stream);
                }

                // The sheet name is compared in lower case, so Device and DEVICE also match. With
                // no such sheet the method returns 0 and changes nothing.
                var workSheet = wb.Worksheets.FirstOrDefault(w => w.Name.ToLower() == "device");

                if (workSheet is not null)
                {
                    System.Data.DataTable dataTable = new System.Data.DataTable();

                    // Only the first Excel table on the sheet is read, and First throws when the
                    // sheet has none. Header texts become the DataTable column names. DataRow
                    // lookups by name ignore case, so a header PartNo serves row["partNo"]. If the
                    // sheet lacks a header that the code asks for, that lookup throws.
                    foreach (var cell in workSheet.Tables.First().HeadersRow().Cells())
                    {
                        dataTable.Columns.Add(cell.Value.ToString());
                    }

                    // Rows() on a table range includes its header row, so Skip(1) leaves only the
                    // data rows.
                    foreach (var row in workSheet.Tables.First().Rows().Skip(1))
                    {
                        var dataRow = dataTable.NewRow();
                        for (int i = 1; i <= dataTable.Columns.Count; i++)
                        {
                            // Cell(i) is 1-based and relative to the table row, while the DataRow
                            // index is 0-based. Every value is stored as text, so all the parsing
                            // below works on the cell's string form.
                            dataRow[i - 1] = row.Cell(i).Value.ToString();
                        }
                        dataTable.Rows.Add(dataRow);
                    }


                    progDlg.Maximum = dataTable.Rows.Count;

                    foreach (DataRow row in dataTable.Rows)
                    {
                        //--deviceTable device find by DeviceGuid,PartNo
                        var Id = row["partNo"].ToString().Trim().ToLower();
                        DeviceTable device = null;
                        // Rows with a blank part number are skipped entirely: nothing is created
                        // or changed and importedRows is not incremented. The progress bar still
                        // advances for them on line 594.
                        if (Id != null && !string.IsNullOrEmpty(Id))
                        {
                            Guid outguid;
                            // A valid deviceId takes precedence over the part number. An
                            // unparseable id, or Guid.Empty, falls through to matching by part
                            // number.
                            if (Guid.TryParse(row["deviceId"].ToString(), out outguid) && outguid != Guid.Empty)
                            {
                                if (deviceTable.Any(z => z.DeviceId == outguid))
                                {
                                    device = deviceTable.First(z => z.DeviceId == outguid);
                                }
                            }

                            if (device == null)
                            {
                                // The stored PartNo is trimmed and lowercased like the cell text,
                                // so a stored "ABC-1" is matched by "ABC-1" and "abc-1" alike.
                                if (deviceTable.Any(z => z.PartNo?.Trim().ToLower() == Id))
                                {
                                    device = deviceTable.First(z => z.PartNo?.Trim().ToLower() == Id);
                                }
                            }

                            // A new device gets a fresh Guid, not the deviceId from the sheet,
                            // even when that id parsed. Once added it is in Local, so a later row
                            // with the same part number finds it and overwrites it instead of
                            // creating a second device.
                            if (device == null)
                            {
                                device = new DeviceTable();
                                device.DeviceId = Guid.NewGuid();
                                dc.DeviceTables.Add(device);
                            }

                            // Strings are stored trimmed, and an empty cell stores an empty
                            // string, not null. When the device was found by deviceId, this line
                            // can also change its part number.
                            device.PartNo = row["partNo"].ToString().Trim();
                            device.Model = row["model"].ToString().Trim();
                            device.Description = row["description"].ToString().Trim();
                            device.DefaultLayer = row["defaultLayer"].ToString().Trim();
                            device.Approvals = row["approvals"].ToString().Trim();
                            device.Chicago = row["chicago"].ToString().Trim();
                            device.Csfm = row["csfm"].ToString().Trim();
                            device.Fm = row["fm"].ToString().Trim();
                            device.Ul = row["ul"].ToString().Trim();
                            device.Ulc = row["ulc"].ToString().Trim();
                            device.Nycbsa = row["nycbsa"].ToString().Trim();
                            device.Nycmea = row["nycmea"].ToString().Trim();
                            device.Mounting = row["mounting"].ToString().Trim();
                            device.Box = row["box"].ToString().Trim();
                            device.Size = row["size"].ToString().Trim();
                            device.Trim = row["trim"].ToString().Trim();

                            bool @isCeilingMount;
                            // bool.TryParse accepts True or False in any case, with surrounding
                            // spaces. Anything else, including an empty cell or 1 and 0, stores
                            // null.
                            if (bool.TryParse(row["isCeilingMounted"].ToString(), out @isCeilingMount))
                            {
                                device.IsCeilingMount = @isCeilingMount;
                            }
                            else
                            {
                                device.IsCeilingMount = null;
                            }

                            BlockOrientationTypeEnum boet;
                            // The name match ignores case, and a numeric string is also accepted
                            // by Enum.TryParse. Anything else falls back to North, never to
                            // null.
                            if (Enum.TryParse(row["blockOrientation"].ToString(), true, out boet))
                            {
                                device.BlockOrientation = (int)boet;
                            }
                            else
                            {
                                device.BlockOrientation = (int)BlockOrientationTypeEnum.North;
                            }

                            // Matching is done on the text form of PartTypeId, so the cell must
                            // hold the numeric id, not a name. An unknown id becomes
                            // PartTypeEnum.Module.
                            PartType pt = PartType.PartTypes.FirstOrDefault(rd => rd.PartTypeId.ToString().Trim().ToLower() == row["partTypeId"].ToString().ToLower());
                            // The cell text is lowercased but not trimmed, so a value of 3
                            // followed by a space finds no part type and falls back to Module.
                            if (pt != null)
                            {
                                device.PartTypeId = pt.PartTypeId;
                            }
                            else
                            {
                                device.PartTypeId = (int)PartTypeEnum.Module;
                            }

                            decimal @defaultScale;
                            // NumberStyles.Float with the invariant culture accepts a sign, a
                            // decimal point and an exponent, but no thousands separator. So 1.5E2
                            // gives 150, while 1,234.5 fails and stores null. Every decimal field
                            // below follows the same rule.
                            if (decimal.TryParse(row["defaultScale"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @defaultScale))
                            {
                                device.DefaultScale = @defaultScale;
                            }
                            else
                            {
                                device.DefaultScale = null;
                            }
                            device.AssemblyBatteryBoxCapacity = row["assemblyBatteryBoxCapacity"].ToString().Trim();
                            device.AssemblyBatterySizeList = row["assemblyBatterySizeList"].ToString().Trim();
                            int @assemblyBatteryQuantity;
                            // int.TryParse uses the current culture and accepts whole numbers
                            // only, so 2.5 or an empty cell stores null.
                            if (int.TryParse(row["assemblyBatteryQuantity"].ToString(), out @assemblyBatteryQuantity))
                            {
                                device.AssemblyBatteryQuantity = @assemblyBatteryQuantity;
                            }
                            else
                            {
                                device.AssemblyBatteryQuantity = null;
                            }
                            int @addressQuantity;
                            // Unlike the other integer fields, a missing or invalid address
                            // quantity defaults to 1 instead of null; for example, 2.5 gives 1.
                            if (int.TryParse(row["addressQuantity"].ToString(), out @addressQuantity))
                            {
                                device.AddressQuantity = @addressQuantity;
                            }
                            else
                            {
                                device.AddressQuantity = 1;
                            }

                            decimal @assemblyTotalAvailableCurrent;
                            if (decimal.TryParse(row["assemblyTotalAvailableCurrent"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @assemblyTotalAvailableCurrent))
                            {
                                device.AssemblyTotalAvailableCurrent = @assemblyTotalAvailableCurrent;
                            }
                            else
                            {
                                device.AssemblyTotalAvailableCurrent = null;
                            }
                            decimal @assemblyTotalAvailableWatts;
                            if (decimal.TryParse(row["assemblyTotalAvailableWatts"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @assemblyTotalAvailableWatts))
                            {
                                device.AssemblyTotalAvailableWatts = @assemblyTotalAvailableWatts;
                            }
                            else
                            {
                                device.AssemblyTotalAvailableWatts = null;
                            }

                            bool @generateBatteryCalculation;
                            if (bool.TryParse(row["generateBatteryCalculation"].ToString(), out @generateBatteryCalculation))
                            {
                                device.GenerateBatteryCalculation = @generateBatteryCalculation;
                            }
                            else
                            {
                                device.GenerateBatteryCalculation = null;
                            }
                            decimal @batteryCalcCurrentAlarm;
                            if (decimal.TryParse(row["batteryCalcCurrentAlarm"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @batteryCalcCurrentAlarm))
                            {
                                device.BatteryCalcCurrentAlarm = @batteryCalcCurrentAlarm;
                            }
                            else
                            {
                                device.BatteryCalcCurrentAlarm = null;
                            }
                            decimal @batteryCalcCurrentStdby;
                            if (decimal.TryParse(row["batteryCalcCurrentStdby"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @batteryCalcCurrentStdby))
                            {
                                device.BatteryCalcCurrentStdby = @batteryCalcCurrentStdby;
                            }
                            else
                            {
                                device.BatteryCalcCurrentStdby = null;
                            }
                            decimal @additionalCurrentAlarm;
                            if (decimal.TryParse(row["additionalCurrentAlarm"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @additionalCurrentAlarm))
                            {
                                device.AdditionalCurrentAlarm = @additionalCurrentAlarm;
                            }
                            else
                            {
                                device.AdditionalCurrentAlarm = null;
                            }
                            decimal @requiredVoltage;
                            if (decimal.TryParse(row["requiredVoltage"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @requiredVoltage))
                            {
                                device.RequiredVoltage = @requiredVoltage;
                            }
                            else
                            {
                                device.RequiredVoltage = null;
                            }
                            decimal @minimumVoltage;
                            if (decimal.TryParse(row["minimumVoltage"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @minimumVoltage))
                            {
                                device.MinimumVoltage = @minimumVoltage;
                            }
                            else
                            {
                                device.MinimumVoltage = null;
                            }
                            decimal @additionalWatts;
                            if (decimal.TryParse(row["additionalWatts"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @additionalWatts))
                            {
                                device.AdditionalWatts = @additionalWatts;
                            }
                            else
                            {
                                device.AdditionalWatts = null;
                            }
                            decimal @listPrice;
                            if (decimal.TryParse(row["listPrice"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @listPrice))
                            {
                                device.ListPrice = @listPrice;
                            }
                            else
                            {
                                device.ListPrice = null;
                            }
                            decimal @holeQty;
                            if (decimal.TryParse(row["holeQty"].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out @holeQty))
                            {
                                device.HoleQty = @holeQty;
                            }
                            else
                            {
                                device.HoleQty = null;
                            }


                            bool @includeInBatteryCalc;
                            if (bool.TryParse(row["includeInBatteryCalc"].ToString(), out @includeInBatteryCalc))
                            {
                                device.IncludeInBatteryCalc = @includeInBatteryCalc;
                            }
                            else
                            {
                                device.IncludeInBatteryCalc = null;
                            }
                            device.PdffilePath = row["pdffilePath"].ToString().Trim();
                            device.DetailDwgfilePath = row["detailDwgfilePath"].ToString().Trim();
                            device.Notes = row["notes"].ToString().Trim();
                            bool @excludeFromReport;
                            // The three exclude flags fall back to false when the cell is not a
                            // boolean, so a blank cell clears them.
                            if (bool.TryParse(row["excludeFromReport"].ToString(), out @excludeFromReport))
                            {
                                device.ExcludeFromReport = @excludeFromReport;
                            }
                            else
                            {
                                device.ExcludeFromReport = false;
                            }
                            bool @excludeFromRiser;
                            if (bool.TryParse(row["excludeFromRiser"].ToString(), out @excludeFromRiser))
                            {
                                device.ExcludeFromRiser = @excludeFromRiser;
                            }
                            else
                            {
                                device.ExcludeFromRiser = false;
                            }
                            bool @excludeFromLegend;
                            if (bool.TryParse(row["excludeFromLegend"].ToString(), out @excludeFromLegend))
                            {
                                device.ExcludeFromLegend = @excludeFromLegend;
                            }
                            else
                            {
                                device.ExcludeFromLegend = false;
                            }
                            bool @isPassThrough;
                            // IsPassThrough is the one flag that defaults to true when the cell
                            // does not parse.
                            if (bool.TryParse(row["isPassThrough"].ToString(), out @isPassThrough))
                            {
                                device.IsPassThrough = @isPassThrough;
                            }
                            else
                            {
                                device.IsPassThrough = true;
                            }
                            int @reportSequence;
                            if (int.TryParse(row["reportSequence"].ToString(), out @reportSequence))
                            {
                                device.ReportSequence = @reportSequence;
                            }
                            else
                            {
                                device.ReportSequence = null;
                            }

                            //-DefaultBlock
                            if (string.IsNullOrEmpty(row["defaultBlock"].ToString().Trim().ToLower()))
                            {
                                device.BlockId = null;
                                device.Block = null;
                            }
                            else
                            {
                                // Both the id and the navigation are set, so the foreign key and
                                // the reference agree.
                                if (BlockTable.Any(rD => rD.BlockName.Trim().ToLower() == row["defaultBlock"].ToString().Trim().ToLower()))
                                {
                                    var DefaultBlock = BlockTable.First(rD => rD.BlockName.Trim().ToLower() == row["defaultBlock"].ToString().Trim().ToLower());
                                    device.BlockId = DefaultBlock.BlockId;
                                    device.Block = DefaultBlock;
                                }
                            }
                            //-DefaultRiserBlock
                            if (string.IsNullOrEmpty(row["defaultRiserBlock"].ToString().Trim().ToLower()))
                            {
                                device.RiserBlockId = null;
                                device.RiserBlock = null;
                            }
                            else
                            {
                                if (BlockTable.Any(rD => rD.BlockName.Trim().ToLower() == row["defaultRiserBlock"].ToString().Trim().ToLower()))
                                {
                                    var DefaultRiserBlock = BlockTable.First(rD => rD.BlockName.Trim().ToLower() == row["defaultRiserBlock"].ToString().Trim().ToLower());
                                    device.RiserBlockId = DefaultRiserBlock.BlockId;
                                    device.RiserBlock = DefaultRiserBlock;
                                }
                            }
                            //-DefaultPtpBlock
                            if (string.IsNullOrEmpty(row["defaultPtpBlock"].ToString().Trim().ToLower()))
                            {
                                device.PtpBlockId = null;
                                device.PtpBlock = null;
                            }
                            else
                            {
                                if (BlockTable.Any(rD => rD.BlockName.Trim().ToLower() == row["defaultPtpBlock"].ToString().Trim().ToLower()))
                                {
                                    var DefaultPtpBlock = BlockTable.First(rD => rD.BlockName.Trim().ToLower() == row["defaultPtpBlock"].ToString().Trim().ToLower());
                                    device.PtpBlockId = DefaultPtpBlock.BlockId;
                                    device.PtpBlock = DefaultPtpBlock;
                                }
                            }

                            //-DefaultColor: convert HEX to INT

                            var DefaultColorString = row["defaultColor"].ToString().Trim();
                            // TrimStart removes leading # marks and the rest is read as hex, so
                            // #FF0000 and FF0000 both give 16711680. Non-hex text stores -1, the
                            // same value an empty cell gets. FFFFFFFF also yields -1, because
                            // eight hex digits fill the int's sign bit.
                            if (!string.IsNullOrEmpty(DefaultColorString))
                            {
                                int i;

                                if (int.TryParse(DefaultColorString.TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out i))
                                    device.DefaultColor = i;
                                else
                                    device.DefaultColor = -1;

                            }
                            else
                            {
                                device.DefaultColor = -1;
                            }

                            //- Manufacturer
                            Manufacturer manufacturer = null;
                            // An empty name leaves manufacturer null, which clears the device's
                            // manufacturer below. A name with no match creates a manufacturer with
                            // a new Guid. Adding it to the Local view makes the context track it
                            // as added, and later rows see it in their lookups.
                            var manuGuidName = row["manufacturer"].ToString().Trim();
                            if (manufacturerTable.Any(d => d.ManufacturerName.Trim().ToLower() == manuGuidName))
                            {
                                manufacturer = manufacturerTable.First(d => d.ManufacturerName.Trim().ToLower() == manuGuidName);
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(manuGuidName))
                                {
                                    manufacturer = new Manufacturer();
                                    manufacturer.ManufacturerGuid = Guid.NewGuid();
                                    manufacturer.ManufacturerName = manuGuidName;
                                    manufacturerTable.Add(manufacturer);
                                    device.Manufacturer = manufacturer;
                                    device.ManufacturerGuid = manufacturer.ManufacturerGuid;
                                }
                            }
                            // The Guid and the navigation are both taken from whichever
                            // manufacturer was found or created.
                            if (manufacturer != null)
                            {
                                device.ManufacturerGuid = manufacturer.ManufacturerGuid;
                                device.Manufacturer = manufacturer;
                            }
                            else
                            {
                                device.ManufacturerGuid = null;
                                device.Manufacturer = null;
                            }
                            //- product line
                            ProductLine prl = null;
                            var prlGuidName = row["productLine"].ToString().Trim();
                            // Product line names are compared exactly as stored, with no trimming
                            // or case folding on either side.
                            if (productLineTable.Any(d => d.ProductLineName == prlGuidName))
                            {
                                prl = productLineTable.First(d => d.ProductLineName == prlGuidName);
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(prlGuidName))
                                {
                                    prl = new ProductLine();
                                    prl.ProductLineGuid = Guid.NewGuid();
                                    prl.ProductLineName = prlGuidName;
                                    productLineTable.Add(prl);
                                    device.ProductLineGuid = prl.ProductLineGuid;
                                    device.ProductLine = prl;
                                }
                            }
                            if (prl != null)
                            {
                                device.ProductLineGuid = prl.ProductLineGuid;
                                device.ProductLine = prl;
                            }
                            else
                            {
                                device.ProductLineGuid = null;
                                device.ProductLine = null;
                            }
                            //- category                      
                            Category cat = null;
                            // Category follows the manufacturer pattern: find it by name,
                            // otherwise create it when the name is not empty, then set or clear
                            // both the key and the navigation.
                            var catGuidName = row["category"].ToString().Trim();
                            if (categoryTable.Any(d => d.CategoryName.Trim().ToLower() == catGuidName))
                            {
                                cat = categoryTable.First(d => d.CategoryName.Trim().ToLower() == catGuidName);
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(catGuidName))
                                {
                                    cat = new Category();
                                    cat.CategoryGuid = Guid.NewGuid();
                                    cat.CategoryName = catGuidName;
                                    categoryTable.Add(cat);
                                    device.CategoryGuid = cat.CategoryGuid;
                                    device.Category = cat;
                                }
                            }
                            if (cat != null)
                            {
                                device.CategoryGuid = cat.CategoryGuid;
                                device.Category = cat;
                            }
                            else
                            {
                                device.CategoryGuid = null;
                                device.Category = null;
                            }

                            // Created and updated devices are counted alike.
                            importedRows++;

                        }
                        progDlg.Value++;
                    }

                }


            }

            // The count leaves out rows skipped for a blank part number, so it can be smaller than
            // progDlg.Maximum.
            return importedRows;
        }

        /// <summary>
        /// Writes each table named by TableMigrationList to its own sheet, and gives the Excel
        /// table the same name as the database table, which is the name ImportExcelToDatabase reads
        /// back. One connection stays open for the whole loop. Unlike ExportProjectDevices, columns
        /// and rows are not resized to their contents here.
        /// </summary>
        public static void ExportDatabaseToExcel(string connectionString, string filePath)
        {
            using var database = new XLWorkbook();

            using var connection = new SqlConnection(connectionString);
            connection.Open();

            // Each entry is placed into the SELECT text and also used as the sheet name and the
            // Excel table name.
            foreach (var table in new TableMigrationList())
            {
                // Fetch data from the table

                using var adapter = new SqlDataAdapter($"SELECT * FROM {table}", connection);

                DataTable dataTable = new DataTable();
                // Fill leaves an already open connection open, so the next table reuses it.
                adapter.Fill(dataTable);

                // Add worksheet with data
                var worksheet1 = database.AddWorksheet(dataTable, table, table);

                // Uses the same per-type formats as ExportProjectDevices; other types, such as
                // strings, bools and GUIDs, keep the default format.
                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    DataColumn column = dataTable.Columns[i];
                    IXLColumn excelColumn = worksheet1.Column(i + 1);

                    if (column.DataType == typeof(DateTime))
                    {
                        excelColumn.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                    }
                    else if (column.DataType == typeof(decimal) || column.DataType == typeof(double) || column.DataType == typeof(float))
                    {
                        excelColumn.Style.NumberFormat.Format = "#.0000";
                    }
                    else if (column.DataType == typeof(int) || column.DataType == typeof(long))
                    {
                        excelColumn.Style.NumberFormat.Format = "0";
                    }
                }
            }

            // Save the Excel file
            database.SaveAs(filePath);
        }

        private static string ExecuteScalar(SqlConnection conn, string sql)
        {
            using (SqlCommand command = new SqlCommand("SELECT TOP 1 COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE OBJECTPROPERTY(OBJECT_ID(CONSTRAINT_SCHEMA + '.' + QUOTENAME(CONSTRAINT_NAME)), 'IsPrimaryKey') = 1 AND TABLE_NAME = @TableName", conn))
            {
                command.Parameters.AddWithValue("@TableName", sql);
                // ExecuteScalar returns null when the query yields no row, and ?. carries that
                // null through as the result.
                var keyColumn = command.ExecuteScalar();
                return keyColumn?.ToString();
            }
        }

        /// <summary>
        /// Writes every column of the device table to a single sheet and Excel table named device,
        /// with the same per-type formats as the other exports. The file is saved while the
        /// connection is still open.
        /// </summary>
        public static void ExportDeviceTableWithRelatedToExcel(string connectionString, string filePath)
        {
            var sql = "SELECT * FROM device";

            // Create a new workbook
            using var workbook = new XLWorkbook();

            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();

                // Fetch data from the table   
                using (var adapter = new SqlDataAdapter(sql, connection))
                {
                    DataTable dataTable = new DataTable("device");
                    // Fill takes the column types from the query result, and the formatting loop
                    // depends on them.
                    adapter.Fill(dataTable);

                    // Add worksheet with data
                    var worksheet1 = workbook.AddWorksheet(dataTable, "device", "device");

                    for (int i = 0; i < dataTable.Columns.Count; i++)
                    {
                        DataColumn column = dataTable.Columns[i];
                        IXLColumn excelColumn = worksheet1.Column(i + 1);

                        if (column.DataType == typeof(DateTime))
                        {
                            excelColumn.Style.DateFormat.Format = "yyyy-mm-dd hh:mm:ss";
                        }
                        else if (column.DataType == typeof(decimal) || column.DataType == typeof(double) || column.DataType == typeof(float))
                        {
                            excelColumn.Style.NumberFormat.Format = "#.0000";
                        }
                        else if (column.DataType == typeof(int) || column.DataType == typeof(long))
                        {
                            excelColumn.Style.NumberFormat.Format = "0";
                        }
                    }
                }


                // Save the Excel file
                workbook.SaveAs(filePath);
            }
        }

        /// <summary>
        /// Upserts each worksheet's first Excel table into the database table of the same name,
        /// keyed on the primary key column that ExecuteScalar finds. Sheets without an Excel table
        /// are skipped. A table whose database counterpart has no primary key stops the whole
        /// import with an exception. Each row runs an existence check and then an UPDATE or INSERT
        /// as separate commands with no transaction, so rows written before a failure stay written.
        /// </summary>
        public static void ImportExcelToDatabase(string excelFilePath, string connectionString)
        {
            using var wb = new XLWorkbook(excelFilePath);

            using var conn = new SqlConnection(connectionString);
            conn.Open();

            // builder is used only for QuoteIdentifier, which wraps column names in square
            // brackets, so names with spaces or reserved words still form valid SQL.
            using var builder = new SqlCommandBuilder();

            foreach (var worksheet in wb.Worksheets)
            {
                string keyColumn;

                // The Excel table's name, not the sheet's name, decides which database table is
                // written.
                var table = worksheet.Tables.FirstOrDefault();

                if (table != null)
                {
                    // Retrieve the table name
                    var tableName = table.Name;

                    // Create a data table to store the Excel data
                    var dataTable = new System.Data.DataTable(tableName);

                    // Retrieve the column headers
                    foreach (var field in table.Fields)
                    {
                        dataTable.Columns.Add(field.Name);
                    }

                    // Retrieve the table records
                    foreach (var row in table.DataRange.Rows())
                    {
                        var dataRow = dataTable.NewRow();

                        for (int i = 0; i < table.Fields.Count(); i++)
                        {
                            // Cell(i + 1) is 1-based within the row, while the DataRow column
                            // index is 0-based.
                            dataRow[i] = row.Cell(i + 1).Value;
                        }

                        dataTable.Rows.Add(dataRow);
                    }

                    // The key is looked up only after the sheet has been read, so a table with no
                    // key is still read in full before the exception.
                    keyColumn = ExecuteScalar(conn, tableName);

                    if (string.IsNullOrEmpty(keyColumn))
                    {
                        throw new Exception("Table does not have a PRIMARY KEY: " + tableName);
                    }

                    // Upsert data into the database table
                    foreach (DataRow row in dataTable.Rows)
                    {
                        // The sheet must have a header that matches the key column's name,
                        // ignoring case, or this lookup throws.
                        var value = row[keyColumn];

                        var sql =
                            $@"IF EXISTS (SELECT 1 FROM {tableName} WHERE {keyColumn} = @Value)
                                    SELECT 1
                                    ELSE
                                    SELECT 0";

                        using (SqlCommand command = new SqlCommand(sql, conn))
                        {
                            command.Parameters.AddWithValue("@Value", value);
                            // The query always returns the int 1 or 0, so the cast matches the
                            // boxed result.
                            var keyExists = (int)command.ExecuteScalar();
                            if (keyExists > 0)
                            {
                                // Example, with columns Id, Name and Qty and key Id: SET [Name] =
                                // @p1,[Qty] = @p2 WHERE Id = @Value. Parameter names come from
                                // column ordinals, so they stay paired with the values added
                                // below.
                                var columnNames = string.Join(",", dataTable.Columns.Cast<DataColumn>().Where(y => y.ColumnName != keyColumn).Select(z => builder.QuoteIdentifier(z.ColumnName) + " = @p" + z.Ordinal));

                                sql = $@"UPDATE {tableName}
                                         SET {columnNames}
                                         WHERE {keyColumn} = @Value";

                                using (var sqlCommand = new SqlCommand(sql, conn))
                                {
                                    sqlCommand.Parameters.AddWithValue("@Value", value);

                                    // Skips the key column just as the SET list did, so every
                                    // parameter in the statement gets a value and none is left
                                    // over.
                                    foreach (DataColumn dataColumn in dataTable.Columns)
                                    {
                                        if (dataColumn.ColumnName != keyColumn)
                                        {
                                            sqlCommand.Parameters.AddWithValue("@p" + dataColumn.Ordinal, row[dataColumn]);
                                        }
                                    }

                                    sqlCommand.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // The insert includes the key column, so the key value from the
                                // sheet is written too. For the same columns the statement reads
                                // INSERT INTO t ([Id],[Name],[Qty]) VALUES (@p0,@p1,@p2).
                                var columnNames = string.Join(",", dataTable.Columns.Cast<DataColumn>().Select(z => builder.QuoteIdentifier(z.ColumnName)));

                                var columnValues = string.Join(",", dataTable.Columns.Cast<DataColumn>().Select(z => "@p" + z.Ordinal));

                                sql = $@"INSERT INTO {tableName} ({columnNames})
                                         VALUES ({columnValues})";

                                using (var sqlCommand = new SqlCommand(sql, conn))
                                {
                                    foreach (DataColumn dataColumn in dataTable.Columns)
                                    {
                                        sqlCommand.Parameters.AddWithValue("@p" + dataColumn.Ordinal, row[dataColumn]);
                                    }

                                    sqlCommand.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
