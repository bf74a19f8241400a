/*
 * Layout data that lazily creates edge-scope data, keyed by the route-edges key, and port data,
 * and passes whichever of them exist to the layout graph in Apply.
 */
using System.Runtime.CompilerServices;
using zaldaNia.Geometry;
using zaldaNia.Annotations;
using zaldaNia.Utils;
namespace zaldaNia.Layout.Router;

/// <summary>
/// Allows passing information about which edges should be routed by the 
/// <see cref="OrganicEdgeRouter" />.
/// </summary>
/// <seealso cref="LayoutKeys.RouteEdgesDataKey" />
/// <seealso cref="OrganicEdgeRouter" />
public sealed class OrganicEdgeRouterData<TNode, TEdge, TNodeLabel, TEdgeLabel> : LayoutData<TNode, TEdge, TNodeLabel, TEdgeLabel> where TNode : class where TEdge : class where TNodeLabel : class where TEdgeLabel : class {
	/// <summary>
	/// Stays null until Scope is first read, so Apply skips it.
	/// </summary>
	[CanBeNull]
	private EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool> scope;

	[CanBeNull]
	private BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> ports;

	/// <summary>
	/// Gets the edges that should be routed.
	/// </summary>
	/// <seealso cref="LayoutKeys.RouteEdgesDataKey" />
	[NotNull]
	public EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool> Scope {
		get {
			EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool>? edgeScopeData = scope;
			if (edgeScopeData == null) {
				// Created once on first read with the route-edges key and two factories supplying
				// the true and false values.
				edgeScopeData = (scope = new EdgeScopeData<TNode, TEdge, TNodeLabel, TEdgeLabel, bool>(LayoutKeys.RouteEdgesDataKey, () => true, () => false));
			}
			return edgeScopeData;
		}
	}

	[NotNull]
	public BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel> Ports {
		get {
			// A null assigned through the setter makes the next read create a fresh empty
			// instance.
			return ports ?? (ports = new BasicPortData<TNode, TEdge, TNodeLabel, TEdgeLabel>());
		}
		set {
			ports = value;
		}
	}

	internal override void Apply(zaldaNia.Layout.GraphAdapterImp246Generic<TNode, TEdge, TNodeLabel, TEdgeLabel> layoutDataGraph) {
		// Data never accessed registers nothing on the graph.
		scope?.Apply(layoutDataGraph);
		ports?.Apply(layoutDataGraph);
	}
}
