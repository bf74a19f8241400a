namespace W3
{
	/*
	 * Holds the connected components.
	 */
	internal sealed class ComponentSet
	{
		// the components
		private readonly W3e<xXMs> components;
		
		// the layout manager
		private readonly rXxS manager;
		
		// carefully creates components for the initial graph
		internal ComponentSet(lXMi[] nodes, rXxS manager)
		{
			// One component is created per node, so the set starts with exactly nodes.Length
			// components.
			components = new W3e<xXMs>();
			this.manager = manager;
			for (var i = 0; i < nodes.Length; i++)
			{
				components.K3x(xXMs.vXxX(nodes[i], components.S3H(), manager));
			}
		}
		
		private xXMs GetComponent(int index)
		{
			return components.G39(index);
		}
		
		internal void SplitComponents(OXMW splitEdges, double threshold)
		{
			// delete all virtual bends
			DeleteVirtualBends();
			// list for result of splitting
			var parts = new W3e<xXMs>(2);
			// The bound is re-read on every pass because splitting appends two components and
			// removes one, so the count grows by one per split.
			for (var i = 0; i < components.S3H(); i++)
			{
				// set instance variables to current components
				var edge = components.G39(i).RXxy();
				if (edge != null && edge.mXeN() < threshold)
				{
					// The component is read before splitting so that the old component can still
					// be removed after the edge has been split.
					var component = edge.XXex().WXMj();
					// split on edge
					xXMs.vXx2(edge, parts, manager);
					// add new components to list
					AddComponent(parts.G39(0));
					// Both parts are added before the old component is removed, because removal
					// moves the last entry into the freed slot and the new parts must already be
					// in the list.
					AddComponent(parts.G39(1));
					RemoveComponent(component);
					splitEdges.Add(edge);
					// The parts list is cleared so that the next split fills indices 0 and 1
					// again.
					parts.k3i();
				}
			}
		}
		
		internal void MergeComponents(qXeW edge)
		{
			var source = edge.XXex();
			var target = edge.oXeP();
			var sourceComponent = source.WXMj();
			var targetComponent = target.WXMj();
			// Offset is the gap between the endpoints' values minus the edge's own value; the
			// source side passes it negated because the direction is reversed.
			var offset = target.TXMS() - source.TXMS() - edge.uXee();
			// On equal sizes the target component is merged into the source component.
			if (sourceComponent.aXM6().S3H() < targetComponent.aXM6().S3H())
			{
				// merge the smaller component into the bigger one
				targetComponent.dXxd(sourceComponent, edge, offset);
				RemoveComponent(sourceComponent);
			}
			else
			{
				sourceComponent.dXxd(targetComponent, edge, -offset);
				RemoveComponent(targetComponent);
			}
		}
		
		// add a single new component
		internal void AddComponent(xXMs component)
		{
			// The stored index must equal the list position, because removal uses it to find the
			// slot to fill.
			component.UXMB(components.S3H());
			components.K3x(component);
		}

		// remove a component from the list of all components and the manager
		internal void RemoveComponent(xXMs component)
		{
			// get last element in list
			var last = GetComponent(components.S3H() - 1);
			// move last component to the given index to fill gap in list
			y3p.N3F<xXMs>(components);
			// When the removed component was already last, dropping the tail is enough; otherwise
			// the last component moves into its slot and takes its index, so removal costs O(1)
			// and indices stay dense.
			if (last != component)
			{
				components.P3c(component.CXxR, last);
				last.UXMB(component.CXxR);
			}
			// The manager may be null, in which case only the list is updated.
			manager?.PXxj(component);
		}
		
		// delete all the virtual bends in all components
		private void DeleteVirtualBends()
		{
			for (var i = 0; i < components.S3H(); i++)
			{
				components.G39(i).mXx3();
			}
		}
		
		// get total number of bends in all components together (for debugging)
		internal double GetTotalBendCount()
		{
			// The result is a double although it counts bends.
			double total = 0;
			for (var i = 0; i < components.S3H(); i++)
			{
				total += GetComponent(i).hXxE();
			}
			return total;
		}
	}
}
