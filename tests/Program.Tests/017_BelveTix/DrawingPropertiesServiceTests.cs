/*
 * Tests how the properties service reads a drawing's custom properties and scans drawing text for
 * field references to property names. The second test checks that names match whole: a field
 * naming a longer property must not also match a shorter name that is its prefix.
 */
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Services;
using Xunit;

namespace Program.Tests.BelveTix;

public class DrawingPropertiesServiceTests
{
    [Fact]
    public void The_drawing_custom_properties_read_back_for_the_project_prechecks()
    {
        // The cover sheet command writes the project's fields into the drawing as custom properties.
        var builder = new DatabaseSummaryInfoBuilder();
        // The property is set on a summary-info builder and attached to a new in-memory database,
        // without any drawing file.
        builder.CustomPropertyTable["Props.Owner"] = "ACME";
        var db = new Database(true, false) { SummaryInfo = builder.ToDatabaseSummaryInfo() };

        Assert.Equal("ACME", new DrawingPropertiesService().GetCustomProperties(db)["Props.Owner"]);
    }

    [Fact]
    public void A_property_name_is_not_found_in_the_field_of_a_longer_name()
    {
        var db = new Database(true, false);
        using var tr = db.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        // The field expression references OwnerName, and "Owner" is a prefix of that name.
        var text = new DBText { TextString = "%<\\AcVar CustomDP.OwnerName>%" };
        space.AppendEntity(text);
        tr.AddNewlyCreatedDBObject(text, true);

        var found = new DrawingPropertiesService().ScanDrawingForPropertyReferences(db, tr, new[] { "Owner", "OwnerName" });

        // Only the full name is found; the prefix "Owner" is not.
        Assert.Equal(new[] { "OwnerName" }, found.Keys);
    }
}
