using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SytaRa.Logging;
using BelveTix.AutocadDrawing.Helpers;
using BelveTix.AutocadDrawing.Interfaces;
using System;
using System.Collections.Generic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BelveTix.AutocadDrawing.Services;

/// <summary>
/// Provides zoom functionality for drawing entities.
/// </summary>
public class DrawingZoomService : IDrawingZoomService
{
    /// <summary>
    /// The entity service may be null. ZoomToEntities then throws inside its try block and returns
    /// false.
    /// </summary>
    private readonly IDrawingEntityService? _drawingEntityService;

    public DrawingZoomService(IDrawingEntityService? entityService)
    {
        _drawingEntityService = entityService;
    }

    /// <summary>
    /// Zooms to the specified entity.
    /// </summary>
    /// <param name="entityHandle">Entity handle</param>
    /// <param name="drawingId">Drawing ID for validation</param>
    /// <param name="highlight">Whether to highlight the entity</param>
    /// <returns>True if successful, false otherwise</returns>
    public bool ZoomToEntity(string? entityHandle, Guid drawingId, bool highlight = true)
    {
        // A null handle is passed through. It is skipped in the loop rather than rejected.
        return ZoomToEntities([entityHandle], drawingId, highlight);
    }

    /// <summary>
    /// Zooms to multiple entities.
    /// </summary>
    /// <param name="entityHandles">Collection of entity handles</param>
    /// <param name="drawingId">Drawing ID for validation</param>
    /// <param name="highlight">Whether to highlight entities</param>
    /// <returns>True if successful, false otherwise</returns>
    public bool ZoomToEntities(IEnumerable<string> entityHandles, Guid drawingId, bool highlight = true)
    {
        try
        {
            // Zooming is refused unless the requested drawing is the active one, so handles are
            // never resolved against the wrong database.
            if (!IsDrawingActive(drawingId))
            {
                return false;
            }

            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return false;
            }

            var objectIds = new ObjectIdCollection();
            // The lock covers only the handle-to-id lookup. Zooming runs after it is released.
            using (DocumentLock docLock = doc.LockDocument())
            {
                Database db = doc.Database;

                // Convert handles to ObjectIds
                foreach (var handle in entityHandles)
                {
                    if (string.IsNullOrEmpty(handle))
                        continue;

                    try
                    {
                        var objectId = _drawingEntityService.GetObjectIdFromHandle(db, handle);

                        // Handles that are unknown, erased or effectively erased are dropped
                        // quietly. The result is true if at least one id remains.
                        if (!objectId.IsNull && objectId.IsValid && !objectId.IsErased && !objectId.IsEffectivelyErased)
                        {
                            objectIds.Add(objectId);
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(ex, $"Failed to get ObjectId for handle: {handle}", "ZoomToEntities", "DrawingZoomService");
                    }
                }
            }

            if (objectIds.Count > 0)
            {
                ZoomToObjectIds(objectIds, highlight);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, "Failed to zoom to entities", "ZoomToEntities", "DrawingZoomService");
            return false;
        }
    }

    /// <summary>
    /// Zooms to the specified ObjectIds.
    /// </summary>
    /// <param name="objectIds">Collection of ObjectIds</param>
    /// <param name="highlight">Whether to highlight entities</param>
    public void ZoomToObjectIds(ObjectIdCollection objectIds, bool highlight = true)
    {
        // Use the existing ZoomHelper functionality
        ZoomHelper.ZoomToObjectIdCollection(objectIds, highlight);
    }

    /// <summary>
    /// Zooms to extents of current drawing.
    /// </summary>
    public void ZoomExtents()
    {
        ZoomHelper.ZoomExtents();
    }

    /// <summary>
    /// Checks if the specified drawing is currently active.
    /// </summary>
    /// <param name="drawingId">Drawing ID to check</param>
    /// <returns>True if drawing is active, false otherwise</returns>
    public bool IsDrawingActive(Guid drawingId)
    {
        return GetActiveDrawingId() == drawingId;
    }

    /// <summary>
    /// Gets the ID of the currently active drawing.
    /// </summary>
    /// <returns>Active drawing ID, or Guid.Empty if no drawing is active</returns>
    public Guid GetActiveDrawingId()
    {
        try
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc?.Database == null)
                return Guid.Empty;

            // The drawing id is the database's FingerprintGuid. If it cannot be parsed, Guid.Empty
            // is returned. IsDrawingActive(Guid.Empty) is then true for such a drawing, and also
            // when no document is open.
            string fingerprintGuid = doc.Database.FingerprintGuid;
            if (Guid.TryParse(fingerprintGuid, out var guid))
            {
                return guid;
            }

            return Guid.Empty;
        }
        catch
        {
            return Guid.Empty;
        }
    }
}
