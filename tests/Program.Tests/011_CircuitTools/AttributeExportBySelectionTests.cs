/*
 * Two plug-in checks. The first exercises the selection form of the attribute CSV export. It
 * builds two references of one DEV block, with ADDR values 1 and 2, then passes only the second
 * block's handle. The file must hold a header and exactly that block's row, beginning with its
 * handle and ending with its address. The second checks the built plug-in folder for the report
 * writer's assembly in a ReportWriter subfolder.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Program.Tests.CircuitToolsTests;

[Collection("AutoCAD documents")]
public class AttributeExportBySelectionTests
{
    [Fact]
    public void Attribute_export_by_selection_writes_the_picked_blocks_rows()
    {
        // atexattdatatocsv_bysel: the picked blocks come as their handles; two blocks of one definition, one picked.
        var db = new Database(true, false);
        CoreApplication.DocumentManager.Adopt(db, "picked-attributes.dwg");
        // Handles are collected as strings because that is the form in which the export receives
        // picked blocks.
        var handles = new List<string>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            var block = new BlockTableRecord { Name = "DEV" };
            var blockId = blocks.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);
            var space = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            foreach (var address in new[] { "1", "2" })
            {
                var reference = new BlockReference(Point3d.Origin, blockId);
                space.AppendEntity(reference);
                tr.AddNewlyCreatedDBObject(reference, true);
                reference.AttributeCollection.AppendAttribute(new AttributeReference { Tag = "ADDR", TextString = address });
                // The handle is read after AppendEntity, once the reference belongs to the
                // database and so has one.
                handles.Add(reference.Handle.ToString());
            }
            tr.Commit();
        }
        string path = Path.Combine(Path.GetTempPath(), "picked-" + Guid.NewGuid() + ".csv");

        // Only the second reference is passed, so a correct filter drops the block whose address
        // is 1.
        CircuitReportBuilder.ExportCsv(path, new List<string> { handles[1] }, null);

        var lines = File.ReadAllLines(path);
        File.Delete(path);
        // Two lines are one header and one data row; a second row would mean the unpicked block
        // leaked in.
        Assert.Equal(2, lines.Length);
        // Quotes are trimmed from the whole line because the row may be written quoted; the row
        // must start with the picked handle and end with its address 2.
        Assert.StartsWith(handles[1], lines[1].Trim('"'));
        Assert.EndsWith("2", lines[1].Trim('"'));
    }

    [Fact]
    public void The_plug_ins_build_puts_the_report_writer_where_its_client_looks()
    {
        // The directory comes from the assembly that defines SheetReports, so the check follows
        // wherever that assembly was built.
        string pluginDirectory = Path.GetDirectoryName(typeof(SheetReports).Assembly.Location)!;

        Assert.True(File.Exists(Path.Combine(pluginDirectory, "ReportWriter", "AlriMex.ReportWriter.dll")));
    }
}
