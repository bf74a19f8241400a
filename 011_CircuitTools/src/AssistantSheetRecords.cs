/// <summary>
/// The shapes the sheet tools serialise as their JSON answers; the positional names become the
/// JSON property names.
/// </summary>
internal sealed record HandleReports<THandle, TReports, TExtents>(THandle handle, TReports reports, TExtents extents);

/// <summary>A group of like items on a sheet: its kind, how many, their common extents and a note.</summary>
internal sealed record ObjectGroup<TKind, TCount, TExtents, TNote>(TKind kind, TCount count, TExtents extents, TNote note);

/// <summary>An answer that is only a note.</summary>
internal sealed record NoteRecord<TNote>(TNote note);

/// <summary>A sheet and how many items went onto it.</summary>
internal sealed record ValuePair3<TSheet, TCount>(TSheet sheet, TCount count);

/// <summary>The outcome of arranging items over sheets.</summary>
internal sealed record SheetLayoutRecord<TTotal, TScale, TSheets, TCreated, TReused, TUnused, TFailed, TNote>(
    TTotal total, TScale scale, TSheets sheets, TCreated created, TReused reused, TUnused unused, TFailed failed, TNote note);
