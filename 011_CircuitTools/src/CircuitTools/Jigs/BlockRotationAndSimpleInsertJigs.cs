/*
 * Two AutoCAD entity jigs let the user drag a block reference: one rotates it about its insertion
 * point and re-places its attributes, the other moves it to a picked point. In each, the editor
 * calls Sampler to read input into a field and, when Sampler returns OK, calls Update to apply
 * that field to the block and to each attribute reference in the supplied dictionary, which pairs
 * each reference with its definition. Both constructors first transform the block by the current
 * UCS matrix, so a position given in UCS terms ends up in world coordinates. Update writes to the
 * attribute references, so they must be usable in the caller's open transaction.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;

namespace CircuitTools.Jigs
{
    public class BlockRotationJig : EntityJig
    {
        /// <summary>
        /// Insertion point taken once at construction; the angle prompt measures from it.
        /// </summary>
        private Point3d mLocation = new Point3d(0, 0, 0);
        /// <summary>
        /// Angle from the prompt, in radians, added to OriginalRotation; it starts at zero.
        /// </summary>
        private double addtionalRotation;
        private Transaction transaction;
        private double OriginalRotation;
        /// <summary>
        /// Block extents at its original rotation, measured once; Update rotates a copy of them on
        /// each pass instead of measuring the block again.
        /// </summary>
        private Extents3d geometryExtIs = new Extents3d();
        /// <summary>
        /// Each attribute reference paired with the definition it is re-placed from.
        /// </summary>
        private Dictionary<AttributeReference, AttributeDefinition> dictAttref;

        public BlockRotationJig(BlockReference ent, Dictionary<AttributeReference, AttributeDefinition> dict, Transaction transaction) : base(ent)
        {
            ent.TransformBy(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem);
            OriginalRotation = ent.Rotation;
            dictAttref = dict;
            mLocation = ent.Position;
            this.transaction = transaction;

            // If Bounds is null the default extents are used; the best-fit extents then replace
            // them, and if that call throws, the Bounds value is kept and the error is logged.
            var bnd = new Extents3d();

            try
            {
                bnd = ent.Bounds.GetValueOrDefault();
                bnd = ent.GeometryExtentsBestFit();
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty, "BlockRotationJig.cs", "BlockRotationJig.cs");
            }

            geometryExtIs = bnd;
        }

        protected override bool Update()
        {
            try
            {
                var blockRef = Entity as BlockReference;
                // Sampler stores the prompt value as an offset, so with an original rotation of
                // 0.5 rad and input 1.0 the block ends at 1.5 rad.
                var curAngle = OriginalRotation + addtionalRotation;

                // An unchanged angle skips all attribute work.
                if (blockRef.Rotation == curAngle)
                    return true;
                blockRef.Rotation = curAngle;

                foreach (var pair in dictAttref)
                {
                    // Height, justification and position writes need write access, so references
                    // opened for read are upgraded here, including the multiline text of multiline
                    // attributes.
                    if (!pair.Key.IsWriteEnabled)
                        pair.Key.UpgradeOpen();

                    if (pair.Key.IsMTextAttribute)
                        if (!pair.Key.MTextAttribute.IsWriteEnabled)
                            pair.Key.MTextAttribute.UpgradeOpen();

                    // Extents3d is a struct, so this copy is rotated on each pass while the stored
                    // extents stay at the original angle; rotating the field itself would compound
                    // the angle.
                    var ex = geometryExtIs;

                    // Rotates about the block's insertion point by the angle added to the original
                    // rotation, because the stored extents are already at the original rotation.
                    var rotationMatrix = Matrix3d.Rotation(blockRef.Rotation - OriginalRotation, blockRef.Normal, blockRef.Position);
                    ex.TransformBy(rotationMatrix);

                    var generalSettings = zalrora.Settings.SettingsHelper.CurrentProjectSettings;
                    // Tags starting with h, in any case, get a height from the settings, and four
                    // exact tags are also moved beside the rotated extents; other h tags only
                    // change height.
                    if (pair.Key.Tag.ToLower().StartsWith("h".ToLower()))
                    {
                        // Base height is scaled by the absolute X scale when the setting is on;
                        // for example 2.5 with an X scale of -2 gives 5.
                        var newAttHeight = generalSettings.GetScaledAttributeHeight() * (generalSettings.MultiplyTextHeightByBlockScale ? Math.Abs(blockRef.ScaleFactors.X) : 1);

                        if (zalrora.Settings.SettingsHelper.CurrentProjectSettings.ApplyDimscaleToAttributeHeight)
                        {
                            // A zero or negative Dimscale leaves the height unscaled.
                            if (blockRef.Database.Dimscale > 0)
                                newAttHeight *= blockRef.Database.Dimscale;
                        }

                        // A non-positive result keeps the attribute's current height.
                        if (newAttHeight > 0)
                            pair.Key.Height = newAttHeight;

                        // Middle-left anchor half a height right of and half a height below the
                        // corner at max X and min Y; with height 2 it lands at (maxX+1, minY-1,
                        // 0). The alignment point is moved onto it and rotation set to 0, so the
                        // text stays horizontal whatever the block angle.
                        if (pair.Key.Tag.ToLower() == "hl")
                        {
                            pair.Key.Justify = AttachmentPoint.MiddleLeft;
                            pair.Key.UpdateMTextAttribute();
                            var minPointRot = new Point3d(ex.MaxPoint.X, ex.MinPoint.Y, 0);
                            var midLeftPointRot = minPointRot.Add(new Vector3d(newAttHeight * 0.5, -1 * newAttHeight * 0.5, 0));

                            var midLeftPointAttOld = pair.Key.AlignmentPoint;

                            var columnMatrix = Matrix3d.Displacement(midLeftPointAttOld.GetVectorTo(midLeftPointRot));

                            pair.Key.TransformBy(columnMatrix);
                            pair.Key.Rotation = 0;
                        }
                        // Top-right anchor at (maxX + h/2, maxY + h/2, 0), again kept horizontal.
                        if (pair.Key.Tag.ToLower() == "hr")
                        {
                            pair.Key.Justify = AttachmentPoint.TopRight;
                            pair.Key.UpdateMTextAttribute();
                            var maxPointRot = new Point3d(ex.MaxPoint.X, ex.MaxPoint.Y, 0);
                            var topRightPointRot = maxPointRot.Add(new Vector3d(newAttHeight * 0.5, newAttHeight * 0.5, 0));

                            var midTopPointAttOld = pair.Key.AlignmentPoint;

                            var columnMatrix = Matrix3d.Displacement(midTopPointAttOld.GetVectorTo(topRightPointRot));

                            pair.Key.TransformBy(columnMatrix);
                            pair.Key.Rotation = 0;
                        }
                        // Bottom-right anchor at (minX - h/2, maxY + h/2, 0).
                        if (pair.Key.Tag.ToLower() == "hl2")
                        {
                            pair.Key.Justify = AttachmentPoint.BottomRight;
                            pair.Key.UpdateMTextAttribute();
                            var minPointRot = new Point3d(ex.MinPoint.X, ex.MaxPoint.Y, 0);
                            var bottomRightPointRot = minPointRot.Add(new Vector3d(-1 * newAttHeight * 0.5, newAttHeight * 0.5, 0));

                            var midTopPointAttOld = pair.Key.AlignmentPoint;

                            var columnMatrix = Matrix3d.Displacement(midTopPointAttOld.GetVectorTo(bottomRightPointRot));

                            pair.Key.TransformBy(columnMatrix);
                            pair.Key.Rotation = 0;
                        }
                        // Bottom-left anchor at (minX - h/2, minY - h/2, 0).
                        if (pair.Key.Tag.ToLower() == "hr2")
                        {
                            pair.Key.Justify = AttachmentPoint.BottomLeft;
                            pair.Key.UpdateMTextAttribute();
                            var minPointRot = new Point3d(ex.MinPoint.X, ex.MinPoint.Y, 0);
                            var bottomLeftPointRot = minPointRot.Add(new Vector3d(-1 * newAttHeight * 0.5, -1 * newAttHeight * 0.5, 0));
                            var bottomLeftPointAttOld = pair.Key.AlignmentPoint;

                            var columnMatrix = Matrix3d.Displacement(bottomLeftPointAttOld.GetVectorTo(bottomLeftPointRot));

                            pair.Key.TransformBy(columnMatrix);
                            pair.Key.Rotation = 0;
                        }
                    }
                    else
                    {
                        // Attributes without an h tag follow the block's full transform, so they
                        // rotate with it.
                        pair.Key.SetAttributeFromBlock(pair.Value, blockRef.BlockTransform);
                    }

                    // Multiline attributes are refreshed after their height or position changes.
                    if (pair.Key.IsMTextAttribute)
                    {
                        pair.Key.UpdateMTextAttribute();
                    }
                }
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty, "BlockRotationJig.cs", "BlockRotationJig.cs");
            }

            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptAngleOptions JigPrompt = new JigPromptAngleOptions("Dönme açısını giriniz");

            // The angle is measured about the insertion point; ortho mode constrains it and
            // pressing Enter is accepted.
            JigPrompt.BasePoint = mLocation;
            JigPrompt.UseBasePoint = true;
            JigPrompt.DefaultValue = 0;
            JigPrompt.UserInputControls = UserInputControls.GovernedByOrthoMode | UserInputControls.NullResponseAccepted | UserInputControls.GovernedByUCSDetect;
            var rotation = prompts.AcquireAngle(JigPrompt);

            if (rotation.Status == PromptStatus.Cancel)
                return SamplerStatus.Cancel;
            // Pressing Enter without an angle also ends the jig as cancelled.
            if (rotation.Status == PromptStatus.None)
                return SamplerStatus.Cancel;

            var difference = Math.Abs(rotation.Value - addtionalRotation);
            // Changes under 0.0001 rad return NoChange, so Update is not run again.
            if (difference < 0.0001)
            {
                return SamplerStatus.NoChange;
            }
            else
            {
                addtionalRotation = rotation.Value;
                return SamplerStatus.OK;
            }
        }
    }

    /// <summary>
    /// Moves a block to a picked point, carrying its attributes with it.
    /// </summary>
    public class SimpleBlockInsertJig : EntityJig
    {
        /// <summary>
        /// Last sampled point; Update copies it to the block's position.
        /// </summary>
        private Point3d mLocation = new Point3d(0, 0, 0);
        Dictionary<AttributeReference, AttributeDefinition> dictAttref;
        public int CurJigFactorNumber = 1;

        public SimpleBlockInsertJig(BlockReference ent, Dictionary<AttributeReference, AttributeDefinition> dict) : base(ent)
        {
            ent.TransformBy(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem);
            dictAttref = dict;
        }

        protected override bool Update()
        {
            try
            {
                var blockRefTemp = Entity as BlockReference;
                // Each attribute is rebuilt from its definition through the new block transform,
                // so it moves with the block.
                blockRefTemp.Position = mLocation;

                foreach (var pair in dictAttref)
                {
                    pair.Key.SetAttributeFromBlock(pair.Value, blockRefTemp.BlockTransform);
                }
            }
            catch (Exception ex)
            {
                SytaRa.Logging.ErrorLogger.LogException(ex, string.Empty, "BlockRotationJig.cs", "SimpleBlockInsertJig.cs");
            }

            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions JigPrompt = new JigPromptPointOptions("Bir nokta seçiniz");

            JigPrompt.UserInputControls = UserInputControls.NullResponseAccepted |
 UserInputControls.Accept3dCoordinates | UserInputControls.GovernedByUCSDetect |
 UserInputControls.UseBasePointElevation;
            var rotation = prompts.AcquirePoint(JigPrompt);

            // Only Cancel ends the drag here; a point within 0.0001 of the last one returns
            // NoChange.
            if (rotation.Status == PromptStatus.Cancel)
                return SamplerStatus.Cancel;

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

        /// <summary>
        /// Runs an editor drag with a BlockInsertJig built from the block and dictionary, and
        /// returns true only when the drag ends with OK; any exception gives false.
        /// </summary>
        public static bool Jig(BlockReference ent, Dictionary<AttributeReference, AttributeDefinition> dict, Transaction transaction)
        {
            try
            {
                Editor docEd = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                BlockInsertJig myJig = new BlockInsertJig(ent, dict);
                return docEd.Drag(myJig).Status == PromptStatus.OK;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
