/*
 * Implements G2HK with fixed answers: yNSt is true, dNSp is 1.0, NNSF is 1, and every per-node
 * query returns 0 or false except xNSq, which asks the OrthogonalRepresentation given to eNiT
 * whether the node is original, so eNiT must run first.
 */
using Node = zaldaNia.Layout.Graph.Node;

namespace W3
{
	internal sealed class P2ny : G2HK
	{
		private OrthogonalRepresentation orderProvider;

		public bool yNSt()
		{
			return true;
		}

		public void eNiT(OrthogonalRepresentation value)
		{
			orderProvider = value;
		}

		public bool xNSq(Node node)
		{
			return orderProvider.IsOriginal(node);
		}

		public int bNSk(Node node)
		{
			return 0;
		}

		public int zNSh(Node node)
		{
			return 0;
		}

		/// <summary>
		/// This method always returns false.
		/// </summary>
		public bool YNSV(Node node)
		{
			return false;
		}

		public double dNSp()
		{
			return 1.0;
		}

		public int NNSF()
		{
			return 1;
		}

		/// <summary>
		/// This method always returns false.
		/// </summary>
		public bool ANSf()
		{
			return false;
		}

		public int qNS0(Node node)
		{
			return 0;
		}

		public int oNSI(Node node)
		{
			return 0;
		}

		public void Dispose()
		{
		}
	}
}
