using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Colors = Autodesk.AutoCAD.Colors;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// Drawing-wide style passes of the attribute and wirefill commands: the entities of the active
/// drawing's block definitions, the attributes of its block references, the widths of its polylines.
/// </summary>
internal sealed partial class DeviceDataService
{
    /// <summary>Every entity in a block definition takes its colour and linetype from the block reference.</summary>
    internal static void SetAttToByBlock() => ForBlockEntities(e => { e.Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByBlock, 0); e.Linetype = "ByBlock"; });

    /// <summary>Every entity in a block definition takes its colour and linetype from its layer.</summary>
    internal static void SetAttToByLayer() => ForBlockEntities(e => { e.Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256); e.Linetype = "ByLayer"; });

    /// <summary>Every entity in a block definition gets the given lineweight.</summary>
    internal static void SetLineWeight(LineWeight lineWeight) => ForBlockEntities(e => e.LineWeight = lineWeight);

    /// <summary>Attribute definitions and the attributes of block references are drawn white (colour 7).</summary>
    internal static void SetAllAttsToWhite() => ForAttributes(Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7));

    /// <summary>Attribute definitions and the attributes of block references take their layer's colour.</summary>
    internal static void SetAttColorToByLayer() => ForAttributes(Colors.Color.FromColorIndex(Colors.ColorMethod.ByLayer, 256));

    /// <summary>The polylines of the drawing's layouts lose their global (constant) width.</summary>
    internal static void RemoveGlobalWidths() => ForDrawing((transaction, blocks) =>
    {
        foreach (BlockTableRecord space in blocks.Where(b => b.IsLayout))
            foreach (ObjectId id in space)
                if (transaction.GetObject(id, OpenMode.ForWrite) is Polyline polyline)
                    polyline.ConstantWidth = 0d;
    });

    private static void ForBlockEntities(Action<Entity> change) => ForDrawing((transaction, blocks) =>
    {
        foreach (BlockTableRecord block in blocks.Where(b => !b.IsLayout && !b.IsFromExternalReference))
            foreach (ObjectId id in block)
                if (transaction.GetObject(id, OpenMode.ForWrite) is Entity entity)
                    change(entity);
    });

    private static void ForAttributes(Colors.Color color) => ForDrawing((transaction, blocks) =>
    {
        foreach (BlockTableRecord block in blocks.Where(b => !b.IsFromExternalReference))
            foreach (ObjectId id in block)
            {
                Entity entity = transaction.GetObject(id, OpenMode.ForWrite) as Entity;
                if (entity is AttributeDefinition)
                    entity.Color = color;
                else if (entity is BlockReference reference)
                    foreach (ObjectId attributeId in reference.AttributeCollection)
                        ((Entity)transaction.GetObject(attributeId, OpenMode.ForWrite)).Color = color;
            }
    });

    /// <summary>Runs a change over the block table records of the active drawing in one transaction.</summary>
    private static void ForDrawing(Action<Transaction, List<BlockTableRecord>> change)
    {
        Document document = CoreApplication.DocumentManager.MdiActiveDocument;
        if (document == null)
            return;
        using (document.LockDocument())
        using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead);
            var blocks = new List<BlockTableRecord>();
            foreach (ObjectId id in table)
                blocks.Add((BlockTableRecord)transaction.GetObject(id, OpenMode.ForRead));
            change(transaction, blocks);
            transaction.Commit();
        }
        document.Editor.Regen();
    }

    /// <summary>
    /// The curves of the drawing's layouts lose the style record the path and spline commands
    /// wrote on them (<see cref="CircuitLayout.AddStyleSetting"/>).
    /// </summary>
    internal static void ClearStyleInformation() => ForDrawing((transaction, blocks) =>
    {
        foreach (BlockTableRecord space in blocks.Where(b => b.IsLayout))
            foreach (ObjectId id in space)
                if (transaction.GetObject(id, OpenMode.ForRead) is Curve curve && !curve.ExtensionDictionary.IsNull
                    && transaction.GetObject(curve.ExtensionDictionary, OpenMode.ForWrite) is DBDictionary dictionary
                    && dictionary.Contains(CircuitLayout.StyleSettingKey))
                    dictionary.Remove(CircuitLayout.StyleSettingKey);
    });
}
