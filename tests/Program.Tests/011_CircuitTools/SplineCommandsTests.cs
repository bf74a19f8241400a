/*
 * Joins two boxes with a spline and checks that CreateDamageMarker, called once per box, reports
 * that box as an end device. A style setting is then stored on the spline, and the test checks
 * that ClearStyleInformation removes it from the spline's extension dictionary.
 * ClearStyleInformation takes no arguments, so the drawing is adopted as a document before it
 * runs.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class SplineCommandsTests
{
    [Fact]
    public void A_spline_between_two_blocks_finds_them_as_its_end_devices_and_its_style_record_clears()
    {
        // atquick_spline behind the licence check, then atclear_entity_properties.
        var db = new Database(true, false);
        ObjectId building, room, splineId;
        Spline spline;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            building = PathCommandsTests.PlaceBox(db, tr, "BLD", new Point3d(0, 0, 0));
            room = PathCommandsTests.PlaceBox(db, tr, "ROOM", new Point3d(40, 0, 0));
            // Each fit point lies 5 units right and 5 up from one box's insertion point.
            var points = new Point3dCollection { new Point3d(5, 5, 0), new Point3d(45, 5, 0) };
            spline = new Spline(points, new Vector3d(1, 1, 0), new Vector3d(1, -1, 0), 2, 2.0);
            Assert.True(GeometryHelpers2.CanCreateDamageMarker(spline));
            var markers = new System.Collections.Generic.List<ObjectId>();
            // The spline is passed by ref, so a call may replace it; later steps append whichever
            // spline remains.
            markers.AddRange(tr.CreateDamageMarker(building, ref spline));
            markers.AddRange(tr.CreateDamageMarker(room, ref spline));
            // Each call returns the box it was given, in the order building then room.
            Assert.Equal(new[] { building, room }, markers);

            var space = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            splineId = space.AppendEntity(spline);
            tr.AddNewlyCreatedDBObject(spline, true);
            // The spline is appended and added to the transaction first, so it is
            // database-resident when its style setting is written.
            CircuitLayout.AddStyleSetting(spline, tr);
            tr.Commit();
        }
        CoreApplication.DocumentManager.Adopt(db, "splines.dwg");

        DeviceDataService.ClearStyleInformation();

        using var read = db.TransactionManager.StartTransaction();
        var drawn = (Spline)read.GetObject(splineId, OpenMode.ForRead);
        var dictionary = (DBDictionary)read.GetObject(drawn.ExtensionDictionary, OpenMode.ForRead);
        // The setting lives under StyleSettingKey in the extension dictionary; clearing must
        // remove that entry.
        Assert.False(dictionary.Contains(CircuitLayout.StyleSettingKey));
    }
}
