/*
 * Checks that an unrecognised extension throws NotSupportedException; the file need not exist,
 * since the extension is checked first.
 */
using jalnenex;
using Xunit;

namespace MessagePackLibTests;

public class ProjectFileHandlerTests
{
    [Fact]
    public void LoadIntoWorkingDatabase_ThrowsNotSupportedException_ForUnknownExtension()
    {
        var path = Path.Combine(Path.GetTempPath(), "testfile.unknown");

        Assert.Throws<NotSupportedException>(() =>
            ProjectFileHandler.LoadIntoWorkingDatabase(path, 0));
    }
}
