using Autodesk.AutoCAD.DatabaseServices;

internal sealed partial class LayoutCache
{
    internal sealed partial class BlockInfo
    {
        /// <summary>The selected block reference in the active drawing.</summary>
        public ObjectId ObjectId
        {
            get { return _objectId; }
            set { _objectId = value; }
        }

        /// <summary>The block reference the selection anchors on: the selected reference itself.</summary>
        public ObjectId AnchorObjectId => _objectId;

        /// <summary>The drawing object of the selected circuit entity: the selected reference itself.</summary>
        public ObjectId DbCircuitObjectId => _objectId;

        /// <summary>The title shown for the selected entity: its label.</summary>
        public string Title => Label;

        /// <summary>
        /// The stack the device is drawn in. Each selected reference stands as its own stack, named by
        /// its handle.
        /// </summary>
        public Handle ColumnStackId => _objectId.Handle;

        public ObjectId GetObjectId() => _objectId;
    }
}
