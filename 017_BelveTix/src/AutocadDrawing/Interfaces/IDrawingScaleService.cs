using Autodesk.AutoCAD.DatabaseServices;

namespace BelveTix.AutocadDrawing.Interfaces;

/// <summary>
/// Service for managing drawing scale with fingerprint verification.
/// </summary>
public interface IDrawingScaleService
{
    /// <summary>
    /// Sets the drawing scale information with fingerprint protection.
    /// </summary>
    void SetDrawingScale(Database db, Transaction trans, string scaleText, double scaleFactor, 
        ObjectId scaleEntityId = default, string? annotationScaleName = null);
    
    /// <summary>
    /// Retrieves the stored drawing scale information.
    /// </summary>
    Models.DrawingScaleInfo? GetDrawingScale(Database db, Transaction trans);
    
    /// <summary>
    /// Validates that the scale entity exists and matches the stored fingerprint.
    /// </summary>
    bool ValidateScaleEntityExists(Models.DrawingScaleInfo scaleInfo, Database db, Transaction trans);
    
    /// <summary>
    /// Validates that a scale entity's content matches the stored fingerprint.
    /// </summary>
    bool ValidateScaleFingerprint(Models.DrawingScaleInfo scaleInfo, Entity text);
    
    /// <summary>
    /// Removes the drawing scale information from the database.
    /// </summary>
    void RemoveDrawingScale(Database db, Transaction trans);
}
