/*
 * Holds one drawing's record: file path, identifiers, elevation, units, custom and generated
 * numbers, and the entity tables it owns.
 */
using System;
using System.Collections.Generic;

namespace jalnenex.workingdb;

public class Drawing {
    public Drawing() {
        Elevation = 0;

        // An empty list at construction lets callers add tables without a null check.
        EntitiesTables = new List<EntitiesTable>();
    }

    public bool? IsMissing { get; set; }
    public bool? IsRemoved { get; set; }
    /// <summary>
    /// Derived from Path on each read, so "dir/plan.dwg" gives "plan.dwg", and a null Path gives
    /// null.
    /// </summary>
    public string DrawingName => System.IO.Path.GetFileName(Path);

    public Guid DrawingId { get; set; }
    public string Path { get; set; }

    public decimal Elevation { get; set; }


    public int? DrawingUnits { get; set; }

    public string DrawingUnitsName { get; set; }
    public string ModelNumberCustom { get; set; }
    public string DrawingNumberCustom { get; set; }
    public string DrawingNumberGenerated { get; set; }
    public string SheetNumber { get; set; }
    public virtual IList<EntitiesTable> EntitiesTables { get; set; }
}
