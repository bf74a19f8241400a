/*
 * Entity holding a version number and the last catalog opened.
 */
namespace jalnenex.workingdb;

public class VersionTable
{
    public int VersionId { get; set; }

    public int? Version1 { get; set; }

    public string? LastCatalogOpened { get; set; }
}
