using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.AutocadDrawing.Helpers;
using Xunit;

namespace Program.Tests.BelveTix;

public class LegacyXRecordPayloadTests
{
    [Fact]
    public void A_legacy_list_of_a_few_hundred_strings_reads_back_from_the_drawing()
    {
        // A drawing saved by an older version: a BinaryFormatter string array with 300 entries.
        var names = Enumerable.Range(0, 300).Select(i => "D" + i).ToArray();
        var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes))
        {
            writer.Write((byte)0); writer.Write(1); writer.Write(-1); writer.Write(1); writer.Write(0); // header, root id 1
            writer.Write((byte)17); writer.Write(1); writer.Write(names.Length); // string array, id 1
            for (int i = 0; i < names.Length; i++)
            {
                writer.Write((byte)6); writer.Write(i + 2); writer.Write(names[i]); // string, id i + 2
            }
            writer.Write((byte)11); // message end
        }
        var db = new Database(true, false);
        using var tr = db.TransactionManager.StartTransaction();

        Assert.True(XRecordHelper.AddXRecordRawBytes(db, tr, bytes.ToArray(), "legacy"));
        Assert.Equal(names, XRecordHelper.GetXRecordSetting<string[]>(db, tr, "legacy"));
    }
}
