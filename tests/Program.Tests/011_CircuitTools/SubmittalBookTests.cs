using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using Xunit;
using zalrora.Settings;

namespace Program.Tests.CircuitToolsTests;

public class SubmittalBookTests
{
    /// <summary>
    /// atcreate_submittal behind the check: the book opens with the title page (marked preliminary
    /// when asked) and lists each part with its manufacturer and how many the project uses.
    /// </summary>
    [Fact]
    public void Book_has_the_title_page_and_lists_the_parts_with_counts()
    {
        var parts = new List<SubmittalBuilder.Part>
        {
            new(Guid.NewGuid(), "SD-100", "Smoke detector", "Acme", 3),
            new(Guid.NewGuid(), "HS-200", "Horn strobe", "Beta", 1),
        };
        var settings = new SubmittalSettings { IncludeTitlePage = true, MarkPreliminary = true, IncludeCountsLine = true, IncludeTableOfContents = false };

        byte[] pdf = SubmittalBuilder.BuildBook("Tower A", parts, settings, new DateTime(2026, 1, 2));

        using var document = PdfDocument.Open(pdf);
        Assert.Equal(2, document.NumberOfPages);
        string title = document.GetPage(1).Text;
        Assert.Contains("Tower A", title);
        Assert.Contains("PRELIMINARY", title);
        string list = document.GetPage(2).Text;
        Assert.True(list.IndexOf("SD-100", StringComparison.Ordinal) < list.IndexOf("HS-200", StringComparison.Ordinal));
        Assert.Contains("(x3)", list);
    }
}
