using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace zalrora.UI;

/// <summary>Reads the preview image that a drawing file keeps in its header.</summary>
public static class DrawingThumbnailService
{
    /// <summary>The drawing's PNG or BMP preview decoded at <paramref name="decodeWidth"/> pixels wide, or
    /// null when the file has none or cannot be read.</summary>
    public static ImageSource? LoadThumbnail(string path, int decodeWidth)
    {
        try
        {
            byte[]? image = ReadPreview(File.ReadAllBytes(path));
            if (image == null) return null;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = decodeWidth;
            bitmap.StreamSource = new MemoryStream(image);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The preview bytes as a PNG or a BMP file. The header holds, at 0x0D, the address of the
    /// image section: a 16-byte sentinel, the section size, the entry count, then per entry a code
    /// (2 = BMP, 6 = PNG), a start address and a size.</summary>
    internal static byte[]? ReadPreview(byte[] dwg)
    {
        if (dwg.Length < 0x11) return null;
        int section = BitConverter.ToInt32(dwg, 0x0D);
        int entries = section + 16 + 4;
        if (section <= 0 || entries >= dwg.Length) return null;
        int count = dwg[entries];
        byte[]? bmp = null;
        for (int i = 0, at = entries + 1; i < count && at + 9 <= dwg.Length; i++, at += 9)
        {
            int code = dwg[at], start = BitConverter.ToInt32(dwg, at + 1), size = BitConverter.ToInt32(dwg, at + 5);
            if (start < 0 || size <= 0 || start + size > dwg.Length) continue;
            if (code == 6) return dwg.AsSpan(start, size).ToArray();
            if (code == 2) bmp = WithFileHeader(dwg.AsSpan(start, size));
        }
        return bmp;
    }

    /// <summary>The stored DIB with the 14-byte file header that a BMP decoder expects.</summary>
    static byte[] WithFileHeader(ReadOnlySpan<byte> dib)
    {
        int headerSize = BitConverter.ToInt32(dib[..4]);
        int bitCount = BitConverter.ToInt16(dib.Slice(14, 2));
        int colors = BitConverter.ToInt32(dib.Slice(32, 4));
        int palette = (colors == 0 && bitCount <= 8 ? 1 << bitCount : colors) * 4;
        var file = new byte[14 + dib.Length];
        file[0] = (byte)'B';
        file[1] = (byte)'M';
        BitConverter.GetBytes(file.Length).CopyTo(file, 2);
        BitConverter.GetBytes(14 + headerSize + palette).CopyTo(file, 10);
        dib.CopyTo(file.AsSpan(14));
        return file;
    }
}
