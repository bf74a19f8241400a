namespace W3
{
	/*
	 * Holds the connected components.
	 */
	internal sealed class ComponentSet
	{
		// the components
		private readonly ArrayList<Block> components;
		
		// the layout manager
		private readonly BlockManager manager;
		
		// carefully creates components for the initial graph
		internal ComponentSet(Variable[] nodes, BlockManager manager)
		{
			// One component is created per node, so the set starts with exactly nodes.Length
			// components.
			components = new ArrayList<Block>();
			this.manager = manager;
			for (var i = 0; i < nodes.Length; i++)
			{
				components.Append(Block.Create(nodes[i], components.Size(), manager));
			}
		}
		
		private Block GetComponent(int index)
		{
			return components.Get(index);
		}
		
		internal void SplitComponents(OXMW splitEdges, double threshold)
		{
			// delete all virtual bends
			DeleteVirtualBends();
			// list for result of splitting
			var parts = new ArrayList<Block>(2);
			// The bound is re-read on every pass because splitting appends two components and
			// removes one, so the count grows by one per split.
			for (var i = 0; i < components.Size(); i++)
			{
				// set instance variables to current components
				var edge = components.Get(i).FindMinLagrangeMultiplier();
				if (edge != null && edge.GetLagrangeMultiplier() < threshold)
				{
					// The component is read before splitting so that the old component can still
					// be removed after the edge has been split.
					var component = edge.GetLeft().GetBlock();
					// split on edge
					Block.Split(edge, parts, manager);
					// add new components to list
					AddComponent(parts.Get(0));
					// Both parts are added before the old component is removed, because removal
					// moves the last entry into the freed slot and the new parts must already be
					// in the list.
					AddComponent(parts.Get(1));
					RemoveComponent(component);
					splitEdges.Add(edge);
					// The parts list is cleared so that the next split fills indices 0 and 1
					// again.
					parts.ClearAll();
				}
			}
		}
		
		internal void MergeComponents(Constraint edge)
		{
			var source = edge.GetLeft();
			var target = edge.GetRight();
			var sourceComponent = source.GetBlock();
			var targetComponent = target.GetBlock();
			// Offset is the gap between the endpoints' values minus the edge's own value; the
			// source side passes it negated because the direction is reversed.
			var offset = target.GetOffset() - source.GetOffset() - edge.GetGap();
			// On equal sizes the target component is merged into the source component.
			if (sourceComponent.GetVariables().Size() < targetComponent.GetVariables().Size())
			{
				// merge the smaller component into the bigger one
				targetComponent.Merge(sourceComponent, edge, offset);
				RemoveComponent(sourceComponent);
			}
			else
			{
				sourceComponent.Merge(targetComponent, edge, -offset);
				RemoveComponent(targetComponent);
			}
		}
		
		// add a single new component
		internal void AddComponent(Block component)
		{
			// The stored index must equal the list position, because removal uses it to find the
			// slot to fill.
			component.SetId(components.Size());
			components.Append(component);
		}

		// remove a component from the list of all components and the manager
		internal void RemoveComponent(Block component)
		{
			// get last element in list
			var last = GetComponent(components.Size() - 1);
			// move last component to the given index to fill gap in list
			ListOps.RemoveLast<Block>(components);
			// When the removed component was already last, dropping the tail is enough; otherwise
			// the last component moves into its slot and takes its index, so removal costs O(1)
			// and indices stay dense.
			if (last != component)
			{
				components.P3c(component.id, last);
				last.SetId(component.id);
			}
			// The manager may be null, in which case only the list is updated.
			manager?.Release(component);
		}
		
		// delete all the virtual bends in all components
		private void DeleteVirtualBends()
		{
			for (var i = 0; i < components.Size(); i++)
			{
				components.Get(i).RecomputePosition();
			}
		}
		
		// get total number of bends in all components together (for debugging)
		internal double GetTotalBendCount()
		{
			// The result is a double although it counts bends.
			double total = 0;
			for (var i = 0; i < components.Size(); i++)
			{
				total += GetComponent(i).Cost();
			}
			return total;
		}
	}
}
