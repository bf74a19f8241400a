/*
 * Checks which building codes are suggested for a project from its occupancy and location, and how
 * the chosen codes are laid out on the cover sheet.
 */
using zalrora.Helpers;
using Xunit;

namespace Program.Tests.ZalroraTests;

public class ProjectCodeCatalogTests
{
    [Fact]
    public void A_healthcare_project_in_New_York_gets_the_city_and_healthcare_codes()
    {
        // The subgroup is given in lower case, and New York brings the city building code in place
        // of IBC.
        var codes = ProjectCodeCatalog.Suggest("Healthcare (I-1)(I-2)", "i-2", null, "NY", "New York");

        Assert.Contains("NYC BC", codes);
        Assert.Contains("NFPA 99", codes);
        Assert.Contains("NYSDOH", codes);
        Assert.DoesNotContain("IBC", codes);
        Assert.Equal("I", OccupancyGroups.GroupOf("Healthcare (I-1)(I-2)"));
        Assert.Contains(OccupancyGroups.Subgroups, s => s.Code == "I-2" && s.Group == "I");
    }

    [Fact]
    public void The_cover_sheet_lists_codes_by_category_without_references_or_removed_rows()
    {
        var rows = new List<ProjectCodeRow>
        {
            new() { Category = ProjectCodeCatalog.Nfpa, Document = "NFPA 72" },
            new() { Category = ProjectCodeCatalog.Nfpa, Document = "NFPA 1" },
            new() { Category = ProjectCodeCatalog.References, Document = "Water Supply" },
        };

        var lines = CoverSheetFields.CodeRows(rows);

        Assert.Equal(2, lines.Count);
        Assert.Equal("NFPA", lines[0].drawing);
        // Only the first row of a category carries its label, and the References row is left out.
        Assert.Equal(string.Empty, lines[1].drawing);
        Assert.False(new ProjectCodeRow { Document = "NFPA 1", IsRemovedByUser = true }.HasCode);
    }
}
