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
        builder.CustomPropertyTable["Props.Owner"] = "ACME";
        var db = new Database(true, false) { SummaryInfo = builder.ToDatabaseSummaryInfo() };

        Assert.Equal("ACME", new DrawingPropertiesService().GetCustomProperties(db)["Props.Owner"]);
    }
}
