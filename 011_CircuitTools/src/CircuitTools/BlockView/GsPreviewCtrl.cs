/*
 * Draws AutoCAD block definitions through the graphics system in two ways: a WinForms control
 * hosting an on-screen device bound to its window handle, and a static off-screen renderer
 * returning BMP bytes. The control must be attached first, which creates the manager, device, view
 * and model once; ShowBlock then clears the view, adds a block and zooms to it, while painting and
 * resizing refresh the view or device. RenderBlockImage builds a temporary off-screen device,
 * inserts a temporary reference into model space, snapshots it, erases it and releases the
 * graphics objects. Graphics work is skipped while IsGraphicsSuppressed reports design mode.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Runtime;
using zalrora.Helpers;
using SytaRa.Logging;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Exception = System.Exception;
using View = Autodesk.AutoCAD.GraphicsSystem.View;

namespace CircuitTools.BlockView;

/// <summary>
/// Summary description for GsPreviewCtrl.
/// </summary>
public class GsPreviewCtrl : System.Windows.Forms.Control
{
    private Database m_Db;
    /// <summary>
    /// Device, manager, model and view are created together on the first Attach and released
    /// together in Clean; null means not attached or already cleaned.
    /// </summary>
    private Device m_pDev;
    private Manager m_pGsMan;
    private Model m_pModel;
    private View m_pView;


    public GsPreviewCtrl()
    {
    }

    /// <summary>
    /// When this returns true, refreshing, erasing, resizing and releasing the graphics objects are
    /// all skipped.
    /// </summary>
    internal static bool IsGraphicsSuppressed()
    {
        return StartupChecks.IsInDesignMode(null);
    }

    //方式1: 直接利用GS Device 来实现
    internal void ShowBlock(Database db, string blockName)
    {
        // Needs Attach to have run, because m_pView and m_pModel are used by the Add below;
        // clearing first leaves only the new block in the view.
        EraseAll();

        using (var tr = db.TransactionManager.StartTransaction())
        {
            try
            {
#pragma warning disable CA1416 // 验证平台兼容性
                var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                using (var bTR =(tr.GetObject(bt[blockName], OpenMode.ForRead)) as BlockTableRecord)
                {
                    // The block definition itself is the drawable; the reference created next only
                    // supplies extents.
                    m_pView.Add(bTR, m_pModel);

                    // The reference at the origin is never appended to the database; it is
                    // measured and then disposed.
                    var br = new BlockReference(new Point3d(), bTR.ObjectId);
                    br.SetDatabaseDefaults(db);
                    Extents3d extents = new Extents3d();

                    // 使用 try-catch 来保护
                    try
                    {
                        // Bounds is read first, so if the best-fit call throws, extents keeps that
                        // value or the empty default, and the zoom still runs.
                        extents = br.Bounds ?? new Extents3d();
                        extents = br.GeometryExtentsBestFit();
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(ex, string.Empty, "30748.1.36.window-block.preview", "CGsPreview.cs", 163);
                    }

                    m_pView.ZoomExtents(extents.MinPoint, extents.MaxPoint);
                    br.Dispose();
                }
#pragma warning restore CA1416 // 验证平台兼容性
                tr.Commit();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(ex, string.Empty, "30748.1.36.window-block.preview", "CGsPreview.cs", 177);
                tr.Abort();
            }
        }

        // The refresh runs after the transaction ends, whether it committed or aborted.
        UpdateModel();
    }

    #region GsPreview - BMP

    /// <summary>
    /// 创建预览图像
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="blockName"></param>
    /// <param name="PreViewImageSize"></param>
    /// <returns></returns>
    internal static byte[] RenderBlock(Document doc, string blockName, int PreViewImageSize)
    {
        return RenderBlockImage(doc, doc.Database, blockName, PreViewImageSize);
    }

    /// <summary>
    /// 创建预览图像
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="db"></param>
    /// <param name="blockName"></param>
    /// <param name="PreViewImageSize"></param>
    /// <returns></returns>
    internal static byte[] RenderBlockImage(Document doc, Database db, string blockName, int PreViewImageSize)
    {
        try
        {
            // The lock covers the whole render, including the write to model space below.
            using var docLock = doc.LockDocument();
            Device pDev = null;
            byte[] PreViewImageData = null;

            GraphicsManager gsm = doc.GraphicsManager;

            // The kernel needs the "3DDrawing" capability, the same as the on-screen device in
            // UpdateModel.
            var Librequires = new KernelDescriptor();
            Librequires.addRequirement(Autodesk.AutoCAD.UniqueString.Intern("3DDrawing"));

            var gk = Manager.AcquireGraphicsKernel(Librequires);

            // This device is not tied to a window; OnSize makes it square, for example 128 gives a
            // 128 by 128 pixel image.
            pDev = gsm.CreateAutoCADOffScreenDevice(gk);

            pDev.OnSize(new System.Drawing.Size(PreViewImageSize, PreViewImageSize));

            pDev.DeviceRenderType = RendererType.kDefault;

            pDev.BackgroundColor = System.Drawing.Color.Black;

            View pView = new View();
            pView.VisualStyle = new VisualStyle(VisualStyleType.kBasic);

            var pModel = gsm.CreateAutoCADModel(gk);
            pDev.Add(pView);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Model space is opened for write because the temporary reference is appended
                    // there before it is measured and drawn.
                    var mspace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    // For an unknown block name nothing is drawn and PreViewImageData stays null,
                    // so the caller gets null rather than an empty array.
                    if (bt != null && bt.Has(blockName))
                    {
                        ObjectId bIdR = bt[blockName];
                        // 读取这个块定义
                        var bTblR = tr.GetObject(bIdR, OpenMode.ForRead) as BlockTableRecord;

                        if (bTblR != null)
                        {
                            var br = new BlockReference(new Point3d(), bIdR);
                            //增加到block中
                            mspace.AppendEntity(br);
                            tr.AddNewlyCreatedDBObject(br, true);
                            br.SetDatabaseDefaults(db);

                            // Runs before the extents are measured and before the reference is
                            // added to the view.
                            BlockReferenceSetup.ApplyBlockAttributes(ref bTblR, tr, ref br);
                            Extents3d extents = new Extents3d();
                            try
                            {
                                extents = br.Bounds ?? new Extents3d();
                                extents = br.GeometryExtentsBestFit();
                            }
                            catch (Exception ex)
                            {
                                ErrorLogger.LogException(ex, string.Empty, "30748.1.36.window-block.preview", "CGsPreview.cs", 337);
                            }

                            pView.Add(br, pModel);
                            pView.ZoomExtents(extents.MinPoint, extents.MaxPoint);

                            // Invalidate followed by Update forces a redraw, so the snapshot shows
                            // the zoomed reference.
                            pView.Invalidate();
                            pView.Update();
                            PreViewImageData = GetBitmapData(pView, PreViewImageSize);

                            // Erasing after the snapshot means the commit leaves no extra entity
                            // in model space.
                            br.Erase(true);
                            br.Dispose();
                        }
                    }

                    tr.Commit();
                }
                catch(Exception ex)
                {
                    ErrorLogger.LogException(ex, string.Empty, "30748.1.36.window-block.preview", "CGsPreview.cs", 361);
                    // The abort discards the appended reference; whatever image data was already
                    // captured is still returned.
                    tr.Abort();
                }
            }
            // Release order: detach the view from the device, erase and dispose the view, then the
            // model, then the device. This step is reached only if no exception escaped above.
            if (!IsGraphicsSuppressed()) { if (null != pDev) { pDev.Erase(pView); } if (null != pView) { pView.EraseAll(); pView.Dispose(); pView = null; } if (null != gsm) { if (null != pModel) { pModel.Dispose(); pModel = null; } if (null != pDev) { pDev.Dispose(); pDev = null; } gsm = null; } }
            return PreViewImageData;
        }
        catch (Exception ex)
        {
            ErrorLogger.LogException(ex, string.Empty, "30748.1.36.window-block.preview", "CGsPreview.cs", 402);
            // The outer failure path shows the full exception text in a message box and returns an
            // empty array, unlike the null returned for a missing block.
            WindowHelper.ShowMessageBox(ex.ToString());
            return Array.Empty<byte>();
        }
    }


    /// <summary>
    /// 方案1. 主程序中 1.由GS Preview 返回位图,然后给Ctrl
    /// 方案2. 由Ctrl进行Gs Preview 调用
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="db"></param>
    internal void Attach(Document doc, Database db)
    {
        // Creates the graphics objects on the first call only, then redraws the view.
        UpdateModel(doc, db);
        UpdateModel();
    }
    #region GsPreview - BMP
    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        // Every WinForms paint redraws the graphics view, once attached.
        UpdateModel();
    }

    #endregion


    /// <summary>
    /// 不重载
    /// </summary>
    /// <param name="e"></param>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        IsGraphicsSuppressed();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (!IsGraphicsSuppressed())
        {
            if (null != m_pDev)
            {
                // Keeps the device the same size as the control after every resize, once attached.
                m_pDev.OnSize(Size);
            }
        }
    }

    #endregion


    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Graphics objects are released only on an explicit Dispose, not from a finalizer.
            if (!IsGraphicsSuppressed())
            {
                Clean();
            }
        }
        base.Dispose(disposing);
    }

    private void UpdateModel(Document doc, Database db)
    {
        m_Db = db;

        // A null manager means not yet set up, so repeated Attach calls reuse the existing objects
        // and only update m_Db.
        if (null == m_pGsMan)
        {
            m_pGsMan = doc.GraphicsManager;

            var Librequires = new KernelDescriptor();
            Librequires.addRequirement(Autodesk.AutoCAD.UniqueString.Intern("3DDrawing"));

            var gk = Manager.AcquireGraphicsKernel(Librequires);

            // Reading Handle creates the control's window if it does not exist yet, so the device
            // always has a window to draw into.
            m_pDev = m_pGsMan.CreateAutoCADDevice(gk, Handle);
            m_pDev.OnSize(Size);


            m_pView = new View();
            m_pModel = m_pGsMan.CreateAutoCADModel(gk);

            m_pDev.Add(m_pView);
        }
    }

    
    private void UpdateModel()
    {
        if (!IsGraphicsSuppressed())
        {
            Invalidate();
        }
    }

    /// <summary>
    /// Hides Control.Invalidate() within this class: it redraws the graphics view directly instead
    /// of queuing a WinForms repaint, and does nothing before Attach.
    /// </summary>
    private void Invalidate()
    {
        if (null != m_pView)
        {
            m_pView.Invalidate();
            m_pView.Update();
        }
    }

    private void EraseAll()
    {
        if (!IsGraphicsSuppressed())
        {
            DoErase();
        }
    }

    private void DoErase()
    {
        if (null != m_pView)
        {
            m_pView.EraseAll();
        }
    }


    /// <summary>
    /// Clears the manager reference last, so a later Attach builds a fresh device, view and model.
    /// </summary>
    private void Clean()
    {
        if (!IsGraphicsSuppressed())
        {
            if (null != m_pDev)
            {
                m_pDev.Erase(m_pView);
            }
            if (null != m_pView)
            {
                m_pView.EraseAll();
                m_pView.Dispose();
                m_pView = null;
            }
            if (null != m_pGsMan)
            {
                if (null != m_pModel)
                {
                    m_pModel.Dispose();
                    m_pModel = null;
                }

                if (null != m_pDev)
                {
                    m_pDev.Dispose();
                    m_pDev = null;
                }

                m_pGsMan = null;
            }
        }
    }

    #region aux


    private static byte[] GetBitmapData(View pview, int pbSize)
    {
        // The capture rectangle starts at the top-left corner and uses the same square size as the
        // off-screen device.
        System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, pbSize, pbSize);

#pragma warning disable CA1416 // 验证平台兼容性
        using (var bmp = pview.GetSnapshot(rect))
        {
            var stream = new MemoryStream();
            try
            {
                ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();

                EncoderParameters parameters = new EncoderParameters(1);

                parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L); //自定义是否失真

                // The returned bytes are a complete BMP file, header included, copied out of the
                // memory stream.
                bmp.Save(stream, ImageFormat.Bmp);

                return stream.ToArray();
            }
            finally
            {

                stream.Close();
            }
        }

#pragma warning restore CA1416 // 验证平台兼容性
    }

    #endregion
}
