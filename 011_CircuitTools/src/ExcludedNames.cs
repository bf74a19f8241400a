/*
 * Counts the paper layouts of an AutoCAD drawing database, skipping any whose name is in a fixed,
 * case-insensitive exclusion set. The set is built once from looked-up strings, and the count is
 * taken inside a single read-only transaction.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

internal static class ExcludedNames
{
  /// <summary>
  /// OrdinalIgnoreCase makes a layout name match an entry regardless of letter case.
  /// </summary>
  internal static readonly HashSet<string> ExcludedNameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { StringLookup.LookupString(735547615L).ToString(), StringLookup.LookupString(735547434L).ToString(), StringLookup.LookupString(735547428L).ToString(), StringLookup.LookupString(735547407L).ToString(), StringLookup.LookupString(735547420L).ToString(), StringLookup.LookupString(735547502L).ToString(), StringLookup.LookupString(735547519L).ToString(), StringLookup.LookupString(735547464L).ToString(), StringLookup.LookupString(735547480L).ToString() };

  /// <summary>The sheets of the drawing's index: its paper layouts whose names are not excluded. Returns their number.</summary>
  internal static int RefreshSheetIndex(Database database)
  {
    int count = 0;
    using (Transaction transaction = database.TransactionManager.StartTransaction())
    {
      DBDictionary layouts = (DBDictionary) transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
      foreach (DBDictionaryEntry entry in layouts)
      {
        Layout layout = (Layout) transaction.GetObject(entry.Value, OpenMode.ForRead);
        // The model layout is always skipped; with three paper layouts, one of them excluded, the
        // result is 2.
        if (!layout.ModelType && !ExcludedNameSet.Contains(layout.LayoutName))
          count++;
      }
      // Commits the read-only transaction so it ends normally instead of being aborted on dispose.
      transaction.Commit();
    }
    return count;
  }
}
