/*
 * Holds separate, initially empty lists of segment tables, segment types and segment circuits;
 * none of these fields is reassigned.
 */
using System.Collections.Generic;
using jalnenex.workingdb;

internal sealed class TableRegistry
{
    private readonly List<SegmentTable> segmentTables = new List<SegmentTable>();
    private readonly List<SegmentType> segmentTypes = new List<SegmentType>();
    private readonly List<SegmentCircuits> segmentCircuits = new List<SegmentCircuits>();
}
