/*
 * An RGB color with one byte per channel, each from 0 to 255.
 */
namespace AlriMex.ReportContract.Sheets;

public sealed class ReportColor
{
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
}
