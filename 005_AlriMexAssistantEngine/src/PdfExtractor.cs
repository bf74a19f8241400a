using System;
using System.Collections.Generic;

namespace AlriMex.Assistant.Engine;

/// <summary>
/// The pages of a PDF document, as text.
/// </summary>
internal interface IPdfPages : IDisposable
{
    /// <summary>Pages in the document.</summary>
    int Count { get; }

    /// <summary>Pages one at a time, as text — not an array, so a long
    /// document can be streamed page by page.</summary>
    IEnumerable<string> ReadPages();
}

/// <summary>Why a PDF text extraction stopped.</summary>
internal enum PdfExtractStop
{
    /// <summary>Read to the end of the document.</summary>
    None,
    /// <summary>The page count cap was reached.</summary>
    PageCap,
    /// <summary>The extracted-text cap was reached.</summary>
    TextCap,
    /// <summary>A page took longer than its time budget.</summary>
    Timeout,
    /// <summary>Another extraction already holds the same source.</summary>
    Busy,
    /// <summary>The extraction crashed; the source's state is unknown.</summary>
    Crashed,
}
