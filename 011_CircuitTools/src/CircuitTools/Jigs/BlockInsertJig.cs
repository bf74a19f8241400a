/*
 * Places a block reference interactively: the editor drags the reference to follow the cursor, and
 * its attribute references are re-derived from their definitions on each move. When the drag
 * succeeds and the project settings ask for it, a rotation jig runs afterwards. Sampler stores the
 * cursor point in a field and Update reads it, so AutoCAD calls them in that order. Attributes
 * whose tag starts with the free-attribute prefix get special treatment: they keep their text, get
 * a height from project settings, and are snapped to a corner of the block's rotated extents
 * according to the tag suffix.
 */
namespace CircuitTools.Jigs
{
    using System.Collections.Generic;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using zalrora.Settings;
    using SytaRa.Logging;

    /// <summary>
    /// Jig for a blockreference
    /// </summary>
    public class BlockInsertJig : EntityJig
    {
        /// <summary>
        /// Maps each attribute reference on the jigged block to the definition it is refreshed from
        /// on every update.
        /// </summary>
        private Dictionary<AttributeReference, AttributeDefinition> dattr;

        /// <summary>
        /// Gets or sets the current jig factor number.
        /// </summary>
        public int CurJigFactorNumber = 1;
        /// <summary>
        /// Last accepted cursor point; Update copies it into the block's Position.
        /// </summary>
        private Point3d pos = new Point3d(0.0, 0.0, 0.0);

        /// <summary>
        /// Initializes a new instance of the <see cref="BlockInsertJig"/> class.
        /// </summary>
        public BlockInsertJig(BlockReference ent, Dictionary<AttributeReference, AttributeDefinition> dict)
            : base(ent)
        {
            // The block is first transformed by the current UCS, so its orientation follows the
            // user coordinate system; later updates only overwrite Position.
            base.Entity.TransformBy(Application.DocumentManager.MdiActiveDocument.Editor.CurrentUserCoordinateSystem);
            this.dattr = dict;
        }

        /// <summary>
        /// Updates the jig.
        /// </summary>
        protected override bool Update()
        {
            // Any exception in the update is logged and swallowed, so the drag continues and
            // Update still returns true.
            try
            {
                var blockRef = this.Entity as BlockReference;
                blockRef.Position = this.pos;

                // Update all attribute positions and texts
                foreach (var item in this.dattr)
                {
                    // Attribute references may arrive opened for read; writing to them below needs
                    // write access.
                    if (!item.Key.IsWriteEnabled)
                    {
                        item.Key.UpgradeOpen();
                    }

                    // The current text is captured before SetAttributeFromBlock, which re-applies
                    // the definition's properties and can overwrite what the reference shows.
                    string stAttributeText = null;
                    if (item.Key.IsMTextAttribute)
                    {
                        stAttributeText = item.Key.MTextAttribute.Contents;
                    }
                    else
                    {
                        stAttributeText = item.Key.TextString;
                    }

                    // Re-derives position, orientation and properties of the attribute from its
                    // definition using the block's current transform, so attributes move with the
                    // block.
                    item.Key.SetAttributeFromBlock(item.Value, blockRef.BlockTransform);

                    // for bks_att_m text was being resized to blocks height, need to keep old text
                    if (item.Key.Tag.ToLower().StartsWith(Consts.ContainerBlocks.FreeAttributePrefix.ToLower()))
                    {
                        // Free-prefixed attributes get their saved text back, so user-entered
                        // content survives each cursor move.
                        item.Key.TextString = stAttributeText;
                    }

                    if (item.Key.IsMTextAttribute)
                    {
                        // Multiline attributes must be refreshed after their properties change, or
                        // the displayed MText stays stale.
                        item.Key.UpdateMTextAttribute();
                    }
                }

                // Reposition text attributes
                // the bks_att_m text changed justify when you call SetAttributeFromBlock method for first time, so call it second time
                foreach (var item in this.dattr)
                {
                    // The second pass repeats the write-enable checks because positioning and
                    // height changes below modify both the attribute and, for multiline ones, its
                    // MText object.
                    if (!item.Key.IsWriteEnabled)
                    {
                        item.Key.UpgradeOpen();
                    }

                    if (item.Key.IsMTextAttribute && !item.Key.MTextAttribute.IsWriteEnabled)
                    {
                        item.Key.MTextAttribute.UpgradeOpen();
                    }

                    // A default Extents3d stays in use if both extents calls below throw.
                    var ex = new Extents3d();
                    try
                    {
                        // From Teigha docs:
                        // The extents of a given entity expressed in its current coordinate system.
                        // This property is equivalent to the method Entity::GetGeomExtents.
                        ex = blockRef.Bounds.GetValueOrDefault();

                        // The best-fit geometric extents replace the Bounds value; if this call
                        // throws, ex keeps whatever Bounds returned.
                        ex = blockRef.GeometryExtentsBestFit();
                    }
                    catch (System.Exception exception)
                    {
                        ErrorLogger.LogException(exception, string.Empty);
                    }

                    // The extents are rotated about the insertion point by the block's rotation,
                    // so corner points follow a rotated block rather than its unrotated box.
                    ex.TransformBy(Matrix3d.Rotation(blockRef.Rotation, blockRef.Normal, blockRef.Position));

                    // Project settings are read on each pass, once per attribute.
                    var settings = SettingsHelper.CurrentProjectSettings;

                    // set text attrbute height
                    if (item.Key.Tag.ToLower().StartsWith(Consts.ContainerBlocks.FreeAttributePrefix.ToLower()))
                    {
                        // Calculate text attribute height with proper scaling
                        double scaled_height = settings.GetScaledAttributeHeight() * 
                            (settings.MultiplyTextHeightByBlockScale ? System.Math.Abs(blockRef.ScaleFactors.X) : 1);

                        // If ApplyDimscaleToAttributeHeight setting is enabled and dimscale is positive then apply dimscale
                        if (SettingsHelper.CurrentProjectSettings.ApplyDimscaleToAttributeHeight 
                            && blockRef.Database.Dimscale > 0)
                        {
                            // Example: a scaled attribute height of 2.5, a block X scale of -2
                            // with MultiplyTextHeightByBlockScale on gives 2.5 × 2 = 5; with
                            // ApplyDimscaleToAttributeHeight on and DIMSCALE 10 the result is 50.
                            scaled_height *= blockRef.Database.Dimscale;
                        }

                        // Apply the calculated height
                        if (scaled_height > 0)
                        {
                            // A zero or negative result leaves the height from the definition
                            // unchanged.
                            item.Key.Height = scaled_height;
                        }

                        if (item.Key.Tag.ToLower() == Consts.ContainerBlocks.FreeAttributePrefix.ToLower())
                        {
                            // The bare prefix tag is top-left justified and placed at the extents'
                            // lower-right corner (max X, min Y), moved half a text height right
                            // and down; with height 50, that is 25 in each direction.
                            item.Key.Justify = AttachmentPoint.TopLeft;
                            item.Key.UpdateMTextAttribute();

                            var maxPoint = ex.MaxPoint;
                            var minPoint = ex.MinPoint;
                            var innerMaxPoint = new Point3d(maxPoint.X, minPoint.Y, 0);
                            var innerCenterPoint = innerMaxPoint.Add(new Vector3d(scaled_height * 0.5, -scaled_height * 0.5, 0));
                            // The move is computed from the alignment point, which is the anchor
                            // once justification is not the default left.
                            var vector = item.Key.AlignmentPoint.GetVectorTo(innerCenterPoint);

                            var matMove = Matrix3d.Displacement(vector);
                            item.Key.TransformBy(matMove);
                            // Rotation is reset to 0 after the move, so these attributes stay
                            // horizontal whatever the block's rotation.
                            item.Key.Rotation = 0;
                        }

                        if (item.Key.Tag.ToLower() == (Consts.ContainerBlocks.FreeAttributePrefix + "ur").ToLower())
                        {
                            // For the "ur" suffix both points come from MaxPoint, so the anchor is
                            // the extents' upper-right corner, offset half a height right and up,
                            // with bottom-left justification.
                            item.Key.Justify = AttachmentPoint.BottomLeft;
                            item.Key.UpdateMTextAttribute();

                            var maxPoint = ex.MaxPoint;
                            var minPoint = ex.MaxPoint;
                            var innerMaxPoint = new Point3d(maxPoint.X, minPoint.Y, 0);
                            var innerCenterPoint = innerMaxPoint.Add(new Vector3d(scaled_height * 0.5, scaled_height * 0.5, 0));
                            var vector = item.Key.AlignmentPoint.GetVectorTo(innerCenterPoint);

                            var matMove = Matrix3d.Displacement(vector);
                            item.Key.TransformBy(matMove);
                            item.Key.Rotation = 0;
                        }

                        if (item.Key.Tag.ToLower() == (Consts.ContainerBlocks.FreeAttributePrefix + "dl").ToLower())
                        {
                            // For the "dl" suffix X comes from MinPoint and Y from MaxPoint,
                            // giving the upper-left corner, offset half a height left and up, with
                            // bottom-right justification.
                            item.Key.Justify = AttachmentPoint.BottomRight;
                            item.Key.UpdateMTextAttribute();

                            var maxPoint = ex.MinPoint;
                            var minPoint = ex.MaxPoint;
                            var innerMaxPoint = new Point3d(maxPoint.X, minPoint.Y, 0);

                            // dl
                            var innerCenterPoint = innerMaxPoint.Add(new Vector3d(-scaled_height * 0.5, scaled_height * 0.5, 0));
                            var vector = item.Key.AlignmentPoint.GetVectorTo(innerCenterPoint);

                            var matMove = Matrix3d.Displacement(vector);
                            item.Key.TransformBy(matMove);
                            item.Key.Rotation = 0;
                        }

                        if (item.Key.Tag.ToLower() == (Consts.ContainerBlocks.FreeAttributePrefix + "dr").ToLower())
                        {
                            // For the "dr" suffix both points come from MinPoint, giving the
                            // lower-left corner, offset half a height left and down, with
                            // top-right justification.
                            item.Key.Justify = AttachmentPoint.TopRight;
                            item.Key.UpdateMTextAttribute();

                            var maxPoint = ex.MinPoint;
                            var minPoint = ex.MinPoint;
                            var innerMaxPoint = new Point3d(maxPoint.X, minPoint.Y, 0);

                            // dr
                            var innerCenterPoint = innerMaxPoint.Add(new Vector3d(-scaled_height * 0.5, -scaled_height * 0.5, 0));
                            var vector = item.Key.AlignmentPoint.GetVectorTo(innerCenterPoint);

                            var matMove = Matrix3d.Displacement(vector);
                            item.Key.TransformBy(matMove);
                            item.Key.Rotation = 0;
                        }
                    }

                    // Every multiline attribute is refreshed again after the positioning changes
                    // so its display matches the final position and justification.
                    if (item.Key.IsMTextAttribute)
                    {
                        item.Key.UpdateMTextAttribute();
                    }
                }
            }
            catch (System.Exception exAll)
            {
                ErrorLogger.LogException(exAll, string.Empty);
            }

            // Returning true tells the drag that the entity changed and must be redrawn.
            return true;
        }

        /// <summary>
        /// Samples the mouse input during jigging.
        /// </summary>
        /// <param name="prompts">The jig prompts.</param>
        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            // The accepted input flags allow 3D points, an empty Enter response, UCS detection and
            // use of the base-point elevation.
            var jppo = new JigPromptPointOptions("\nEnter insertion point:")
            {
                UserInputControls = (UserInputControls.Accept3dCoordinates | UserInputControls.NullResponseAccepted | UserInputControls.GovernedByUCSDetect | UserInputControls.UseBasePointElevation)
            };

            // Now we perform the Drag, which is a more
            // complex Prompt, with our own too
            var prRes = prompts.AcquirePoint(jppo);

            if (prRes.Status == PromptStatus.Cancel)
            {
                // Escape ends the drag, and Drag then returns a cancelled status.
                return SamplerStatus.Cancel;
            }

            // Points within 0.0001 of the previous one count as unchanged, so Update is not called
            // for tiny cursor jitter.
            var ToleranceFor2dPointsComparison = new Tolerance(0.0001, 0.0001);
            if (prRes.Value.IsEqualTo(this.pos, ToleranceFor2dPointsComparison))
            {
                return SamplerStatus.NoChange;
            }
            else
            {
                // A new point is stored for Update to apply, and OK asks the drag to redraw.
                this.pos = prRes.Value;
                return SamplerStatus.OK;
            }
        }

        /// <summary>
        /// Entry point for a jig.
        /// </summary>
        /// <param name="ent">Entity to jig.</param>
        /// <param name="dict">Attribute dictionary to change.</param>
        /// <param name="transaction">Transaction.</param>
        public static bool Jig(BlockReference ent, Dictionary<AttributeReference, AttributeDefinition> dict, Transaction transaction)
        {
            try
            {
                // The jig always works against the active document's editor.
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;

                // Create our jig
                var jig = new BlockInsertJig(ent, dict);

                // Perform the jig
                var pr = ed.Drag(jig);

                // The rotation jig runs only after a successful placement and only when
                // RotateAfterInsert is enabled; it reuses the same block, attributes and
                // transaction.
                if (pr.Status == PromptStatus.OK && SettingsHelper.CurrentProjectSettings.RotateAfterInsert)
                {
                    var jigRotation = new BlockRotationJig(ent, dict, transaction);

                    pr = ed.Drag(jigRotation);
                }

                // The result is true only if placement and, where run, rotation both end with OK.
                return pr.Status == PromptStatus.OK;
            }
            catch
            {
                // Any exception during either drag is swallowed and reported as an unsuccessful
                // insert.
                return false;
            }
        }
    }
}
