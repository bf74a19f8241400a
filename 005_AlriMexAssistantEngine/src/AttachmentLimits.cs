/*
 * Checks a question's attachments against count, per-file size, media-type and combined-size
 * limits, and returns the first broken rule as a user message, or null when all pass. The checks
 * run in a fixed order in one pass, so later problems go unreported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlriMex.Assistant.Contract;

namespace AlriMex.Assistant.Engine;

internal static class AttachmentLimits
{
    private const double BytesPerMegabyte = 1024 * 1024;
    private const string ImageMediaPrefix = "image/";
    private const string PdfMediaType = "application/pdf";
    private const string SplitPdfAdvice = "Split the PDF or attach only the pages you need.";
    private const string SmallerFileAdvice = "Attach a smaller file.";

    public static string Refusal(IReadOnlyList<AssistantAttachment> attachments)
    {
        // The count is checked before any file is inspected, so six attachments are refused even
        // if each one is valid.
        if (attachments.Count > 5)
            return $"At most {5} files can go with one question.";
        long total = 0;
        foreach (var attachment in attachments)
        {
            if (attachment.Data == null || attachment.Data.Length == 0)
                return attachment.FileName + " is empty.";
            // Images meet this tighter cap before the general one, so they get image-specific
            // advice.
            if (attachment.MediaType.StartsWith(ImageMediaPrefix, StringComparison.OrdinalIgnoreCase) &&
                attachment.Data.Length > 3750000)
                return $"{attachment.FileName} is too large ({Size(attachment.Data.Length)}). An image can be up to {Limit(3750000L)}. Attach a smaller or lower-resolution copy.";
            bool isPdf = attachment.MediaType.Equals(PdfMediaType, StringComparison.OrdinalIgnoreCase);
            int limit = isPdf ? 13631488 : 13631488;
            if (attachment.Data.Length > limit)
                return $"{attachment.FileName} is too large ({Size(attachment.Data.Length)}). Attachments can be up to {Limit(limit)} per question. {(isPdf ? SplitPdfAdvice : SmallerFileAdvice)}";
            // Media type is checked only after size, so an oversized file of an unsupported type
            // is refused for its size.
            if (!AssistantAttachment.SupportedMediaTypes.Contains(attachment.MediaType, StringComparer.OrdinalIgnoreCase))
                return attachment.FileName + ": " + attachment.MediaType + " is not a supported attachment type.";
            total += attachment.Data.Length;
        }
        return total <= 13631488L
            ? null
            : $"These files are too large together ({Size(total)}). Attachments can be up to {Limit(13631488L)} per question. Attach fewer files, split the PDF, or attach only the pages you need.";
    }

    /// <summary>
    /// Size rounds up and Limit rounds down, so a refused size always prints above the printed
    /// limit; 1,100,000 bytes shows as 1.1 MB here but as 1 MB through Limit.
    /// </summary>
    private static string Size(long bytes) => Megabytes(Math.Ceiling(bytes * 10 / BytesPerMegabyte) / 10);

    private static string Limit(long bytes) => Megabytes(Math.Floor(bytes * 10 / BytesPerMegabyte) / 10);

    private static string Megabytes(double megabytes) => $"{megabytes.ToString("0.#", CultureInfo.InvariantCulture)} MB";
}
