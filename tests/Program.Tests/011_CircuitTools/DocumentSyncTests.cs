using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")] // the stand-in's document manager is one per process
public class DocumentSyncTests
{
    /// <summary>
    /// Before the assistant writes to a drawing it takes that drawing's lock in the command
    /// context; a drawing that is no longer the active one is refused.
    /// </summary>
    [Fact]
    public async Task Only_the_active_drawing_is_taken_for_writing()
    {
        var first = CoreApplication.DocumentManager.Adopt(new Database(true, false), "sync-first.dwg");
        var second = CoreApplication.DocumentManager.Adopt(new Database(true, false), "sync-second.dwg");

        Assert.True(await DocumentSync.EnsureDocumentActiveAsync(second));
        Assert.False(await DocumentSync.EnsureDocumentActiveAsync(first));
    }
}
