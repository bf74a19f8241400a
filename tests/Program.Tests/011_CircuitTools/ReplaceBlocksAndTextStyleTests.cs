/*
 * Drives the block replacement steps of the replace command and the default text style command
 * against databases built in memory. Replace builds a drawing with an OLD and a NEW block, places
 * a reference to each, and then calls the command's property copy and attribute step. It sets the
 * project settings those steps read for the duration of the calls. The transaction it returns is
 * still open, so the tests can read the replacement's attributes before disposing it.
 */
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CircuitTools;
using CircuitTools.Initialization;
using Xunit;
using zalrora.Enums;
using zalrora.Settings;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

/// <summary>
/// Shares the AutoCAD document manager with the other tests of this collection, so they do not run
/// in parallel.
/// </summary>
[Collection("AutoCAD documents")]
public class ReplaceBlocksAndTextStyleTests
{
    /// <summary>
    /// atreplace_blockrefs behind its check and block picker: the new reference takes the picked
    /// block, the original's rotation, the configured scale times DIMSCALE, and the new block's attributes.
    /// </summary>
    [Fact]
    public void Replacement_keeps_rotation_scales_by_dimscale_and_takes_the_new_blocks_attributes()
    {
        // The expected scale is the configured 2 times the drawing's DIMSCALE of 48, giving a
        // uniform 96. The rotation 0.5 is copied from the original reference.
        var (_, replacement, read) = Replace(new ProjectSettings { BlockRotation = BlockRotationMode.SameAsOriginal, ReplaceBlockScale = 2, UseDimScale = true });
        // The transaction was never committed; disposing it here ends the test's drawing.
        using (read)
        {
            Assert.Equal(0.5, replacement.Rotation, 9);
            Assert.Equal(new Scale3d(96), replacement.ScaleFactors);
            // The one attribute comes from the NEW definition's AttributeDefinition: tag ADDR with
            // its default text 001.
            var attribute = (AttributeReference)read.GetObject(Assert.Single(replacement.AttributeCollection.Cast<ObjectId>()), OpenMode.ForRead);
            Assert.Equal(("ADDR", "001"), (attribute.Tag, attribute.TextString));
            Assert.Equal("NEW", replacement.Name);
        }
    }

    /// <summary>With no configured scale the original's factors stay; SetToZero drops the rotation.</summary>
    [Fact]
    public void Replacement_without_a_scale_keeps_the_originals_factors_and_set_to_zero_drops_the_rotation()
    {
        // A ReplaceBlockScale of 0 leaves the original's factors (3, 2, 1). SetToZero sets the
        // rotation to 0 instead of copying 0.5.
        var (original, replacement, read) = Replace(new ProjectSettings { BlockRotation = BlockRotationMode.SetToZero, ReplaceBlockScale = 0 });
        using (read)
        {
            Assert.Equal(0, replacement.Rotation);
            Assert.Equal(original.ScaleFactors, replacement.ScaleFactors);
        }
    }

    /// <summary>atset_default_textstyle behind its check: the text style current for new text becomes Standard.</summary>
    [Fact]
    public void Default_text_style_becomes_current()
    {
        // Adopting a new database gives the command an active document. TEXTSTYLE is set to
        // another name first, so the change to Standard can be seen.
        CoreApplication.DocumentManager.Adopt(new Database(true, false), "styles.dwg");
        CoreApplication.SetSystemVariable("TEXTSTYLE", "NOTES");

        ReportPlaceholder.SetDefaultTextStyle();

        Assert.Equal("Standard", CoreApplication.GetSystemVariable("TEXTSTYLE"));
    }

    /// <summary>The command's replacement steps: the new reference at the old position, its properties copied, its attributes applied.</summary>
    private static (BlockReference, BlockReference, Transaction) Replace(ProjectSettings settings)
    {
        // CurrentProjectSettings is shared static state. It is restored in the finally block,
        // which runs when Replace returns, so the settings only apply while the copy and attribute
        // steps run.
        var saved = SettingsHelper.CurrentProjectSettings;
        SettingsHelper.CurrentProjectSettings = settings;
        try
        {
            // DIMSCALE 48 is the factor that UseDimScale multiplies into the configured scale.
            var db = new Database(true, false) { Dimscale = 48 };
            var tr = db.TransactionManager.StartTransaction();
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            // Adds a block definition and registers it with the transaction. Only NEW carries an
            // attribute definition, so any attribute on the replacement can only come from the new
            // block.
            ObjectId Define(string name)
            {
                var record = new BlockTableRecord { Name = name };
                var id = blocks.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
                if (name == "NEW")
                    record.AppendEntity(new AttributeDefinition(Point3d.Origin, "001", "ADDR", "Address", ObjectId.Null));
                return id;
            }
            var original = new BlockReference(new Point3d(4, 5, 0), Define("OLD")) { Rotation = 0.5, ScaleFactors = new Scale3d(3, 2, 1) };
            space.AppendEntity(original);
            var newId = Define("NEW");
            var definition = (BlockTableRecord)tr.GetObject(newId, OpenMode.ForRead);
            var replacement = new BlockReference(original.Position, newId);
            space.AppendEntity(replacement);
            tr.AddNewlyCreatedDBObject(replacement, true);
            var args = new object[] { original, replacement };
            // CopyBlockProperties is private and static, so it is reached by reflection. The
            // argument order is original, then replacement.
            typeof(Commands).GetMethod("CopyBlockProperties", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
            BlockReferenceSetup.ApplyBlockAttributes(ref definition, tr, ref replacement);
            // The transaction is handed back open. The caller's using block disposes it.
            return (original, replacement, tr);
        }
        finally
        {
            SettingsHelper.CurrentProjectSettings = saved;
        }
    }
}
