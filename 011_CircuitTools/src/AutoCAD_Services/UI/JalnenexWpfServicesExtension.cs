using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using jalnenex.projectdb;
using jalnenex.workingdb;
using AlriMex.Infrastructure.Database;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace AutoCAD_Services.UI;

/// <summary>
/// The windows the debug commands open, and the scan and rebuild they run.
/// </summary>
public static class JalnenexWpfServicesExtension
{
    /// <summary>Opens the missing-segments window on the active drawing.</summary>
    public static void DebugMissingSegmentsDialog() =>
        new AutoCAD_Services.UI.DebugMissingSegmentsDialog().ShowDialog();

    /// <summary>
    /// The drawn segment rows of a drawing (not virtual, not erased) whose handle names no live
    /// entity in the drawing; each is marked missing in the working database.
    /// </summary>
    public static List<SegmentTable> FindMissingSegments(WorkingDbModel workingDb, Database db, Guid drawingId)
    {
        var missing = workingDb.SegmentTables
            .Where(s => s.DrawingId == drawingId && s.IsVirtual != true && s.IsErased != true)
            .AsEnumerable()
            .Where(s => !(long.TryParse(s.EntityHandle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h)
                && db.TryGetObjectId(new Handle(h), out ObjectId id) && !id.IsErased))
            .ToList();
        missing.ForEach(s => s.IsMissing = true);
        workingDb.SaveChanges();
        return missing;
    }

    /// <summary>
    /// Draws each missing segment that has its end points again as a line on the current layer of
    /// model space and points its row at the new line; returns how many were rebuilt.
    /// </summary>
    public static int RebuildSegments(WorkingDbModel workingDb, Database db, IEnumerable<SegmentTable> segments)
    {
        int rebuilt = 0;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var modelSpace = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (SegmentTable segment in segments.Where(s => s.StartPointX != null && s.StartPointY != null && s.EndPointX != null && s.EndPointY != null))
            {
                var line = new Line(new Point3d((double)segment.StartPointX, (double)segment.StartPointY, 0),
                    new Point3d((double)segment.EndPointX, (double)segment.EndPointY, 0));
                modelSpace.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                segment.EntityHandle = line.Handle.ToString();
                segment.IsMissing = false;
                rebuilt++;
            }
            tr.Commit();
        }
        workingDb.SaveChanges();
        return rebuilt;
    }
}

/// <summary>
/// Lists the circuit segments of the active drawing that the working database holds but the
/// drawing lacks, and draws them again.
/// </summary>
public class DebugMissingSegmentsDialog : Window
{
    private readonly ListBox _list = new ListBox { Height = 300 };
    private readonly TextBlock _status = new TextBlock();
    private List<SegmentTable> _missing = new List<SegmentTable>();

    public DebugMissingSegmentsDialog()
    {
        Title = "Missing segments";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        var scan = new Button { Content = "Scan", Margin = new Thickness(4) };
        var rebuild = new Button { Content = "Rebuild", Margin = new Thickness(4) };
        scan.Click += (_, _) => Scan();
        rebuild.Click += (_, _) => Rebuild();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(scan);
        buttons.Children.Add(rebuild);
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(_list);
        panel.Children.Add(_status);
        panel.Children.Add(buttons);
        Content = panel;
        Loaded += (_, _) => Scan();
    }

    private void Scan()
    {
        var doc = Acad.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        using var workingDb = BlockExportHelper.CreateContext();
        _missing = JalnenexWpfServicesExtension.FindMissingSegments(workingDb, doc.Database, global::LayoutCache.CurrentId);
        _list.ItemsSource = _missing.Select(s => $"{s.SegmentId}  {s.EntityHandle}").ToList();
        _status.Text = $"{_missing.Count} missing segment(s)";
    }

    private void Rebuild()
    {
        var doc = Acad.DocumentManager.MdiActiveDocument;
        if (doc == null || _missing.Count == 0) return;
        using (doc.LockDocument())
        using (var workingDb = BlockExportHelper.CreateContext())
        {
            workingDb.SegmentTables.AttachRange(_missing);
            _status.Text = $"{JalnenexWpfServicesExtension.RebuildSegments(workingDb, doc.Database, _missing)} segment(s) rebuilt";
        }
        Scan();
    }
}
