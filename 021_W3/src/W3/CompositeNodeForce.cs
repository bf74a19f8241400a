/*
 * Combines node forces: a subclass supplies calculators through ENjN, and NNDI runs each one on a
 * single reused buffer, passing every result to ggKw on the caller's force, which it returns.
 */
using OBNOTO;
namespace W3
{
	using System.Collections.Generic;

	/// <summary>
	/// Composite force calculator that sums up the forces from a given set of forces.
	/// </summary>
	/// <seealso cref="INodeForce"/>
	internal abstract class CompositeNodeForce : INodeForce
	{
		protected abstract System.Collections.Generic.IList<WeightedCalculator> ENjN(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context);

		public Point3D NNDI(OrganicLayoutState.OrganicNodeInfo nodeData, OrganicLayoutContext context, Point3D force)
		{
			IList<WeightedCalculator> forceCalculators = ENjN(nodeData, context);
			// A null or empty list returns the incoming force unchanged.
			if(forceCalculators == null || CollectionUtil.IsNullOrEmpty<WeightedCalculator>(forceCalculators))
			{
				return force;
			}

			Point3D forceBuffer = new Point3D();

			for (int i = 0; i < forceCalculators.Count; i++)
			{
				INodeForce forceCalculator = forceCalculators[i];
				// One buffer serves every calculator, so NgKS runs on it before each call.
				forceBuffer.NgKS();
				force.ggKw(forceCalculator.NNDI(nodeData, context, forceBuffer));
			}
			return force;
		}
	}
}
