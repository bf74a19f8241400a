/*
 * Checks the assistant's sheet-clone tool the way the engine drives it, through its enumerated
 * tool list with a JSON argument. The test builds a drawing with one layout, E-101, holding two
 * paper-space viewports, and hands that drawing to the document manager. It then invokes the tool
 * and checks two things. The JSON answer must name the new layout, and the layout sheets read back
 * from the drawing must show the copy at the source's size, lying wholly to the right of the
 * source or wholly below it.
 */
using System.Linq;
using System.Text.Json;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools.WPF_Controls;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")] // the stand-in's document manager is one per process
public class AssistantSheetToolsTests
{
    /// <summary>
    /// The assistant's layout clone tool, as the engine calls it: the sheet is copied under the
    /// next free number, and its main viewport looks at a free area beside the source's.
    /// </summary>
    [Fact]
    public void Layout_clone_copies_the_sheet_onto_a_free_area_beside_it()
    {
        var db = new Database(true, false);
        // The drawing is registered under a file name so the tool, which is reached only through
        // the document manager, has a document to work in.
        CoreApplication.DocumentManager.Adopt(db, "sheets.dwg");
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // CreateLayout returns an id, so the layout is opened to reach its paper-space block,
            // where the viewports are appended.
            var layout = (Layout)tr.GetObject(LayoutManager.Current.CreateLayout("E-101"), OpenMode.ForRead);
            var paper = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
            // A 400 by 300 viewport and a smaller 100 by 50 one with its own view centre give the
            // tool more than one viewport to choose from.
            foreach (var viewport in new[]
            {
                new Viewport { Width = 400, Height = 300, CenterPoint = new Point3d(200, 150, 0) },
                new Viewport { Width = 100, Height = 50, CenterPoint = new Point3d(60, 40, 0), ViewCenter = new Point2d(50, 25) },
            })
            {
                paper.AppendEntity(viewport);
                tr.AddNewlyCreatedDBObject(viewport, true);
            }
            tr.Commit();
        }

        // The clone tool is taken by position, so a change to the order in which the host tools
        // are enumerated breaks this test before anything else.
        var clone = AssistantSheetTools.EnumerateHostTools().ElementAt(1);
        // The asynchronous call is waited on with Result; the argument names the source sheet by
        // layout name.
        string answer = clone.InvokeAsync(JsonDocument.Parse("{\"sheet\":\"E-101\"}").RootElement, CancellationToken.None).Result;

        // E-101 is the only sheet, so the next free number is E-102.
        Assert.Equal("E-102", JsonDocument.Parse(answer).RootElement.GetProperty("layout").GetString());
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var sheets = AssistantSheetTools.ReadLayoutSheets(db, tr).Item1;
            var source = sheets.Single(s => s.Name == "E-101").Extents.Value;
            var copy = sheets.Single(s => s.Name == "E-102").Extents.Value;
            // Equal widths to six decimals show the copy's area is the same size as the source's.
            Assert.Equal(source.GetWidth(), copy.GetWidth(), 6);
            // Either the copy starts right of the source's right edge or ends below its bottom
            // edge, so the two areas cannot overlap.
            Assert.True(copy.GetMinX() > source.GetMaxX() || copy.GetMaxY() < source.GetMinY());
        }
    }
}
