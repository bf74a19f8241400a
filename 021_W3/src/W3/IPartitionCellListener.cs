// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using zaldaNia.Layout.Router;

  internal partial interface IPartitionCellListener
  {
    void OnCellSubdivided(PartitionCell cell, IList<PartitionCell> subCells);
    void OnCellFinalized(PartitionCell cell);
    void OnCellUnlocked(PartitionCell cell);
    void OnCellCreated(PartitionCell cell);
  }
}
