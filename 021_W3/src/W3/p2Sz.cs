/*
 * Immutable record of four short values and one flag, attached to edges. s2io.ApplyLayout reads
 * one map of these under N2Dl and one under o2Du. Besides plain getters, three tests each check a
 * single value: a2DE is true unless the second value is 2, y2Dd checks the first for 1, and I2DY
 * checks the third for 2.
 */
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
namespace W3
{
	internal sealed class p2Sz
	{
		public static readonly EdgeDataKey<p2Sz> N2Dl = bXdP.rXgs;
		public static readonly EdgeDataKey<p2Sz> o2Du = bXdP.vXg6;
		private readonly short firstValue;
		private readonly short secondValue;
		private readonly short thirdValue;
		private readonly bool flag;
		private readonly short fourthValue;
		/// <summary>
		/// Values are stored as given; no range is checked.
		/// </summary>
		public p2Sz(short first, short second, short third, bool option, short fourth)
		{
			firstValue = first;
			secondValue = second;
			thirdValue = third;
			flag = option;
			fourthValue = fourth;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short C2DW()
		{
			return firstValue;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short j2D7()
		{
			return secondValue;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short C2D5()
		{
			return thirdValue;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool X2DN()
		{
			return flag;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public short h2Dm()
		{
			return fourthValue;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool a2DE()
		{
			return !(j2D7() == 2);
		}
		public bool y2Dd()
		{
			return C2DW() == 1;
		}
		[System.Runtime.CompilerServices.SpecialName]
		public bool I2DY()
		{
			return C2D5() == 2;
		}
	}
}
