using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Annotations;

namespace zaldaNia.Layout
{
	/// <summary>
	/// A layout algorithm that executes several layout algorithms after each other.
	/// </summary>
	public class SequentialLayout : ILayoutAlgorithm
	{
		private readonly List<ILayoutAlgorithm> layouts;

		/// <summary>
		/// Initializes a new instance of <see cref="T:zaldaNia.Layout.SequentialLayout" /> class.
		/// </summary>
		/// <param name="layouts">The layouts.</param>
		public SequentialLayout(params ILayoutAlgorithm[] layouts)
		{
			// The array is copied, so changes to the caller's array after construction do not
			// affect the sequence.
			this.layouts = new List<ILayoutAlgorithm>(layouts);
		}

		/// <summary>
		/// Uses the algorithms in the sequence they were given in the constructor
		/// to layout the given graph.
		/// </summary>
		/// <param name="graph">the graph to layout</param>
		public virtual void ApplyLayout([NotNull] LayoutGraph graph)
		{
			// Each layout sees the graph as left by its predecessor, and Layouts can be edited
			// between calls.
			foreach (ILayoutAlgorithm layout in Layouts)
			{
				layout.ApplyLayout(graph);
			}
		}

		/// <summary>Gets the layouts that are executed in sequence.</summary>
		[NotNull]
		public List<ILayoutAlgorithm> Layouts
		{
			get { return layouts; }
		}
	}
}
