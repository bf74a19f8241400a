using System;
using System.Collections.Generic;

namespace jalnenex.serverdb.Models;

/// <summary>
/// A floor of a project: the floor that FloorDetail rows and FileData rows point at.
/// </summary>
public partial class Floor
{
    public Guid FloorId { get; set; }

    public virtual ICollection<FloorDetail> FloorDetails { get; set; } = new List<FloorDetail>();
}
