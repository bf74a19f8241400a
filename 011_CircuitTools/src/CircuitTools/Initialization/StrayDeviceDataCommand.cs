/*
 * Finds block references in layout spaces whose extension dictionary holds the core-data entry
 * even though their definition name is not accepted as a device block. It lists them, selects
 * them, and removes that entry only if the user answers Yes. The scan runs in a read-only
 * transaction and keeps only ObjectIds plus display data. The removal reopens each reference by id
 * in a second transaction under a document lock, after the prompt.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Serilog;
using CircuitTools;
using CircuitTools.Logging;
using SytaRa.Utils;


[assembly: Autodesk.AutoCAD.Runtime.CommandClass(typeof(CircuitTools.Initialization.StrayDeviceDataCommand))]

namespace CircuitTools.Initialization
{
    public class StrayDeviceDataCommand
    {
        /// <summary>
        /// The assembly-level CommandClass attribute registers this method as the command of this
        /// name; Modal means it cannot run while another command is active.
        /// </summary>
        [CommandMethod("atfind_stray_device_data", CommandFlags.Modal)]
        [LogCommand]
        public void atfind_stray_device_data()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document there is no editor or database to work with, so the
            // command ends silently.
            if (doc == null) return;

            var ed = doc.Editor;
            var db = doc.Database;

            // Collect all block references with CORE_DATA XRECORD in their extension dictionary
            var strayDataBlocks = new List<(ObjectId Id, string Handle, string BlockName, string Layer, Point3d Position)>();

            // This first transaction only reads; no object is opened for write here.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                foreach (ObjectId btrId in bt)
                {
                    var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    // Only layout records (model space and paper space layouts) are scanned, so
                    // references nested inside other block definitions are not visited.
                    if (!btr.IsLayout) continue;

                    foreach (ObjectId entId in btr)
                    {
                        // Non-block entities such as lines or text are skipped.
                        if (!(tr.GetObject(entId, OpenMode.ForRead) is BlockReference br))
                            continue;

                        // Most references have no extension dictionary at all, and opening a null
                        // id would fail, so they are skipped here.
                        if (br.ExtensionDictionary.IsNull) continue;

                        var extDict = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                        if (extDict == null || !extDict.Contains(Consts.Xrecords.CoreDataDictionaryKeyName))
                            continue;

                        // Check if this is NOT a valid device block
                        var defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                        // For a dynamic block the reference's own record is usually an anonymous
                        // copy; DynamicBlockTableRecord yields the named definition, so the
                        // device-name check sees the real block name.
                        var defRec = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);

                        // Only references whose definition name is rejected by
                        // DeviceBlockName.IsDeviceBlock are recorded; ones that pass are treated
                        // as correct carriers of core data.
                        if (!DeviceBlockName.IsDeviceBlock(defRec.Name))
                        {
                            strayDataBlocks.Add((entId, br.Handle.ToString(), defRec.Name, br.Layer, br.Position));
                        }
                    }
                }

                tr.Commit();
            }

            // With no matches the command reports it and returns without selecting anything or
            // prompting.
            if (strayDataBlocks.Count == 0)
            {
                Log.Information("No stray device data blocks found");
                ed.WriteMessage("\nNo stray device data blocks found.");
                return;
            }

            ed.WriteMessage($"\nFound {strayDataBlocks.Count} blocks with CORE_DATA but not device blocks:");

            foreach (var info in strayDataBlocks)
            {
                // Coordinates are printed with two decimals, e.g. a position of (12.345, 4) prints
                // as (12.35, 4.00); Z is not shown.
                ed.WriteMessage($"\n  Handle: {info.Handle}, Block: {info.BlockName}, Layer: {info.Layer}, Location: ({info.Position.X:F2}, {info.Position.Y:F2})");
            }

            Log.Warning("CORE_DATA on non-device blocks: {Count} found. Handles: {Handles}",
                strayDataBlocks.Count,
                string.Join(", ", strayDataBlocks.Select(b => b.Handle)));

            // Select the found blocks
            ed.SetImpliedSelection(strayDataBlocks.Select(b => b.Id).ToArray());

            // Ask whether to remove
            var pKeyOpts = new PromptKeywordOptions("\nRemove CORE_DATA from these blocks?", "Yes No")
            {
                AllowNone = true
            };
            // The default keyword is No, and AllowNone lets the user press Enter.
            pKeyOpts.Keywords.Default = "No";

            var pResult = ed.GetKeywords(pKeyOpts);

            // Any result other than an OK status carrying "Yes" counts as declining, including No,
            // Enter and Esc, and leaves the drawing unchanged.
            if (pResult.Status != PromptStatus.OK || pResult.StringResult != "Yes")
            {
                ed.WriteMessage("\nOperation cancelled.");
                return;
            }

            // Remove CORE_DATA from the blocks
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var info in strayDataBlocks)
                {
                    // The reference itself only needs read access to obtain its extension
                    // dictionary id; only the dictionary is opened for write.
                    var br = (BlockReference)tr.GetObject(info.Id, OpenMode.ForRead);
                    var extDict = (DBDictionary)tr.GetObject(br.ExtensionDictionary, OpenMode.ForWrite);
                    // The key is checked again so that Remove is called only when the entry is
                    // actually there.
                    if (extDict.Contains(Consts.Xrecords.CoreDataDictionaryKeyName))
                    {
                        extDict.Remove(Consts.Xrecords.CoreDataDictionaryKeyName);
                    }
                }

                // Committing makes the removals permanent; disposing the transaction without it
                // would roll them back.
                tr.Commit();
            }

            // The count logged is the number of blocks found, not a tally of entries actually
            // removed.
            Log.Information("Removed CORE_DATA from {Count} stray blocks", strayDataBlocks.Count);
            ed.WriteMessage($"\nRemoved CORE_DATA from {strayDataBlocks.Count} blocks.");
        }
    }
}
