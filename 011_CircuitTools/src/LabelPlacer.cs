using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BoundingBox = BlockExportHelper.BoundingBox;

internal static class LabelPlacer
{
    /// <summary>
    /// Tried in order from full size down to a quarter; steps narrow from 0.1 to 0.05 below 0.8, so
    /// the smallest fitting scale is found more finely.
    /// </summary>
    private static readonly double[] ScaleSteps = new double[] { 1d, 0.9, 0.8, 0.75, 0.7, 0.65, 0.6, 0.55, 0.5, 0.45, 0.4, 0.35, 0.3, 0.25 };

    /// <summary>
    /// Both patterns ignore case and culture, so matching never depends on the machine's locale.
    /// </summary>
    private static readonly Regex PrimaryPattern = new Regex(
        StringLookup.LookupString(735270304),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SecondaryPattern = new Regex(
        StringLookup.LookupString(735270298),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal sealed record PlacementRecord(
        double X,
        double Y,
        double Scale,
        BlockExportHelper.BoundingBox Bounds,
        string Text);

    /// <summary>
    /// Maximum is nullable, so a limit may carry no upper bound.
    /// </summary>
    internal sealed record LabelLimitRecord(double Limit, double? Maximum);

    internal enum LabelPosition
    {
        Auto = 0,
        Right = 1,
        Left = 2,
        Below = 3,
        Above = 4,
    }

    /// <summary>Share of a sheet's width and height kept free along each edge.</summary>
    private const double SheetMargin = 0.05;

    /// <summary>
    /// The model-space area a viewport shows: its view centre is kept relative to its view
    /// target, and its paper size is divided by its scale.
    /// </summary>
    internal static BoundingBox ViewportModelExtents(double targetX, double targetY, double centerX, double centerY, double width, double height, double customScale)
    {
        double scale = customScale > 0d ? customScale : 1d;
        double x = targetX + centerX;
        double y = targetY + centerY;
        double halfWidth = width / scale / 2d;
        double halfHeight = height / scale / 2d;
        return new BoundingBox(x - halfWidth, y - halfHeight, x + halfWidth, y + halfHeight);
    }

    /// <summary>A sheet's drawing scale: model units per paper unit.</summary>
    internal static double SheetDrawingScale(double customScale) => customScale > 0d ? Math.Round(1d / customScale, 4) : 1d;

    /// <summary>The sheet name a title line carries (the primary pattern's first group), or null.</summary>
    internal static string SheetNameOfTitle(string text)
    {
        if (text == null)
            return null;
        Match match = PrimaryPattern.Match(text);
        return match.Success ? (match.Groups.Count > 1 ? match.Groups[1].Value : match.Value).Trim() : null;
    }

    /// <summary>The date a title line carries (the secondary pattern), or null.</summary>
    internal static string DateOfTitle(string text)
    {
        if (text == null)
            return null;
        Match match = SecondaryPattern.Match(text);
        return match.Success ? (match.Groups.Count > 1 ? match.Groups[1].Value : match.Value).Trim() : null;
    }

    /// <summary>The texts of a drawn sheet frame: the layout name in bold at the top left, then the title and the revision line below it.</summary>
    internal static IEnumerable<(string, double, double, double, bool)> SheetFrameTexts(BoundingBox extents, string layoutName, string title, string revisionText)
    {
        double height = Math.Max(extents.GetHeight() / 40d, 1e-6);
        double x = extents.GetMinX() + height;
        double y = extents.GetMaxY() - 2d * height;
        foreach ((string text, bool bold) in new[] { (layoutName, true), (title, false), (revisionText, false) })
        {
            if (string.IsNullOrWhiteSpace(text))
                continue;
            yield return (text, x, y, bold ? height * 1.5 : height, bold);
            y -= 2d * height;
        }
    }

    /// <summary>The revision line of a drawn frame: the revision and the sheet's scale.</summary>
    internal static string RevisionLine(string revision, double scale) =>
        string.Join(" ", new[] { revision, "1:" + scale.ToString("0.##", CultureInfo.InvariantCulture) }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>The report entry (kind, report type, title) of a report table's fingerprint; null without one.</summary>
    internal static (string, string, string)? ReportEntry(string reportType) =>
        string.IsNullOrEmpty(reportType) ? null : ("report", reportType, TableModel.ReportTitle(reportType));

    /// <summary>A free name for a copy of a layout: its trailing number counts up (E-101, E-102), or a number is added.</summary>
    internal static string FreeLayoutCopyName(string sourceName, IEnumerable<string> existingNames)
    {
        var names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        Match number = Regex.Match(sourceName, @"(\d+)$");
        string stem = number.Success ? sourceName.Substring(0, number.Index) : sourceName + " ";
        long next = number.Success ? long.Parse(number.Value, CultureInfo.InvariantCulture) : 1;
        string candidate;
        do
        {
            next++;
            candidate = stem + (number.Success ? next.ToString(new string('0', number.Length), CultureInfo.InvariantCulture) : next.ToString(CultureInfo.InvariantCulture));
        }
        while (names.Contains(candidate));
        return candidate;
    }

    /// <summary>The tab a new layout takes so the tabs stay in name order: that of the first sheet named after it, else after the last.</summary>
    internal static int TabOrderForNewLayout(string newName, IEnumerable<(string Name, int TabOrder)> sheets)
    {
        var ordered = sheets.OrderBy(sheet => sheet.TabOrder).ToList();
        var following = ordered.FirstOrDefault(sheet => string.Compare(sheet.Name, newName, StringComparison.OrdinalIgnoreCase) > 0);
        return following.Name != null ? following.TabOrder : (ordered.Count == 0 ? 1 : ordered[^1].TabOrder + 1);
    }

    /// <summary>The part of a sheet items may be placed in: the sheet less its margin on every edge.</summary>
    internal static BoundingBox UsableSheetArea(BoundingBox sheet)
    {
        double marginX = sheet.GetWidth() * SheetMargin;
        double marginY = sheet.GetHeight() * SheetMargin;
        return new BoundingBox(sheet.GetMinX() + marginX, sheet.GetMinY() + marginY, sheet.GetMaxX() - marginX, sheet.GetMaxY() - marginY);
    }

    private static bool Overlaps(BoundingBox a, BoundingBox b, double gap) =>
        a.GetMinX() < b.GetMaxX() + gap && b.GetMinX() < a.GetMaxX() + gap &&
        a.GetMinY() < b.GetMaxY() + gap && b.GetMinY() < a.GetMaxY() + gap;

    /// <summary>
    /// Places an item of the given size on a sheet clear of the obstacles, at least spacing from
    /// each: the scales from full size down (only fixedScale when given, none below minimumScale)
    /// are tried in turn, each over the usable area row by row from the top left, or outward from
    /// the centre when preferCenter is set. X and Y are the top-left corner of the placed box.
    /// </summary>
    internal static PlacementRecord PlaceOnSheet(BoundingBox sheet, BoundingBox item, List<BoundingBox> obstacles, double spacing, bool preferCenter, out string reason, double minimumScale, double? fixedScale)
    {
        BoundingBox area = UsableSheetArea(sheet);
        IEnumerable<double> scales = fixedScale.HasValue ? new[] { fixedScale.Value } : ScaleSteps.Where(step => step >= minimumScale);
        foreach (double scale in scales)
        {
            double width = item.GetWidth() * scale;
            double height = item.GetHeight() * scale;
            if (width > area.GetWidth() || height > area.GetHeight())
                continue;
            double step = Math.Max(Math.Max(spacing, Math.Min(width, height) / 4d), Math.Max(area.GetWidth(), area.GetHeight()) / 200d);
            var candidates = new List<(double X, double Y)>();
            for (double y = area.GetMaxY(); y - height >= area.GetMinY() - 1e-9; y -= step)
                for (double x = area.GetMinX(); x + width <= area.GetMaxX() + 1e-9; x += step)
                    candidates.Add((x, y));
            if (preferCenter)
            {
                double centerX = (area.GetMinX() + area.GetMaxX() - width) / 2d;
                double centerY = (area.GetMinY() + area.GetMaxY() + height) / 2d;
                candidates.Insert(0, (centerX, centerY));
                candidates = candidates.OrderBy(c => Math.Abs(c.X - centerX) + Math.Abs(c.Y - centerY)).ToList();
            }
            foreach ((double x, double y) in candidates)
            {
                var bounds = new BoundingBox(x, y - height, x + width, y);
                if (!(obstacles ?? new List<BoundingBox>()).Any(obstacle => Overlaps(bounds, obstacle, spacing)))
                {
                    reason = null;
                    return new PlacementRecord(x, y, scale, bounds, null);
                }
            }
        }
        reason = fixedScale.HasValue
            ? "no free area at scale " + fixedScale.Value.ToString(CultureInfo.InvariantCulture)
            : "no free area at scale " + minimumScale.ToString(CultureInfo.InvariantCulture) + " or above";
        return null;
    }

    /// <summary>
    /// An area of the source's size for a new sheet, clear of every occupied area and of the
    /// model content: the candidate spots right of the source and below it are tried in turn.
    /// </summary>
    internal static BoundingBox FreeAreaForNewSheet(BoundingBox source, BoundingBox size, List<BoundingBox> occupied, List<BoundingBox> model, LabelPosition position)
    {
        double gap = Math.Max(size.GetWidth(), size.GetHeight()) / 10d;
        List<BoundingBox> taken = occupied.Concat(model ?? new List<BoundingBox>()).ToList();
        BoundingBox candidate = source;
        foreach ((double x, double y, string _) in GridLabelCatalog.EnumerateCandidatePositions(source, gap, size))
        {
            candidate = new BoundingBox(x, y - size.GetHeight(), x + size.GetWidth(), y);
            if (!taken.Any(box => Overlaps(candidate, box, 0d)))
                return candidate;
        }
        return candidate;
    }
}
