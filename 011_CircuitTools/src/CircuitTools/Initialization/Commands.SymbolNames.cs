namespace CircuitTools.Initialization
{
    public partial class Commands
    {
        /// <summary>
        /// Reparirt Symbolnamen von Transaktionsservices wie das Blockdatabaseservice
        /// </summary>
        /// <param name="value">Zu reparierender Blockname</param>
        internal static string NormalizeSymbolName(string value)
        {
            // Null stays null and an empty string stays empty. Only non-empty names go through
            // RepairSymbolName, which replaces characters that symbol table names may not contain.
            // The false argument means a vertical bar is replaced as well.
            if (!String.IsNullOrEmpty(value))
            {
                value = Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.RepairSymbolName(value, false);
            }

            // Trimming happens after the repair, so surrounding blanks in the input never reach
            // the layer table lookup.
            return value?.Trim();
        }

        /// <summary>
        /// Repariert Symbolnamen von Transaktionsservices wie das Blockdatabaseservice
        /// </summary>
        /// <param name="value">Zu reparierender Blockname</param>
        internal static string TrimSymbolName(string value)
        {
            // Same steps as NormalizeSymbolName: null and empty pass through, and everything else
            // is repaired and then trimmed.
            if (!String.IsNullOrEmpty(value))
            {
                value = Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.RepairSymbolName(value, false);
            }

            return value?.Trim();
        }
    }
}
