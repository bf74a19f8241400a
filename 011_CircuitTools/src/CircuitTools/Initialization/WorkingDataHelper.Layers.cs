using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using jalnenex.projectdb;

namespace CircuitTools.Initialization;

/// <summary>
/// The drawing side of <see cref="WorkingDataHelper"/>: 001 holds no AutoCAD types, so the layer
/// lookup that needs the drawing stands here as a static extension of it.
/// </summary>
public static class WorkingDataHelperLayers
{
    extension(WorkingDataHelper)
    {
        /// <summary>
        /// The drawing's layer for a circuit from the circuit layers of
        /// <see cref="WorkingDataHelper.RetrieveTemplateExtra"/>; ObjectId.Null when the circuit
        /// has no layer or the drawing has no layer of that name.
        /// </summary>
        public static ObjectId GetCircuitLayerId(string circuitId, Dictionary<string, string> templateExtra, Database db, Transaction tr, out string layerName)
        {
            layerName = null;
            if (circuitId == null || templateExtra == null || !templateExtra.TryGetValue(circuitId, out string name))
                return ObjectId.Null;
            layerName = Commands.NormalizeSymbolName(name);
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            return layerTable.Has(layerName) ? layerTable[layerName] : ObjectId.Null;
        }
    }
}
