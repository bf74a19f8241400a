using Autodesk.AutoCAD.DatabaseServices;

namespace BelveTix.AutocadDrawing.Interfaces;

/// <summary>
/// Service for scanning and retrieving AutoCAD drawing field and custom properties.
/// </summary>
public interface IDrawingPropertiesService
{
    /// <summary>
    /// Retrieves all custom properties from the drawing's DWGPROPS database.
    /// </summary>
    /// <param name="db">AutoCAD database to read from</param>
    /// <returns>Dictionary of property key-value pairs</returns>
    Dictionary<string, string> GetCustomProperties(Database db);

    /// <summary>
    /// Scans the drawing for usage of specific field expressions (%&lt;\AcDbField...\>%).
    /// </summary>
    Dictionary<string, string> ScanDrawingForPropertyReferences(
        Database db,
        Transaction transaction,
        IEnumerable<string> propertiesToFind);

    /// <summary>
    /// Scans a single entity for field references matching the specified properties.
    /// </summary>
    Dictionary<string, string> ScanEntityForFieldReferences(
        ObjectId entityId,
        Transaction transaction,
        IEnumerable<string> propertiesToFind);
}
