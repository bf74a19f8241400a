/*
 * Lets the user drag a table to a picked point. Jig creates the jig and runs an editor drag. The
 * constructor maps the table from the current UCS to world coordinates, Sampler stores each new
 * point and Update moves the table there. Errors in either callback are logged and end the update
 * or the drag, and Jig returns false on cancellation or failure.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Windows.Forms;

namespace CircuitTools.Jigs
{
    public class TableInsertJig : EntityJig
    {
        /// <summary>
        /// Last sampled point, starting at the origin; Update copies it to the table's position.
        /// </summary>
        private Point3d mLocation = new Point3d(0, 0, 0);
        public TableInsertJig(Table table) : base(table)
        {
            table.TransformBy(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem);
        }

        protected override bool Update()
        {
            try
            {
                var table = Entity as Table;
                // A jig entity that is not a Table is left unchanged and reported as not updated.
                if (table == null)
                {
                    return false;
                }

                table.Position = mLocation;
                return true;
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, "Error: " + ex.ToString(), "BlockRotationJig.cs", "TableInsertJig.cs");
                return false;
            }
        }
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            try
            {
                JigPromptPointOptions JigPrompt = new JigPromptPointOptions("Bir nokta seçiniz");

                JigPrompt.UserInputControls = UserInputControls.NullResponseAccepted |
                    UserInputControls.Accept3dCoordinates | UserInputControls.GovernedByUCSDetect |
                    UserInputControls.UseBasePointElevation;
                var rotation = prompts.AcquirePoint(JigPrompt);

                // Only Cancel ends the drag; other statuses fall through to the point comparison.
                if (rotation.Status == PromptStatus.Cancel)
                    return SamplerStatus.Cancel;

                // A point within 0.0001 of the last one returns NoChange, so Update is skipped.
                var difference = rotation.Value.IsEqualTo(mLocation, new Tolerance(0.0001, 0.0001));
                if (difference)
                {
                    return SamplerStatus.NoChange;
                }
                else
                {
                    mLocation = rotation.Value;
                    return SamplerStatus.OK;
                }
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, "Error: " + ex.ToString(), "VisualDevelopmentAssistantContract", "BlockRotationJig.cs");
                return SamplerStatus.Cancel;
            }
        }

        public static bool Jig(Table table)
        {
            try
            {
                Editor docEd = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                TableInsertJig myJig = new TableInsertJig(table);
                // True only when the drag ends with OK.
                return docEd.Drag(myJig).Status == PromptStatus.OK;
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, "Error: " + ex.ToString(), "VisualDevelopmentAssistantContract", "TableInsertJig.cs");
                return false;
            }
        }
    }
}
