/*
 * Holds layout state for a partition: first and last cells, margins, insets, a flag, lazily
 * created sets of cells, parent cells, groups and partitions, and a per-group bottom-margin map.
 * Each set stays null until its first Add, so the Contains methods return false for a null set,
 * and the Has methods report whether anything was ever added, since nothing is removed. Bottom
 * margins are read by mapping a cell to its component through the PreRoutingSearch adapter. Copy
 * duplicates the flag and the four sets, not margins, insets, boundary cells or bottom margins.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Router;
using zaldaNia.Utils;

namespace W3
{
	internal sealed class PartitionLayoutInformation
	{
		internal PartitionLayoutInformation(PreRoutingSearch layoutToDataProviderAdapter)
		{
			this.adapter = layoutToDataProviderAdapter;
		}

		public PartitionCell GetFirstCell()
		{
			return this.firstCell;
		}

		public void SetFirstCell(PartitionCell partitionCell)
		{
			this.firstCell = partitionCell;
		}

		public PartitionCell GetLastCell()
		{
			return this.lastCell;
		}

		public void SetLastCell(PartitionCell partitionCell)
		{
			this.lastCell = partitionCell;
		}

		public bool IsEmptyWithoutGroupNode()
		{
			return this.emptyWithoutGroupNode;
		}

		public void SetEmptyWithoutGroupNode(bool emptyWithoutGroupNode)
		{
			this.emptyWithoutGroupNode = emptyWithoutGroupNode;
		}

		public double GetHorizontalMargin()
		{
			return this.horizontalMargin;
		}

		public void SetHorizontalMargin(double horizontalMargin)
		{
			this.horizontalMargin = horizontalMargin;
		}

		public double GetTopInset()
		{
			return this.topInset;
		}

		public void SetTopInset(double topInset)
		{
			this.topInset = topInset;
		}

		public double GetBottomInset()
		{
			return this.bottomInset;
		}

		public void SetBottomInset(double bottomInset)
		{
			this.bottomInset = bottomInset;
		}

		public void AddParentCell(PartitionCell parentPartitionCell)
		{
			if (this.parentCells == null)
			{
				this.parentCells = new HashSet<PartitionCell>();
			}
			this.parentCells.Add(parentPartitionCell);
		}

		public bool IsParentCell(PartitionCell parentPartitionCell)
		{
			return this.parentCells != null && this.parentCells.Contains(parentPartitionCell);
		}

		public bool HasParentCells()
		{
			return this.parentCells != null;
		}

		public void AddCell(PartitionCell partitionCell)
		{
			if (this.cells == null)
			{
				this.cells = new HashSet<PartitionCell>();
			}
			this.cells.Add(partitionCell);
		}

		public bool ContainsCell(PartitionCell partitionCell)
		{
			return this.cells != null && this.cells.Contains(partitionCell);
		}

		public bool HasCells()
		{
			return this.cells != null;
		}

		public void AddPartition(object partition)
		{
			if (this.partitions == null)
			{
				this.partitions = new HashSet<object>();
			}
			this.partitions.Add(partition);
		}

		public void AddGroup(object group)
		{
			if (this.groups == null)
			{
				this.groups = new HashSet<object>();
			}
			this.groups.Add(group);
		}

		public bool ContainsGroup(object group)
		{
			return this.groups != null && this.groups.Contains(group);
		}

		/// <summary>
		/// Checks the partitions set, filled by AddPartition, not the groups set.
		/// </summary>
		public bool ContainsPartition(object group)
		{
			return this.partitions != null && this.partitions.Contains(group);
		}

		public bool ContainsAllGroups<T>(IList<T> items)
		{
			// A null list gives false, as does a list that CollectionUtil.IsNullOrEmpty accepts. Otherwise every item
			// must already be a registered group.
			if (items == null || CollectionUtil.IsNullOrEmpty<T>(items))
			{
				return false;
			}
			for (int num = 0; num < items.Count; num++)
			{
				T item = items[num];
				if (!this.ContainsGroup(item))
				{
					return false;
				}
			}
			return true;
		}

		public void SetBottomMargin(object group, int bottomMargin)
		{
			if (this.bottomMargins == null)
			{
				// The map is created only on the first SetBottomMargin, and while it stays null
				// GetBottomMargin returns 0 for every cell.
				this.bottomMargins = zaldaNia.Utils.Mappers.CreateMapper<object, int?>();
			}
			this.bottomMargins[group] = new int?(bottomMargin);
		}

		/// <summary>
		/// Returns 0 when the flag is set or no margin was ever stored; otherwise the cell's
		/// component is the key, and a null value gives 1. Example: after SetBottomMargin(g, 3), a
		/// cell whose component is g gives 3, and if the map yields null for another component the
		/// result is 1.
		/// </summary>
		public int GetBottomMargin(PartitionCell partitionCell)
		{
			if (this.IsEmptyWithoutGroupNode() || this.bottomMargins == null)
			{
				return 0;
			}
			object key = this.adapter.GetCellComponent(partitionCell);
			int? num = this.bottomMargins[key];
			if (num == null)
			{
				return 1;
			}
			return num.GetValueOrDefault();
		}

		public bool HasBottomMargin(PartitionCell partitionCell)
		{
			// True only for a positive margin, so a stored margin of 0 or less counts as none.
			return !this.IsEmptyWithoutGroupNode() && this.GetBottomMargin(partitionCell) > 0;
		}

		/// <summary>
		/// The copy shares the adapter and gets new sets holding the same elements, so later Adds
		/// on either side do not reach the other. Its bottom-margin map is null, so GetBottomMargin
		/// on the copy returns 0 until SetBottomMargin is called.
		/// </summary>
		internal static PartitionLayoutInformation Copy(PartitionLayoutInformation otherLayoutInformation)
		{
			PartitionLayoutInformation result = new PartitionLayoutInformation(otherLayoutInformation.adapter);
			result.SetEmptyWithoutGroupNode(otherLayoutInformation.IsEmptyWithoutGroupNode());
			result.parentCells = ((otherLayoutInformation.parentCells != null) ? new HashSet<PartitionCell>(otherLayoutInformation.parentCells) : null);
			result.cells = ((otherLayoutInformation.cells != null) ? new HashSet<PartitionCell>(otherLayoutInformation.cells) : null);
			result.groups = ((otherLayoutInformation.groups != null) ? new HashSet<object>(otherLayoutInformation.groups) : null);
			result.partitions = ((otherLayoutInformation.partitions != null) ? new HashSet<object>(otherLayoutInformation.partitions) : null);
			return result;
		}

		/// <summary>
		/// Used only in GetBottomMargin, to turn a cell into the key of the bottom-margin map.
		/// </summary>
		private readonly PreRoutingSearch adapter;

		private HashSet<PartitionCell> parentCells;

		private HashSet<object> groups;

		private HashSet<object> partitions;

		private HashSet<PartitionCell> cells;

		private IMapper<object, int?> bottomMargins;

		private PartitionCell firstCell;

		private PartitionCell lastCell;

		/// <summary>
		/// When true, GetBottomMargin returns 0 and HasBottomMargin returns false whatever margins
		/// were stored.
		/// </summary>
		private bool emptyWithoutGroupNode;

		private double horizontalMargin;

		private double topInset;

		private double bottomInset;
	}
}
