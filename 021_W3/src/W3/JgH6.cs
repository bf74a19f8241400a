using OBNOTO;
namespace W3
{
	using System.Collections.Generic;

	/// <summary>
	/// Composite force calculator that sums up the forces from a given set of forces.
	/// </summary>
	/// <seealso cref="ygUt"/>
	internal abstract class JgH6 : ygUt
	{
		protected abstract System.Collections.Generic.IList<ggbl> ENjN(ggvt.JyAo nodeData, cgjK context);

		public rgKi NNDI(ggvt.JyAo nodeData, cgjK context, rgKi force)
		{
			IList<ggbl> forceCalculators = ENjN(nodeData, context);
			// Null or empty calculator lists leave the incoming force unchanged.
			if(forceCalculators == null || Y7L.E7o<ggbl>(forceCalculators))
			{
				return force;
			}

			rgKi forceBuffer = new rgKi();

			for (int i = 0; i < forceCalculators.Count; i++)
			{
				ygUt forceCalculator = forceCalculators[i];
				// Each calculator gets a cleared buffer, because some add to the force they are
				// given rather than resetting it.
				forceBuffer.NgKS();
				force.ggKw(forceCalculator.NNDI(nodeData, context, forceBuffer));
			}
			return force;
		}
	}
}
