/*
 * Keeps the edges of a face as one ordered list and treats that list as a cycle, so the last edge
 * is followed by the first. Face can hand out an EdgePairCursor, which walks the same list and
 * gives two edges per step as an array. The Replace methods put new edges into the place of an
 * existing edge, and InsertPair and ReplaceSuccessor edit the list near a matching edge. An edge
 * that is not found leaves the list unchanged.
 */
namespace W3
{
	using System;
	
	using zaldaNia.Geometry;
	using zaldaNia.Layout;
	using zaldaNia.Utils;
	
	/// <summary>
	/// Wraps an edge cursor. Ok is copied from the wrapped cursor when the wrapper is built and
	/// after each Next or Previous.
	/// </summary>
	sealed class EdgePairCursor:IEdgeArrayCursor, zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge[]>
	{
		
		public EdgePairCursor(zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor)
		{
			this.cursor = cursor;
			this.cursor.ToFirst();
			Ok = this.cursor.Ok;
		}
		
		
		private readonly zaldaNia.Utils.ICursor<zaldaNia.Layout.Graph.Edge> cursor;
		/// <summary>
		/// Fills the first two slots of the caller's array. Slot 0 gets the wrapped cursor's
		/// current edge, and slot 1 gets its current edge after the first mXNt call. The array is
		/// checked before the cursor, so a null or short array fails even on an invalid cursor.
		/// </summary>
		public void HNi4(zaldaNia.Layout.Graph.Edge[] pair)
		{
			if(pair == null)
			{
				throw new System.ArgumentException("Parameter == null");
			}
			if(pair.Length < 2)
			{
				throw new System.ArgumentException("Parameter Array Size < 2");
			}
			if(!Ok)
			{
				throw new System.Exception("Cursor is not valid");
			}
			pair[0] = cursor.Current;
			mXNt.QXNq<zaldaNia.Layout.Graph.Edge>(cursor);
			pair[1] = cursor.Current;
			mXNt.SXNh<zaldaNia.Layout.Graph.Edge>(cursor);
		}
		
		private bool ok = false;
		public bool Ok
		{
			get
			{
				return ok;
			}
			
			private set
			{
				this.ok = value;
			}
		}
		
		public void Next()
		{
			cursor.Next();
			Ok = cursor.Ok;
		}
		
		public void Previous()
		{
			cursor.Previous();
			Ok = cursor.Ok;
		}
		
		public void ToFirst()
		{
			cursor.ToFirst();
		}
		
		public void ToLast()
		{
			cursor.ToLast();
		}
		
		/// <summary>
		/// Each read builds a new two-slot array through HNi4, so it throws the same exceptions
		/// while Ok is false.
		/// </summary>
		public zaldaNia.Layout.Graph.Edge[] Current
		{
			get
			{
				zaldaNia.Layout.Graph.Edge[] pair = new zaldaNia.Layout.Graph.Edge[2];
				HNi4(pair);
				return pair;
			}
		}
		
		public int Count
		{
			get
			{
				return cursor.Count;
			}
		}
	}
	
	class Face
	{
		private readonly zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> edges;
		internal Face()
		{
			edges = new zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge>();
		}
		
		[System.Runtime.CompilerServices.SpecialName]
		public int GetEdgeCount()
		{
			return edges.Count;
		}
		
		public bool HasEdgeFrom(zaldaNia.Layout.Graph.Node node)
		{
			foreach (zaldaNia.Layout.Graph.Edge edge in GetEdges())
			{
				// Compares by reference through the object cast, while InsertPair uses Equals.
				if(edge.Source == (System.Object) node)
				{
					return true;
				}
			}
			return false;
		}
		
		public zaldaNia.Utils.ILinkedItemEnumerable<zaldaNia.Layout.Graph.Edge> GetEdges()
		{
			return edges;
		}
		
		public IEdgeArrayCursor GetEdgePairCursor()
		{
			return new EdgePairCursor(edges.GetCursor());
		}
		
		internal void Append(zaldaNia.Layout.Graph.Edge edge)
		{
			edges.AddLast(edge);
		}
		
		/// <summary>
		/// Puts both edges, in their given order, before the first edge that leaves the source of
		/// the first one.
		/// </summary>
		public void InsertPair(zaldaNia.Layout.Graph.Edge first, zaldaNia.Layout.Graph.Edge second)
		{
			zaldaNia.Layout.Graph.Node source = first.Source;
			zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = null;
			cell = edges.FirstCell;
			for(; cell != null; cell = cell.Next)
			{
				if(cell.Info.Source.Equals(source))
				{
					break;
				}
			}
			edges.InsertBefore(first, cell);
			edges.InsertBefore(second, cell);
		}
		
		/// <summary>
		/// For example, with [a, b, c], Replace(b, x, y) gives [a, x, y, c].
		/// </summary>
		public void Replace(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge first, zaldaNia.Layout.Graph.Edge second)
		{
			zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = null;
			cell = edges.FirstCell;
			for(; cell != null; cell = cell.Next)
			{
				if(cell.Info.Equals(edge))
				{
					break;
				}
			}
			if(cell == null)
			{
				return ;
			}
			edges.InsertBefore(first, cell);
			edges.InsertBefore(second, cell);
			edges.RemoveCell(cell);
		}
		
		internal void Replace(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Edge> replacements)
		{
			zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = null;
			cell = edges.FirstCell;
			for(; cell != null; cell = cell.Next)
			{
				if(cell.Info.Equals(edge))
				{
					break;
				}
			}
			if(cell == null)
			{
				return ;
			}
			// The replacements go in before the old cell in their list order, and only then is the
			// old cell removed.
			foreach (zaldaNia.Layout.Graph.Edge replacement in replacements)
			{
				edges.InsertBefore(replacement, cell);
			}
			edges.RemoveCell(cell);
		}
		
		internal void ReplaceSuccessor(zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.Edge successor, zaldaNia.Layout.Graph.Edge replacement)
		{
			zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> cell = null;
			cell = edges.FirstCell;
			for(; cell != null; cell = cell.Next)
			{
				if(cell.Info.Equals(edge))
				{
					break;
				}
			}
			if(cell == null)
			{
				return ;
			}
			// The edge after the last one is the first, so the face is walked as a cycle.
			zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Edge> nextCell = cell.Next;
			if(nextCell == null)
			{
				nextCell = edges.FirstCell;
			}
			// Changes nothing unless the edge right after the found one is the given successor.
			if(edges.uRN(nextCell) != (System.Object) successor)
			{
				return ;
			}
			edges.RemoveCell(nextCell);
			edges.mRL(cell, replacement);
		}
		
		public override string ToString()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			builder.Append("Edges: ");
			foreach (zaldaNia.Layout.Graph.Edge edge in GetEdges())
			{
				builder.Append(edge).Append(" ");
			}
			return builder.ToString();
		}
	}
}
