/*
 * Gives constraint-layout nodes a shared base: an attached item, a child list, a parent link and
 * three flags. It also supplies neutral defaults: weight 1, zero insets, zero minimum size and
 * four extra extents of 0. Subclasses must supply the bounds getter, the bounds setter and MNw8.
 * The parent link and the child list are kept consistent only through hXum, which moves a node
 * under a new parent.
 */
using zaldaNia.Geometry;

namespace W3
{
	internal abstract class ConstraintLayoutNodeBase : IConstraintLayoutNode
	{
		protected object kXuE;

		/// <summary>
		/// hXum reads and changes this list directly on other instances. GetChildren returns this
		/// same list object, so changes made through it bypass the parent link.
		/// </summary>
		protected ArrayList<IConstraintLayoutNode> oXu3 = new ArrayList<IConstraintLayoutNode>();

		protected ConstraintLayoutNodeBase kXuY;

		private bool primaryFlag;

		private bool secondaryFlag;

		private bool tertiaryFlag;

		public abstract RectD CNwD();

		public abstract void CNwj(RectD bounds);

		public abstract bool MNw8();

		protected ConstraintLayoutNodeBase(object item)
		{
			kXuE = item;
		}

		public object JNww()
		{
			return kXuE;
		}

		public virtual double bNwT()
		{
			return 1.0;
		}

		public virtual InsetsD GetInsets()
		{
			return new InsetsD(0.0, 0.0, 0.0, 0.0);
		}

		public virtual SizeD GetMinimumSize()
		{
			return SizeD.Zero;
		}

		public ArrayList<IConstraintLayoutNode> GetChildren()
		{
			return oXu3;
		}

		public IConstraintLayoutNode GetParent()
		{
			return kXuY;
		}

		public virtual bool pNwK()
		{
			return primaryFlag;
		}

		public virtual void KNwb(bool value)
		{
			primaryFlag = value;
		}

		public bool MNwa()
		{
			return secondaryFlag;
		}

		public void xXuy(bool value)
		{
			secondaryFlag = value;
		}

		public bool DNw9()
		{
			return tertiaryFlag;
		}

		public void eXuN(bool value)
		{
			tertiaryFlag = value;
		}

		public virtual bool wNwP()
		{
			return false;
		}

		public virtual int ANwO()
		{
			return 0;
		}

		public virtual double HNwo()
		{
			return 0.0;
		}

		public virtual double qNwG()
		{
			return 0.0;
		}

		public virtual double ENwQ()
		{
			return 0.0;
		}

		public virtual double FNwi()
		{
			return 0.0;
		}

		public virtual void rNwr()
		{
		}

		public ConstraintLayoutNodeBase TXuL()
		{
			return kXuY;
		}

		/// <summary>
		/// Detaches this item from its current parent's child list before adding it to the new one,
		/// so it never sits in two parents' child lists at once. The parent must not be null.
		/// </summary>
		internal void hXum(ConstraintLayoutNodeBase parent)
		{
			if (kXuY != null)
			{
				kXuY.oXu3.RemoveItem(this);
			}
			kXuY = parent;
			parent.oXu3.Append(this);
		}
	}
}
