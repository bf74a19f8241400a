/*
 * Builds the text around a riser preview offer: the settings line, the sheet-fit line and the
 * question sent when a preview is picked. The question's wording depends on whether a sheet was
 * named and whether the preview fits it.
 */
using AlriMex.Assistant.Contract;

namespace zalrora.UI;

public static class AssistantRiserPreviewLogic
{
    public const string UseLabel = "Use this one";

    public const string WontFitOptions = "wrap more (fewer devices per row), split it by circuit type, floor or panel, tile it across sheets with match lines, or a smaller scale";

    public static string? SettingsLine(string? settings)
    {
        // Blank settings give an empty string, not null, despite the nullable return type.
        return string.IsNullOrWhiteSpace(settings) ? string.Empty : surs.o + settings.Trim();
    }

    public static string UseQuestion(string title, string? sheet, bool fitsSheet = true, string? sheetFit = null)
    {
        string t = Line(title);

        // With no sheet named, the question mentions only the title.
        if (string.IsNullOrWhiteSpace(sheet))
        {
            return surs.p + t + surs.q;
        }

        string place = Line(sheet);

        if (!fitsSheet)
        {
            // When the preview won't fit, the caller's sheet-fit text goes in; if it is blank, a
            // fallback naming the sheet is used.
            return surs.r + t + surs.s + place + surs.t
                + (string.IsNullOrWhiteSpace(sheetFit) ? surs.u + place : Line(sheetFit))
                + surs.v;
        }

        return surs.p + t + surs.w + place + surs.x
            + place + surs.y + surs.z + place + surs.aa + surs.ab + surs.ac + ".";
    }

    public static string? SheetFitLine(RiserPreviewOffer offer)
    {
        // Returns null when there is no fit text; otherwise the prefix depends on whether the
        // offer fits.
        return string.IsNullOrWhiteSpace(offer.SheetFit)
            ? null
            : (offer.FitsSheet ? surs.ad : surs.ae) + offer.SheetFit.Trim();
    }

    private static string Line(string s)
    {
        // Turns CR and LF into spaces and double quotes into single ones, so each value stays on
        // one line and contains no double quotes.
        return s.Replace('\r', ' ').Replace('\n', ' ').Replace('"', '\'').Trim();
    }
}
