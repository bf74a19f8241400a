/*
 * Writes the circuit hierarchy as CSV. It loads non-deleted circuits and devices, picks each
 * circuit's origin device, and links a circuit to a parent wherever another circuit's device
 * shares its origin's drawing and handle. From those links it builds each circuit's name path and
 * level, makes one row per device, and sorts rows by path and sequence. It then writes either the
 * full table form or the shorter hierarchy form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AlriMex.Infrastructure.Database;
using jalnenex.projectdb;
using jalnenex.workingdb;
using Microsoft.EntityFrameworkCore;

// The circuit hierarchy exports (missing from the first commit), written from their row classes:
// a circuit hangs below the circuit that holds its origin block (same drawing and entity handle)
// as an ordinary device; each circuit device of the project becomes one CSV row.
internal sealed partial class CircuitReportBuilder
{
  internal static void ExportCircuitHierarchy(string path)
  {
    using var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
    // false selects the shorter column set.
    WriteCircuitHierarchy(db, path, false);
  }

  internal static void ExportCircuitHierarchyTable(string path)
  {
    using var db = new WorkingDbModel(WorkingDataHelper.CreateWorkingConnectionOptions(PathHelper.DefaultWorkingDatabaseName));
    // true selects the full table with its load columns.
    WriteCircuitHierarchy(db, path, true);
  }

  internal static void WriteCircuitHierarchy(WorkingDbModel db, string path, bool table)
  {
    List<Circuit> circuits = db.Circuits.Where(c => !c.IsDeleted).ToList();
    List<CircuitDevice> devices = db.CircuitDevices.Where(d => !d.IsDeleted).Include(d => d.DeviceTable).ToList();
    // When a circuit has several origin devices, only the first one found is used.
    Dictionary<Guid, CircuitDevice> origins = devices.Where(d => d.IsOrigin)
      .GroupBy(d => d.CircuitId).ToDictionary(g => g.Key, g => g.First());
    // A block that is the origin of a circuit, keyed by drawing and handle, names the circuit it feeds.
    Dictionary<(Guid, string), Guid> fedCircuits = origins.Values.Where(o => !string.IsNullOrEmpty(o.EntityHandle))
      .GroupBy(o => (o.DrawingId, o.EntityHandle)).ToDictionary(g => g.Key, g => g.First().CircuitId);
    // Maps each child circuit to its parent. The first parent found wins, and a circuit whose
    // origin block also appears in that same circuit gets no parent.
    Dictionary<Guid, Guid> parents = new Dictionary<Guid, Guid>();
    foreach (CircuitDevice device in devices.Where(d => !d.IsOrigin && !string.IsNullOrEmpty(d.EntityHandle)))
    {
      if (fedCircuits.TryGetValue((device.DrawingId, device.EntityHandle), out Guid child) && child != device.CircuitId)
        parents.TryAdd(child, device.CircuitId);
    }
    Dictionary<Guid, Circuit> byId = circuits.ToDictionary(c => c.CircuitId);

    // Walks up from id, inserting each name at the front, until a circuit is unknown or has no
    // parent. The count bound stops the walk on a cycle. For example, if A feeds B and B feeds C,
    // C's path is A, B, C.
    List<string> PathOf(Guid id)
    {
      List<string> names = new List<string>();
      for (Guid? current = id; current.HasValue && byId.ContainsKey(current.Value) && names.Count <= byId.Count;
           current = parents.TryGetValue(current.Value, out Guid p) ? p : null)
        names.Insert(0, byId[current.Value].CircuitName);
      return names;
    }

    var rows = new List<CircuitHierarchyTableRow>();
    foreach (Circuit circuit in circuits)
    {
      List<string> circuitPath = PathOf(circuit.CircuitId);
      // Empty when the circuit has no parent or the parent is not among the loaded circuits.
      string parentName = parents.TryGetValue(circuit.CircuitId, out Guid parentId) && byId.ContainsKey(parentId) ? byId[parentId].CircuitName : string.Empty;
      origins.TryGetValue(circuit.CircuitId, out CircuitDevice origin);
      foreach (CircuitDevice device in devices.Where(d => d.CircuitId == circuit.CircuitId).OrderBy(d => d.MasterSequence).ThenBy(d => d.Sequence))
      {
        // A non-origin device whose block is the origin of a different circuit is that circuit's
        // output point.
        Guid? output = !device.IsOrigin && device.EntityHandle != null && fedCircuits.TryGetValue((device.DrawingId, device.EntityHandle), out Guid fed) && fed != circuit.CircuitId ? fed : null;
        rows.Add(new CircuitHierarchyTableRow
        {
          CircuitName = circuit.CircuitName ?? string.Empty,
          ParentCircuitName = parentName ?? string.Empty,
          CircuitPath = string.Join(" > ", circuitPath),
          CircuitOriginEntityHandle = origin?.EntityHandle ?? string.Empty,
          CircuitOriginDrawingId = origin?.DrawingId,
          dyn_Panel = circuit.Panel ?? string.Empty,
          DeviceEntityHandle = device.EntityHandle ?? string.Empty,
          PartNo = device.DeviceTable?.PartNo ?? string.Empty,
          Description = device.DeviceTable?.Description ?? string.Empty,
          ConnectionType = device.IsOrigin ? "Origin" : output.HasValue ? "Output" : device.IsPassthrough ? "Passthrough" : "Device",
          OutputCircuitName = output.HasValue && byId.ContainsKey(output.Value) ? byId[output.Value].CircuitName : string.Empty,
          OutputCircuitId = output,
          dyn_DeviceLabel = device.Address ?? string.Empty,
          CircuitLevel = circuitPath.Count - 1,
          CircuitId = circuit.CircuitId,
          DeviceDrawingId = device.DrawingId,
          MasterSequence = device.MasterSequence,
          Sequence = device.Sequence,
          IsPassthrough = device.IsPassthrough
        });
      }
    }
    // Paths are compared as text ignoring case, so each subtree follows its parent. Devices within
    // a circuit keep their master sequence and sequence order.
    rows = rows.OrderBy(r => r.CircuitPath, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.MasterSequence).ThenBy(r => r.Sequence).ToList();

    var text = new StringBuilder();
    if (table)
    {
      text.AppendLine("CircuitName,ParentCircuitName,CircuitPath,CircuitLevel,Panel,CircuitOriginEntityHandle,MasterSequence,Sequence,DeviceEntityHandle,DeviceLabel,PartNo,Description,ConnectionType,OutputCircuitName,IsPassthrough,Watts,Candela,StandbyCurrent,AlarmCurrent");
      foreach (CircuitHierarchyTableRow r in rows)
        text.AppendLine(CsvLine(r.CircuitName, r.ParentCircuitName, r.CircuitPath, r.CircuitLevel, r.dyn_Panel, r.CircuitOriginEntityHandle, r.MasterSequence, r.Sequence, r.DeviceEntityHandle, r.dyn_DeviceLabel, r.PartNo, r.Description, r.ConnectionType, r.OutputCircuitName, r.IsPassthrough, r.dyn_WattString, r.dyn_CandelaString, r.BatteryCalcCurrentStdby, r.BatteryCalcCurrentAlarm));
    }
    else
    {
      text.AppendLine("CircuitName,ParentCircuitName,CircuitPath,CircuitLevel,Panel,MasterSequence,DeviceSequence,DeviceEntityHandle,PartNo,ConnectionType,OutputCircuitName,IsPassthrough");
      foreach (CircuitHierarchyTableRow r in rows)
      {
        // The short form copies the table row into a hierarchy row and writes fewer columns, with
        // Sequence output as DeviceSequence.
        var row = new CircuitHierarchyRow
        {
          CircuitName = r.CircuitName, ParentCircuitName = r.ParentCircuitName, CircuitPath = r.CircuitPath, dyn_Panel = r.dyn_Panel,
          PartNo = r.PartNo, ConnectionType = r.ConnectionType, OutputCircuitName = r.OutputCircuitName, CircuitLevel = r.CircuitLevel,
          CircuitId = r.CircuitId, MasterSequence = r.MasterSequence, DeviceSequence = r.Sequence, DeviceDrawingId = r.DeviceDrawingId,
          DeviceEntityHandle = r.DeviceEntityHandle, IsPassthrough = r.IsPassthrough
        };
        text.AppendLine(CsvLine(row.CircuitName, row.ParentCircuitName, row.CircuitPath, row.CircuitLevel, row.dyn_Panel, row.MasterSequence, row.DeviceSequence, row.DeviceEntityHandle, row.PartNo, row.ConnectionType, row.OutputCircuitName, row.IsPassthrough));
      }
    }
    // Any existing file at path is overwritten.
    File.WriteAllText(path, text.ToString());
  }

  /// <summary>
  /// Values are formatted with the invariant culture, and null becomes empty. A value containing a
  /// comma, quote or line break is wrapped in quotes with inner quotes doubled; for example, Panel
  /// "A", east is written as "Panel ""A"", east".
  /// </summary>
  private static string CsvLine(params object[] values)
  {
    return string.Join(",", values.Select(v =>
    {
      string s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;
      return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }));
  }
}
