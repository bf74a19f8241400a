/*
 * Row holding an optional version number and the last opened catalog name.
 */
using System;

namespace jalnenex.serverdb.Models;

public class Version
{
    public int VersionId { get; set; }

    public int? Version1 { get; set; }

    public string? LastCatalogOpened { get; set; }
}
