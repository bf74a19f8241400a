using Autodesk.AutoCAD.DatabaseServices;
using Table = Autodesk.AutoCAD.DatabaseServices.Table;

namespace BelveTix.AutocadDrawing.Interfaces;

/// <summary>
/// Service interface for managing title block information in AutoCAD drawings.
/// </summary>
public interface ITitleBlockService
{
    /// <summary>
    /// Stores title block information in the drawing database using proper XData.
    /// </summary>
    void SetDrawingTitleBlockInfo(Database db, Transaction trans, ObjectId titleBlockId);

    /// <summary>
    /// Retrieves title block information from the drawing database using XData.
    /// </summary>
    Models.TitleBlockInfo? GetDrawingTitleBlockInfo(Database db, Transaction trans);

    /// <summary>
    /// Validates that a table entity matches the stored fingerprint.
    /// </summary>
    bool ValidateTitleBlockFingerprint(Models.TitleBlockInfo titleBlockInfo, Table table);
}
