using System;
using System.Globalization;

namespace zalrora.UI;

/// <summary>
/// Keeps an attached image under the connector's per-field request cap
/// (Assistant.md §3.5). A base64 image travels as padded UTF-8 text
/// (4 bytes per 3 input bytes), so the image is downscaled until its
/// encoded length fits the 5 MiB field cap. Pure math only; the caller
/// owns the decoder, quality setting and file I/O.
/// </summary>
public static class AssistantAttachmentSizeLogic
{
    /// <summary>
    /// The largest accepted image, in encoded (base64 UTF-8) bytes
    /// (Assistant.md §3.5).
    /// </summary>
    public const long MaxEncodedBytes = 5_242_880;

    /// <summary>
    /// The largest accepted raw image, in bytes. base64 adds 4 bytes per
    /// 3 input bytes (rounded up to whole groups), so a raw image of
    /// this many bytes encodes to at most <see cref="MaxEncodedBytes"/>.
    /// </summary>
    public const long MaxRawBytes = ((MaxEncodedBytes + 3) / 4) * 3;

    /// <summary>
    /// Longest edge of the starting downscale, in pixels.
    /// </summary>
    public const int MaxEdge = 2000;

    /// <summary>
    /// Starting quality for a lossy re-encode.
    /// </summary>
    public const int StartQuality = 85;

    /// <summary>
    /// Floor for the quality step.
    /// </summary>
    public const int MinQuality = 45;

    /// <summary>
    /// Floor for the scale step, in pixels on the longest edge.
    /// </summary>
    public const int MinEdge = 400;

    /// <summary>
    /// True when the image needs the downscale path before it is
    /// accepted: raw bytes over <see cref="MaxRawBytes"/>, or its longest
    /// edge over <see cref="MaxEdge"/>.
    /// </summary>
    public static bool NeedsDownscale(long bytes, int width, int height)
    {
        // Either limit alone triggers the path. Example: a 1 MB image of 2400x1000 still needs
        // downscaling because 2400 > 2000.
        return bytes > MaxRawBytes || Math.Max(width, height) > MaxEdge;
    }

    /// <summary>
    /// The first downscale target: the largest edge scaled to
    /// <paramref name="maxEdge"/>, the other proportionally, neither
    /// below one pixel. An image already within budget keeps its size.
    /// Non-positive inputs are treated as one pixel.
    /// </summary>
    public static (int Width, int Height) TargetSize(
        int width,
        int height,
        int maxEdge = MaxEdge)
    {
        // Non-positive sizes are clamped to 1 so the scale below never divides by zero and never
        // yields a negative size.
        if (width < 1)
            width = 1;

        if (height < 1)
            height = 1;

        if (maxEdge < 1)
            maxEdge = 1;

        var longest = Math.Max(width, height);

        // A smaller image is never upscaled.
        if (longest <= maxEdge)
            return (width, height);

        // Example: 4000x3000 with maxEdge 2000 gives scale 0.5 and a target of 2000x1500.
        // Math.Round rounds midpoints to even.
        var scale = (double)maxEdge / longest;
        return (Math.Max(1, (int)Math.Round(width * scale)),
            Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// The next quality to try when the result is still too large, never
    /// below <see cref="MinQuality"/>.
    /// </summary>
    public static int NextQuality(int quality)
    {
        // Steps go 85, 75, 65, 55, 45, then stay at 45, so the caller must switch to NextEdge once
        // the value stops changing.
        return Math.Max(MinQuality, quality - 10);
    }

    /// <summary>
    /// The next scale target (longest edge, pixels) when lowering
    /// quality cannot reach the budget, or null once the target length
    /// is already at <see cref="MinEdge"/>.
    /// </summary>
    public static int? NextEdge(int edge)
    {
        if (edge <= MinEdge)
            return null;

        // Integer math truncates. From 2000 the edges run 1500, 1125, 843, 632, 474, 400, then
        // null.
        return Math.Max(MinEdge, edge * 3 / 4);
    }

    /// <summary>
    /// True when an attachment's encoded size (base64 UTF-8 text,
    /// <see cref="MaxEncodedBytes"/>) is small enough to travel: raw
    /// bytes at most <see cref="MaxRawBytes"/>.
    /// </summary>
    public static bool Fits(long bytes)
    {
        // This compares raw bytes against the derived raw cap: (5242880 + 3) / 4 * 3 = 3932160 raw
        // bytes, which encode to exactly 5242880.
        return bytes <= MaxRawBytes;
    }

    /// <summary>
    /// The one line the panel logs when an image is downscaled before
    /// attaching (Assistant.md §9.1).
    /// </summary>
    public static string DownscaledNote(long fromBytes, long toBytes)
    {
        // InvariantCulture keeps the decimal point a dot whatever the user's locale, so log lines
        // read the same everywhere.
        return string.Format(
            CultureInfo.InvariantCulture,
            "Attachment downscaled ({0} → {1}).",
            Size(fromBytes),
            Size(toBytes));
    }

    /// <summary>
    /// The upright transform an image's EXIF orientation tag asks for
    /// (TIFF/EXIF: 1 normal, 2 mirrored, 3 rotated 180, 4 mirrored
    /// 180, 5 transposed, 6 rotated 90 clockwise, 7 transverse, 8
    /// rotated 270 clockwise). Cameras store the sensor's rotation in
    /// the tag instead of rotating the pixels. Rotation is in clockwise
    /// degrees.
    /// </summary>
    public static (int RotationDegrees, bool Mirror) Upright(
        int orientation)
    {
        // Rotation is applied together with the mirror flag. Tags 5 and 7 combine a quarter turn
        // with a mirror.
        switch (orientation)
        {
            case 2:
                return (0, true);

            case 3:
                return (180, false);

            case 4:
                return (180, true);

            case 5:
                return (90, true);

            case 6:
                return (90, false);

            case 7:
                return (270, true);

            case 8:
                return (270, false);

            // Tag 1, a missing tag (0) and any value outside 1 to 8 all leave the image unchanged.
            default:
                return (0, false);
        }
    }

    /// <summary>
    /// The decoder's maximum long edge (pixels): <see cref="MaxEdge"/>
    /// when the frame's longest edge exceeds it, else null.
    /// </summary>
    public static int? DecodeLongEdge(int width, int height)
    {
        var displayLonger = Math.Max(width, height);
        // This matches the edge test in NeedsDownscale, so the decoder caps exactly the frames
        // that path would rescale anyway.
        return displayLonger > MaxEdge ? MaxEdge : null;
    }

    /// <summary>
    /// A compact byte size for log lines: bytes under a KiB are shown
    /// exactly, larger values in KiB or MiB with one decimal.
    /// </summary>
    public static string Size(long bytes)
    {
        // Units are binary (1024-based) despite the KB/MB labels. Example: 1536 gives "1.5 KB" and
        // 5242880 gives "5.0 MB".
        if (bytes >= 1_048_576)
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:0.0} MB",
                bytes / 1_048_576.0);

        if (bytes >= 1024)
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0:0.0} KB",
                bytes / 1024.0);

        return string.Format(
            CultureInfo.InvariantCulture,
            "{0} B",
            bytes);
    }
}
