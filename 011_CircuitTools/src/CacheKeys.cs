/*
 * Declares small record types nested in one static class; each compares by its field values, but
 * its List, Dictionary and HashSet fields compare by reference, not by contents.
 */
using System;
using System.Collections.Generic;

internal static class CacheKeys
{
	internal sealed record SearchOptions( List<string> Names,bool FirstFlag,bool SecondFlag,bool ThirdFlag );

	internal sealed record ColumnMap( Dictionary<string, int> FirstMap,Dictionary<string, int> SecondMap,HashSet<Guid> Ids,int Count );

	internal readonly record struct EntryKey( string Name,Guid Id,string Label );

	internal readonly record struct SegmentKey( string Name,Guid Id,bool Flag );

	internal sealed record EntryQuery( List<EntryKey> Entries,List<string> Names );

	internal readonly record struct IdNamePair( Guid Id,string Name );
}
