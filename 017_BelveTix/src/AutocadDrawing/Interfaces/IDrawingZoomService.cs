using Autodesk.AutoCAD.DatabaseServices;

namespace BelveTix.AutocadDrawing.Interfaces;

/// <summary>
/// Defines operations for zooming to entities in an AutoCAD drawing.
/// </summary>
public interface IDrawingZoomService
{
    /// <summary>
    /// Zooms to a specific entity by its handle.
    /// </summary>
    /// <param name="entityHandle">The AutoCAD entity handle</param>
    /// <param name="drawingId">The drawing ID containing the entity</param>
    /// <param name="highlight">Whether to highlight the entity after zooming (default: true)</param>
    /// <returns>True if zoom was successful, false otherwise</returns>
    bool ZoomToEntity(string entityHandle, Guid drawingId, bool highlight = true);
    
    /// <summary>
    /// Zooms to multiple entities by their handles.
    /// </summary>
    /// <param name="entityHandles">The AutoCAD entity handles</param>
    /// <param name="drawingId">The drawing ID containing the entities</param>
    /// <param name="highlight">Whether to highlight the entities after zooming (default: true)</param>
    /// <returns>True if zoom was successful, false otherwise</returns>
    bool ZoomToEntities(IEnumerable<string> entityHandles, Guid drawingId, bool highlight = true);
    
    /// <summary>
    /// Zooms to specific ObjectIds directly.
    /// </summary>
    /// <param name="objectIds">The collection of ObjectIds to zoom to</param>
    /// <param name="highlight">Whether to highlight the entities after zooming (default: true)</param>
    void ZoomToObjectIds(ObjectIdCollection objectIds, bool highlight = true);
    
    /// <summary>
    /// Zooms to the extents of the drawing.
    /// </summary>
    void ZoomExtents();
    
    /// <summary>
    /// Checks if a drawing is currently active in the Document Manager.
    /// </summary>
    /// <param name="drawingId">The drawing ID to check</param>
    /// <returns>True if drawing is active, false otherwise</returns>
    bool IsDrawingActive(Guid drawingId);
    
    /// <summary>
    /// Gets the currently active drawing ID.
    /// </summary>
    /// <returns>Current drawing ID or Guid.Empty if no drawing is active</returns>
    Guid GetActiveDrawingId();
}
