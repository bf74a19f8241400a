using System;
using System.Collections.Generic;
using System.Linq;

namespace zalrora.UI;

/// <summary>
/// What the composer says when a vision-incapable model is sent
/// attachments (Assistant.md §9.2.1). Pure string and media-type logic,
/// unit-testable without the editor UI.
/// </summary>
public static class AssistantAttachmentHintLogic
{
    /// <summary>The PDF media type (Assistant.md §9.2.1).</summary>
    public const string PdfMediaType = "application/pdf";

    /// <summary>Media type prefix for image inputs.</summary>
    public const string ImageMediaTypePrefix = "image/";

    public const string PdfHint =
        "I can read a PDF's text and pages: specs, AHJ comments, cut " +
        "sheets and project details. I can't place devices or measure " +
        "from it. For a plan, run PDFIMPORT on a vector PDF, scale it, " +
        "select one device symbol, and ask me to find every similar " +
        "symbol.";

    public const string ImageHint =
        "I can look at an image, but I can't place devices or measure " +
        "from it. For a plan, use a vector PDF with PDFIMPORT.";

    /// <summary>
    /// The one line that explains what the active model cannot do
    /// (Assistant.md §9.2.1, §9.5): the PDF hint when any attachment is a
    /// PDF (its <c>application/pdf</c> type), else the image hint when any
    /// is an image (<c>image/*</c>). Null when neither applies. Pure and
    /// case-insensitive so media type tokens match regardless of the
    /// declared case.
    /// </summary>
    public static string HintFor(IEnumerable<string> mediaTypes)
    {
        // Null or blank entries are dropped and the rest trimmed and lowercased, so " Image/PNG "
        // matches. ToList enumerates the input only once.
        var all = (mediaTypes ?? Enumerable.Empty<string>())
            .Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Trim().ToLowerInvariant())
            .ToList();

        // A PDF takes precedence: a mix of PDF and image attachments yields only the PDF hint.
        if (all.Any(m => m == PdfMediaType))
            return PdfHint;

        // Prefix match, so any image subtype such as image/png or image/jpeg gives the image hint.
        if (all.Any(m => m.StartsWith(
                ImageMediaTypePrefix, StringComparison.Ordinal)))
            return ImageHint;

        return null;
    }
}
