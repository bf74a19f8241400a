using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ClosedXML.Excel;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// The attribute commands' data: every attribute of the block references in the active drawing's
/// layouts, one row each (block handle, block name, layout, tag, value), exported to Excel or CSV,
/// read back from Excel, and searched.
/// </summary>
internal sealed partial class CircuitReportBuilder
{
  private static readonly string[] AttributeColumns = { "Handle", "Block", "Layout", "Tag", "Value" };

  /// <summary>The attribute rows; handles, when given, keeps the blocks with those handles, blockName one block.</summary>
  private static List<string[]> ReadAttributeRows(List<string> handles, string blockName)
  {
    var rows = new List<string[]>();
    Document document = CoreApplication.DocumentManager.MdiActiveDocument;
    if (document == null)
      return rows;
    using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
    {
      var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
      foreach (ObjectId spaceId in table)
      {
        var space = (BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead);
        if (!space.IsLayout)
          continue;
        string layoutName = ((Layout)transaction.GetObject(space.LayoutId, OpenMode.ForRead)).LayoutName;
        foreach (ObjectId id in space)
        {
          if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference
              || (handles != null && !handles.Contains(reference.Handle.ToString()))
              || (blockName != null && reference.Name != blockName))
            continue;
          foreach (ObjectId attributeId in reference.AttributeCollection)
          {
            var attribute = (AttributeReference)transaction.GetObject(attributeId, OpenMode.ForRead);
            rows.Add(new[] { reference.Handle.ToString(), reference.Name, layoutName, attribute.Tag, attribute.TextString });
          }
        }
      }
      transaction.Commit();
    }
    return rows;
  }

  internal static void ExportExcel(string path, List<string> handles, string blockName)
  {
    var rows = new List<string[]> { AttributeColumns };
    rows.AddRange(ReadAttributeRows(handles, blockName));
    using var workbook = new XLWorkbook();
    IXLWorksheet sheet = workbook.AddWorksheet("Attributes");
    for (int r = 0; r < rows.Count; r++)
      for (int c = 0; c < rows[r].Length; c++)
        sheet.Cell(r + 1, c + 1).Value = rows[r][c];
    workbook.SaveAs(path);
  }

  internal static void ExportCsv(string path, List<string> handles, string blockName)
  {
    var text = new StringBuilder();
    text.AppendLine(CsvLine(AttributeColumns));
    foreach (string[] row in ReadAttributeRows(handles, blockName))
      text.AppendLine(CsvLine(row));
    File.WriteAllText(path, text.ToString());
  }

  /// <summary>
  /// Reads a workbook written by <see cref="ExportExcel"/> and sets each listed attribute of the
  /// block with that handle to the row's value; rows whose block is gone are skipped.
  /// </summary>
  internal static int CreateModelFromExcel(string path)
  {
    Document document = CoreApplication.DocumentManager.MdiActiveDocument;
    if (document == null)
      return 0;
    var values = new List<(string Handle, string Tag, string Value)>();
    using (var workbook = new XLWorkbook(path))
      foreach (IXLRow row in workbook.Worksheet(1).RowsUsed().Skip(1))
        values.Add((row.Cell(1).GetString(), row.Cell(4).GetString(), row.Cell(5).GetString()));
    int changed = 0;
    using (document.LockDocument())
    using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
    {
      foreach (var value in values)
      {
        if (!long.TryParse(value.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle)
            || !document.Database.TryGetObjectId(new Handle(handle), out ObjectId id) || id.IsErased
            || transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference)
          continue;
        foreach (ObjectId attributeId in reference.AttributeCollection)
        {
          var attribute = (AttributeReference)transaction.GetObject(attributeId, OpenMode.ForRead);
          if (attribute.Tag == value.Tag && attribute.TextString != value.Value)
          {
            attribute.UpgradeOpen();
            attribute.TextString = value.Value;
            changed++;
          }
        }
      }
      transaction.Commit();
    }
    document.Editor.WriteMessage($"\n{changed} attribute value(s) updated.");
    return changed;
  }

  /// <summary>
  /// Lists on the command line every attribute of the given layouts (in tab order) whose value
  /// holds the text; with no text the user is asked for it. blockName, when given, keeps one block.
  /// </summary>
  internal static int SearchAttributes(Transaction transaction, List<ObjectIdHolder> layouts, string text, string blockName, bool matchCase)
  {
    Editor editor = CoreApplication.DocumentManager.MdiActiveDocument.Editor;
    if (text == null)
    {
      PromptResult result = editor.GetString("\nAttribute text to find: ");
      if (result.Status != PromptStatus.OK || string.IsNullOrEmpty(result.StringResult))
        return 0;
      text = result.StringResult;
    }
    StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
    int found = 0;
    foreach (ObjectIdHolder layout in layouts.OrderBy(l => l.SortOrder))
      foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(layout.ID, OpenMode.ForRead))
      {
        if (transaction.GetObject(id, OpenMode.ForRead) is not BlockReference reference || (blockName != null && reference.Name != blockName))
          continue;
        foreach (ObjectId attributeId in reference.AttributeCollection)
        {
          var attribute = (AttributeReference)transaction.GetObject(attributeId, OpenMode.ForRead);
          if (attribute.TextString != null && attribute.TextString.IndexOf(text, comparison) >= 0)
          {
            found++;
            editor.WriteMessage($"\n{layout.TagName}: {reference.Name} [{reference.Handle}] {attribute.Tag} = {attribute.TextString}");
          }
        }
      }
    editor.WriteMessage($"\n{found} match(es).");
    return found;
  }

  /// <summary>The attribute values of an Excel file put on the drawings' blocks: <see cref="CreateModelFromExcel"/>.</summary>
  internal static int GetFileSource(string path) => CreateModelFromExcel(path);

  /// <summary>The panel layout's attribute values read from an Excel file: <see cref="CreateModelFromExcel"/>.</summary>
  internal static int ImportFromExcel(string path) => CreateModelFromExcel(path);

  /// <summary>The attribute rows written to an Excel file: <see cref="ExportExcel"/>.</summary>
  internal static void ExportToSource(string path, List<string> handles, string blockName) => ExportExcel(path, handles, blockName);
}
