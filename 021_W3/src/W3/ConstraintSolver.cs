/*
 * Solves one-dimensional separation constraints of the form left + gap <= right (or equal, for
 * equality constraints) by grouping variables into blocks that move as one. Each Constraint links
 * two Variables and registers itself in their in- and out-lists. A Variable's position is its
 * Block's position plus its own offset. Solver repeatedly takes the most urgent constraint from
 * PriorityConstraintQueue, which keeps per-priority min-heaps keyed by slack, and either hands it
 * to blocks.MergeComponents or splits the shared block along its tree of active constraints. Heap
 * keys must be refreshed whenever block positions change, which Block does after merges, splits
 * and recomputes; BlockManager optionally pools Block objects.
 */
namespace W3
{
	/// <summary>
	/// Requires left.GetPosition() + gap &lt;= right.GetPosition(), or equality when that flag is
	/// set; the constructors are private, so every instance comes from a Create overload and is
	/// registered with both of its variables.
	/// </summary>
	internal sealed class Constraint : qXeW, System.IComparable
	{
		internal readonly Variable left;
		internal readonly Variable right;
		/// <summary>
		/// True while the constraint is one of the links holding its block together; Block.Merge
		/// sets it, while Block.Split and PriorityConstraintQueue.Add clear it.
		/// </summary>
		internal bool active;
		internal readonly double gap;
		/// <summary>
		/// Written by Block.ComputeLagrangeMultipliers; the smallest non-equality value decides
		/// where a block is split.
		/// </summary>
		internal double lagrangeMultiplier;
		/// <summary>
		/// Set by Solver.Satisfy when the constraint is given up on; such a constraint reports
		/// MaxValue slack and is not queued until ResetUnsatisfiableConstraints clears the flag.
		/// </summary>
		internal bool unsatisfiable;
		/// <summary>
		/// Holds the constraint's place in a queue heap; Add refuses a constraint that still has
		/// one, and Block.UpdateHeapKeys re-keys only constraints that have one.
		/// </summary>
		internal Heap.HeapItem heapItem;

		private LayouterConstraintKind data;
		private readonly bool equality;

		private Constraint(Variable left, double gap, Variable right, LayouterConstraintKind data) : this(left, gap, right, false)
		{
			SetData(data);
		}

		private Constraint(Variable left, double gap, Variable right) : this(left, gap, right, false)
		{
		}

		private ConstraintPriority priority;

		/// <summary>
		/// Every constraint starts at priority gPm and equality ones are moved to PPN, though the
		/// queue files equality constraints under heaps[0] whatever their priority.
		/// </summary>
		private Constraint(Variable left, double gap, Variable right, bool equality)
		{
			priority = ConstraintPriority.gPm;
			this.left = left;
			this.right = right;
			this.gap = gap;
			this.equality = equality;
			if (equality)
			{
				SetPriority(ConstraintPriority.PPN);
			}
		}

		/// <summary>
		/// Registration in both lists is what lets VisitNeighbors, CanReach and UpdateHeapKeys
		/// reach the constraint from either end; all three overloads register the same way.
		/// </summary>
		internal static Constraint Create(Variable left, double gap, Variable right, LayouterConstraintKind data)
		{
			Constraint constraint = new Constraint(left, gap, right, data);
			left.GetOutConstraints().Append(constraint);
			right.GetInConstraints().Append(constraint);
			return constraint;
		}

		internal static Constraint Create(Variable left, double gap, Variable right)
		{
			Constraint constraint = new Constraint(left, gap, right);
			left.GetOutConstraints().Append(constraint);
			right.GetInConstraints().Append(constraint);
			return constraint;
		}

		internal static Constraint Create(Variable left, double gap, Variable right, bool equality)
		{
			Constraint constraint = new Constraint(left, gap, right, equality);
			left.GetOutConstraints().Append(constraint);
			right.GetInConstraints().Append(constraint);
			return constraint;
		}

		internal ConstraintPriority GetPriority()
		{
			return priority;
		}

		internal void SetPriority(ConstraintPriority value)
		{
			priority = value;
		}

		internal LayouterConstraintKind GetData()
		{
			return data;
		}

		internal void SetData(LayouterConstraintKind value)
		{
			data = value;
		}

		internal bool IsEquality()
		{
			return equality;
		}

		internal double GetGap()
		{
			return gap;
		}

		/// <summary>
		/// Amount by which the constraint is over-satisfied: left at 0, gap 10 and right at 5 give
		/// 5 - 10 - 0 = -5, a violation of 5. Unsatisfiable constraints report MaxValue so they
		/// never look violated.
		/// </summary>
		internal double Slack()
		{
			if (!unsatisfiable)
			{
				return right.GetPosition() - gap - left.GetPosition();
			}
			return double.MaxValue;
		}

		internal void SetActive(bool value)
		{
			active = value;
		}

		internal bool IsActive()
		{
			return active;
		}

		internal Variable GetLeft()
		{
			return left;
		}

		internal Variable GetRight()
		{
			return right;
		}

		internal double GetLagrangeMultiplier()
		{
			return lagrangeMultiplier;
		}

		internal void SetLagrangeMultiplier(double value)
		{
			lagrangeMultiplier = value;
		}

		internal bool IsUnsatisfiable()
		{
			return unsatisfiable;
		}

		internal void SetUnsatisfiable(bool value)
		{
			unsatisfiable = value;
		}

		/// <summary>
		/// Orders by priority alone through the sbyte values, ignoring slack; the cast throws
		/// InvalidCastException if obj is not a Constraint.
		/// </summary>
		public int CompareTo(object obj)
		{
			Constraint other = (Constraint)obj;
			return W3.IEnumerableExtensions.Compare((sbyte)GetPriority(), (sbyte)other.GetPriority());
		}
	}

	internal static class ConstraintQueues
	{
		/// <summary>
		/// Keeps six min-heaps keyed by slack; equality constraints go to heaps[0] and the others
		/// to the heap indexed by their priority, so priority values must fall in 0..5.
		/// </summary>
		internal sealed class PriorityConstraintQueue : OXMW
		{
			private readonly Heap[] heaps;

			internal PriorityConstraintQueue()
			{
				heaps = new Heap[6];
				for (int i = 0; i < heaps.Length; i++)
				{
					heaps[i] = new Heap();
				}
			}

			/// <summary>
			/// The key is the slack at call time and stays current only through
			/// Block.UpdateHeapKeys. Unsatisfiable constraints are dropped without error, and a
			/// queued constraint is marked inactive.
			/// </summary>
			public void Add(Constraint constraint)
			{
				if (constraint.heapItem != null)
				{
					throw new System.Exception("Constraint is already inactive");
				}
				if (constraint.IsUnsatisfiable())
				{
					return;
				}
				constraint.heapItem = GetHeap(constraint).Insert(constraint.Slack(), constraint);
				constraint.SetActive(false);
			}

			/// <summary>
			/// Expects the constraint to be queued, since Delete works on its heapItem.
			/// </summary>
			public void Remove(Constraint constraint)
			{
				Heap.HeapItem item = constraint.heapItem;
				GetHeap(constraint).Delete(item);
				constraint.heapItem = null;
			}

			/// <summary>
			/// Scans heaps from index 0 upward and looks only at each heap's minimum. An equality
			/// minimum is returned at once; otherwise the lowest slack wins, but the scan stops at
			/// the first slack below -0.0001, so a lower-index heap beats a more violated
			/// constraint further on. E.g. minima of -0.5 in heaps[1] and -3 in heaps[2] yield the
			/// heaps[1] constraint.
			/// </summary>
			public Constraint RNwt()
			{
				double minSlack = double.MaxValue;
				Constraint result = null;
				for (int i = 0; i < heaps.Length; i++)
				{
					if (!heaps[i].Empty)
					{
						Constraint candidate = (Constraint)heaps[i].GetMin().GetValue();
						double slack = candidate.Slack();
						if (candidate.IsEquality())
						{
							minSlack = slack;
							result = candidate;
							break;
						}
						if (slack < minSlack)
						{
							minSlack = slack;
							result = candidate;
							if (minSlack < -0.0001)
							{
								break;
							}
						}
					}
				}
				// Only a result that Satisfy will act on (equality or violated) is extracted; a
				// satisfied minimum is returned but stays queued with its heapItem, and that
				// return is what ends Satisfy's loop.
				if (result != null && (result.IsEquality() || minSlack < -0.0001))
				{
					GetHeap(result).ExtractMin();
					result.heapItem = null;
				}
				return result;
			}

			/// <summary>
			/// Add, Remove and RNwt must all find the same heap, so a queued constraint's priority
			/// must not change while it is queued.
			/// </summary>
			private Heap GetHeap(Constraint constraint)
			{
				if (constraint.IsEquality())
				{
					return heaps[0];
				}
				return heaps[(int)(sbyte)constraint.GetPriority()];
			}

			void OXMW.Add(qXeW value) => Add((Constraint)value);

			void OXMW.Remove(qXeW obj) => Remove((Constraint)obj);

			qXeW OXMW.RNwt() => RNwt();
		}
	}

	internal class Solver
	{
		private readonly zaldaNia.Layout.Graph.LayoutAbortController abortController;
		private readonly BlockManager blockManager;
		private readonly Variable[] variables;
		private readonly Constraint[] constraints;
		/// <summary>
		/// Set by AddConstraints; makes Solve run another Satisfy pass that does not count as an
		/// iteration.
		/// </summary>
		private bool constraintsAdded;
		private readonly int maxIterations;
		private OXMW queue;
		/// <summary>
		/// Constraints given up on during Satisfy, kept so ResetUnsatisfiableConstraints can queue
		/// them again.
		/// </summary>
		private readonly ArrayList<Constraint> unsatisfiableConstraints;

		private sealed class NoOpSatisfyListener : ISatisfyListener
		{
			public void OnSatisfied()
			{
			}
		}

		internal interface ISatisfyListener
		{
			void OnSatisfied();
		}

		/// <summary>
		/// Called once at the end of every Satisfy pass; the no-op default spares a null check.
		/// </summary>
		private ISatisfyListener satisfyListener = new NoOpSatisfyListener();
		internal ComponentSet blocks;

		internal Solver(ArrayList<Variable> variables, ArrayList<Constraint> constraints, BlockManager variableBlockManager = null) : this(variables, constraints, (zaldaNia.Layout.Graph.LayoutAbortController)null, variableBlockManager)
		{
		}

		/// <summary>
		/// maxIterations defaults to int.MaxValue, leaving the cost-change test as the usual stop.
		/// </summary>
		internal Solver(ArrayList<Variable> variables, ArrayList<Constraint> constraints, zaldaNia.Layout.Graph.LayoutAbortController layoutAbortController, BlockManager variableBlockManager = null) : this(variables, constraints, layoutAbortController, 2147483647, variableBlockManager)
		{
		}

		/// <summary>
		/// Copies both lists into arrays, so later edits to the caller's lists are not seen by the
		/// solver.
		/// </summary>
		internal Solver(ArrayList<Variable> variables, ArrayList<Constraint> constraints, zaldaNia.Layout.Graph.LayoutAbortController abortController, int maxIterations, BlockManager variableBlockManager = null)
		{
			blockManager = variableBlockManager;
			this.abortController = abortController;
			this.variables = new Variable[variables.Size()];
			this.constraints = new Constraint[constraints.Size()];
			unsatisfiableConstraints = new ArrayList<Constraint>();
			for (int i = 0; i < variables.Size(); i++)
			{
				this.variables[i] = variables.Get(i);
			}
			for (int j = 0; j < constraints.Size(); j++)
			{
				Constraint constraint = constraints.Get(j);
				this.constraints[j] = constraint;
			}
			this.maxIterations = maxIterations;
		}

		/// <summary>
		/// Builds fresh blocks, queues every constraint, then repeats Satisfy until Cost() changes
		/// by no more than 0.0001 between passes, maxIterations counted passes have run, or the
		/// abort controller fires. Passes forced by AddConstraints are not counted and run even
		/// past the limit; e.g. costs 12.0 then 12.00005 end the loop. Pooled blocks are handed
		/// back to the manager before the last cost is returned.
		/// </summary>
		internal double Solve()
		{
			blocks = new ComponentSet(variables, blockManager);
			InitializeQueue();
			Satisfy();
			double cost = Cost();
			double previousCost = double.MaxValue;
			for (int iteration = 0; constraintsAdded || (iteration < maxIterations && System.Math.Abs(previousCost - cost) > 0.0001); previousCost = cost, cost = Cost())
			{
				if (IsAborted())
				{
					break;
				}
				if (!constraintsAdded)
				{
					iteration++;
				}
				constraintsAdded = false;
				Satisfy();
			}
			blockManager?.ReleaseAll();
			return cost;
		}

		/// <summary>
		/// Clears per-solve state on every constraint before queueing it; clearing heapItem first
		/// matters because Add throws for a constraint that still has one, as after an earlier
		/// solve.
		/// </summary>
		internal void InitializeQueue()
		{
			queue = new ConstraintQueues.PriorityConstraintQueue();
			unsatisfiableConstraints.ClearAll();
			for (int i = 0; i < constraints.Length; i++)
			{
				Constraint constraint = constraints[i];
				constraint.heapItem = null;
				constraint.SetActive(false);
				constraint.SetUnsatisfiable(false);
				constraint.SetLagrangeMultiplier(0d);
				queue.Add(constraint);
			}
		}

		internal void SetSatisfyListener(ISatisfyListener listener)
		{
			satisfyListener = listener;
		}

		/// <summary>
		/// Works while the queue yields a constraint that is equality or violated by more than
		/// 0.0001. Ends in different blocks go to blocks.MergeComponents. Ends in one block are
		/// either given up on, when a chain of active constraints leads from right back to left, or
		/// the block is split at the smallest-multiplier constraint on the left-to-right path and
		/// the current constraint is then requeued or merged.
		/// </summary>
		internal void Satisfy()
		{
			blocks.SplitComponents(queue, -0.0001);
			Constraint constraint = GetNextConstraint();
			// Reused buffer that SplitBetween fills with the left and right halves; cleared after
			// each successful split.
			ArrayList<Block> splitBlocks = new ArrayList<Block>(2);
			while (constraint != null && (constraint.IsEquality() || constraint.Slack() < -0.0001))
			{
				Block leftBlock = constraint.GetLeft().GetBlock();
				Block rightBlock = constraint.GetRight().GetBlock();
				if (!leftBlock.Equals(rightBlock))
				{
					blocks.MergeComponents(constraint);
				}
				else
				{
					// An active chain from the right variable back to the left one forms a
					// directed cycle with this constraint, so splitting cannot help and it is
					// recorded as unsatisfiable.
					if (leftBlock.CanReach(constraint.GetRight(), constraint.GetLeft()))
					{
						constraint.SetUnsatisfiable(true);
						unsatisfiableConstraints.Append(constraint);
						constraint = GetNextConstraint();
						continue;
					}
					Constraint splitConstraint = leftBlock.SplitBetween(constraint, splitBlocks, blockManager);
					// Null means the path holds no forward non-equality constraint to split at, so
					// the constraint is given up on.
					if (splitConstraint != null)
					{
						// The new blocks are added before the old one is removed; the split
						// constraint is now inactive and returns to the queue in case it becomes
						// violated again.
						blocks.AddComponent(splitBlocks.Get(0));
						blocks.AddComponent(splitBlocks.Get(1));
						blocks.RemoveComponent(leftBlock);
						queue.Add(splitConstraint);
						splitBlocks.ClearAll();
					}
					else
					{
						constraint.SetUnsatisfiable(true);
						unsatisfiableConstraints.Append(constraint);
						constraint = GetNextConstraint();
						continue;
					}
					// The split moved both halves: if the constraint is now met it simply waits in
					// the queue, otherwise it joins the two new blocks.
					if (constraint.Slack() >= 0d)
					{
						queue.Add(constraint);
					}
					else
					{
						blocks.MergeComponents(constraint);
					}
				}
				constraint = GetNextConstraint();
			}
			satisfyListener.OnSatisfied();
		}

		/// <summary>
		/// The flag is cleared before Add, which would otherwise drop the constraint; keys use the
		/// slack at this moment.
		/// </summary>
		internal void ResetUnsatisfiableConstraints()
		{
			for (int i = 0; i < unsatisfiableConstraints.Size(); i++)
			{
				Constraint constraint = unsatisfiableConstraints.Get(i);
				constraint.SetUnsatisfiable(false);
				queue.Add(constraint);
			}
			unsatisfiableConstraints.ClearAll();
		}

		internal Constraint GetNextConstraint()
		{
			return (Constraint)queue.RNwt();
		}

		/// <summary>
		/// Both ends must already belong to a block, and each constraint must not be queued already
		/// or Add throws. Setting constraintsAdded makes a running Solve loop do at least one more
		/// uncounted Satisfy pass.
		/// </summary>
		internal void AddConstraints(ArrayList<Constraint> newConstraints)
		{
			if (newConstraints.Size() == 0)
			{
				return;
			}
			for (int i = 0; i < newConstraints.Size(); i++)
			{
				Constraint constraint = newConstraints.Get(i);
				if (constraint.left.block == null || constraint.right.block == null)
				{
					throw new System.ArgumentException("Constraint is defined on variable that is not in scope");
				}
				queue.Add(constraint);
			}
			constraintsAdded = true;
		}

		internal double Cost()
		{
			return blocks.GetTotalBendCount();
		}

		/// <summary>
		/// Counts constraints whose left + gap exceeds right by more than 1e-05, regardless of
		/// equality or unsatisfiable flags: left 0, gap 10 and right 9.9 counts, right 9.999995
		/// does not.
		/// </summary>
		internal static int CountViolatedConstraints(Constraint[] constraints)
		{
			int count = 0;
			for (int i = 0; i < constraints.Length; i++)
			{
				Constraint constraint = constraints[i];
				if (constraint.GetLeft().GetPosition() + constraint.GetGap() > constraint.GetRight().GetPosition() + 1e-05)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// A null controller means the solve is never aborted.
		/// </summary>
		private bool IsAborted()
		{
			return abortController != null && abortController.Check();
		}

		/// <summary>
		/// Lists positions as "v0=1.5, v1=3", numbered by array index.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			for (int i = 0; i < variables.Length; i++)
			{
				builder.Append("v");
				builder.Append(i);
				builder.Append("=");
				builder.Append(variables[i].GetPosition());
				if (i < variables.Length - 1)
				{
					builder.Append(", ");
				}
			}
			return builder.ToString();
		}
	}

	/// <summary>
	/// Binary min-heap stored in a list; each HeapItem carries its own index so it can be re-keyed
	/// or deleted in place, and every swap must keep that index equal to the item's slot.
	/// </summary>
	internal sealed class Heap
	{
		private readonly ArrayList<HeapItem> items;

		/// <summary>
		/// Moves the item toward the root while its parent's key is strictly greater; it assumes
		/// the new key is not larger than the old one, and ChangeKey picks the direction when that
		/// is unknown.
		/// </summary>
		public void DecreaseKey(HeapItem item, double key)
		{
			item.SetKey(key);
			while (GetParent(item) != null && GetParent(item).GetKey() > key)
			{
				Swap(item, GetParent(item));
			}
		}

		/// <summary>
		/// Lowering the key to double.MinValue, the most negative double, lifts the item to the
		/// root so ExtractMin removes it.
		/// </summary>
		public void Delete(HeapItem item)
		{
			DecreaseKey(item, double.MinValue);
			ExtractMin();
		}

		public void IncreaseKey(HeapItem item, double key)
		{
			item.SetKey(key);
			SiftDown(item);
		}

		public void ChangeKey(HeapItem item, double key)
		{
			if (item.GetKey() > key)
			{
				DecreaseKey(item, key);
			}
			else if (item.GetKey() < key)
			{
				IncreaseKey(item, key);
			}
		}

		/// <summary>
		/// Both placements read the items' old indices, so the stored indices are exchanged only
		/// afterwards.
		/// </summary>
		private void Swap(HeapItem first, HeapItem second)
		{
			items.v3w(first.GetIndex(), second);
			items.v3w(second.GetIndex(), first);
			int index = first.GetIndex();
			first.SetIndex(second.GetIndex());
			second.SetIndex(index);
		}

		/// <summary>
		/// Appends at the end with key MaxValue and lowers it to the real key, reusing DecreaseKey
		/// as the sift-up; the returned item is the handle for later key changes.
		/// </summary>
		public HeapItem Insert(double key, object value)
		{
			HeapItem item = new HeapItem(this, double.MaxValue, value, items.Size());
			items.Append(item);
			DecreaseKey(item, key);
			return item;
		}

		internal class HeapItem
		{
			private readonly Heap heap;

			private double key;

			private int index;
			private readonly object value;

			internal HeapItem(Heap heap, double key, object value, int index)
			{
				SetKey(key);
				this.value = value;
				SetIndex(index);
				this.heap = heap;
			}

			public Heap GetHeap()
			{
				return heap;
			}

			public double GetKey()
			{
				return key;
			}

			public void SetKey(double newKey)
			{
				key = newKey;
			}

			public int GetIndex()
			{
				return index;
			}

			public void SetIndex(int newIndex)
			{
				index = newIndex;
			}

			public override string ToString()
			{
				return "HeapItem [key=" + GetKey() + ", value=" + GetValue() + ", index=" + GetIndex() + "]";
			}

			public object GetValue()
			{
				return value;
			}

			/// <summary>
			/// Goes through the owning heap so the item moves in whichever direction the new key
			/// needs; an equal key leaves it in place.
			/// </summary>
			public void UpdateKey(double newKey)
			{
				GetHeap().ChangeKey(this, newKey);
			}
		}

		public HeapItem GetMin()
		{
			return GetRoot();
		}

		/// <summary>
		/// Swaps the root with the last item, drops the last slot, then sifts the moved item down;
		/// with one item the swap is with itself and SiftDown finds no children. Callers check
		/// Empty first, as RNwt does.
		/// </summary>
		public HeapItem ExtractMin()
		{
			HeapItem min = GetMin();
			HeapItem last = items.Get(items.Size() - 1);
			Swap(min, last);
			CollectionOps.RemoveLast(items);
			SiftDown(last);
			return min;
		}

		public HeapItem GetRightChild(HeapItem item)
		{
			if (RightChildIndex(item.GetIndex()) >= items.Size())
			{
				return null;
			}
			return items.Get(RightChildIndex(item.GetIndex()));
		}

		public HeapItem GetLeftChild(HeapItem item)
		{
			if (LeftChildIndex(item.GetIndex()) >= items.Size())
			{
				return null;
			}
			return items.Get(LeftChildIndex(item.GetIndex()));
		}

		public HeapItem GetRoot()
		{
			if (!items.IsEmpty())
			{
				return items.Get(0);
			}
			return null;
		}

		/// <summary>
		/// The root is recognised by reference to items[0].
		/// </summary>
		public HeapItem GetParent(HeapItem item)
		{
			if (item == GetRoot())
			{
				return null;
			}
			return items.Get(ParentIndex(item.GetIndex()));
		}

		private int LeftChildIndex(int index)
		{
			return index * 2 + 1;
		}

		private int RightChildIndex(int index)
		{
			return index * 2 + 2;
		}

		/// <summary>
		/// Inverse of 2i+1 and 2i+2: index 5 gives 6 / 2 - 1 = 2 and index 4 gives 5 / 2 - 1 = 1.
		/// </summary>
		private int ParentIndex(int index)
		{
			return (index + 1) / 2 - 1;
		}

		/// <summary>
		/// Floor of log2 of the size plus one: 6 items give 2 + 1 = 3 levels.
		/// </summary>
		public int Height()
		{
			return (int)(System.Math.Log(Size()) / System.Math.Log(2d)) + 1;
		}

		public bool HasLeftChild(HeapItem item)
		{
			return GetLeftChild(item) != null;
		}

		public bool HasRightChild(HeapItem item)
		{
			return GetRightChild(item) != null;
		}

		/// <summary>
		/// Takes the smaller child (the right one only if it is strictly smaller, or if there is no
		/// left child) and swaps while that child's key is below the item's; equal keys stop the
		/// descent.
		/// </summary>
		public void SiftDown(HeapItem item)
		{
			HeapItem child = GetLeftChild(item);
			if (child == null || (HasRightChild(item) && GetRightChild(item).GetKey() < child.GetKey()))
			{
				child = GetRightChild(item);
			}
			if (child != null && child.GetKey() < item.GetKey())
			{
				Swap(child, item);
				SiftDown(item);
			}
		}

		public bool Empty
		{
			get
			{
				if (Size() == 0)
				{
					return true;
				}
				return false;
			}
		}

		public int Size()
		{
			return items.Size();
		}

		public HeapItem GetItem(int index)
		{
			return items.Get(index);
		}

		public Heap()
		{
			items = new ArrayList<HeapItem>();
		}
	}

	internal sealed class Variable
	{
		private double weight;
		private double desiredPosition;
		/// <summary>
		/// Distance from the block's reference position; Block rewrites it during merges and
		/// splits.
		/// </summary>
		private double offset;
		internal readonly ArrayList<Constraint> inConstraints;
		internal readonly ArrayList<Constraint> outConstraints;
		internal Block block;

		internal Variable() : this(1d, 0d)
		{
		}

		internal Variable(double weight, double desiredPosition)
		{
			inConstraints = new ArrayList<Constraint>();
			outConstraints = new ArrayList<Constraint>();
			this.weight = weight;
			this.desiredPosition = desiredPosition;
		}

		internal double GetOffset()
		{
			return offset;
		}

		internal void SetOffset(double value)
		{
			offset = value;
		}

		internal double GetDesiredPosition()
		{
			return desiredPosition;
		}

		internal void SetDesiredPosition(double value)
		{
			desiredPosition = value;
		}

		internal double GetWeight()
		{
			return weight;
		}

		internal void SetWeight(double value)
		{
			weight = value;
		}

		/// <summary>
		/// Requires a block: offset 10 in a block at 5 gives 15.
		/// </summary>
		internal double GetPosition()
		{
			return block.GetPosition() + offset;
		}

		internal ArrayList<Constraint> GetInConstraints()
		{
			return inConstraints;
		}

		internal ArrayList<Constraint> GetOutConstraints()
		{
			return outConstraints;
		}

		internal Block GetBlock()
		{
			return block;
		}

		internal void SetBlock(Block value)
		{
			block = value;
		}

		/// <summary>
		/// Derivative of weight * (position - desired)^2: weight 1, position 5, desired 3 gives 4.
		/// </summary>
		internal double GetDerivative()
		{
			return 2d * weight * (GetPosition() - GetDesiredPosition());
		}

		/// <summary>
		/// Visits in-constraints (neighbor on the left) before out-constraints (neighbor on the
		/// right), keeping only active ones and skipping exclude. Block traversals pass the parent
		/// variable as exclude and rely on a block's active constraints forming a tree, so that
		/// alone stops them from walking back.
		/// </summary>
		internal void VisitNeighbors(Variable exclude, IConstraintVisitor visitor)
		{
			for (int i = 0; i < inConstraints.Size(); i++)
			{
				Constraint constraint = inConstraints.Get(i);
				VisitIfActive(exclude, visitor, constraint, constraint.GetLeft());
			}
			for (int j = 0; j < outConstraints.Size(); j++)
			{
				Constraint constraint = outConstraints.Get(j);
				VisitIfActive(exclude, visitor, constraint, constraint.GetRight());
			}
		}

		/// <summary>
		/// Same neighbors in reverse order; pushed on Block's pending stack this way, they pop in
		/// VisitNeighbors order.
		/// </summary>
		internal void VisitNeighborsReversed(Variable exclude, IConstraintVisitor visitor)
		{
			for (int i = outConstraints.Size() - 1; i >= 0; i--)
			{
				Constraint constraint = outConstraints.Get(i);
				VisitIfActive(exclude, visitor, constraint, constraint.GetRight());
			}
			for (int j = inConstraints.Size() - 1; j >= 0; j--)
			{
				Constraint constraint = inConstraints.Get(j);
				VisitIfActive(exclude, visitor, constraint, constraint.GetLeft());
			}
		}

		private void VisitIfActive(Variable exclude, IConstraintVisitor visitor, Constraint constraint, Variable neighbor)
		{
			if (constraint.IsActive() && exclude != neighbor)
			{
				visitor.Visit(constraint, neighbor);
			}
		}

		internal interface IConstraintVisitor
		{
			void Visit(Constraint constraint, Variable neighbor);
		}
	}

	/// <summary>
	/// Variables moved as one: each member sits at the block position plus its offset, and the
	/// block position minimizes the weighted squared distance from desired positions. Traversals
	/// share the pending stack and reusable visitor objects, so only one traversal may run on a
	/// block at a time.
	/// </summary>
	internal sealed class Block
	{
		private readonly ArrayList<Variable> variables;
		private double position;
		internal int id;
		private readonly PositionAccumulator accumulator = new PositionAccumulator();
		private readonly OffsetVisitor offsetVisitor;
		private readonly ArrayList<TreeFrame> pending;
		private readonly ArrayList<TreeFrame> postOrder;
		private readonly TreeVisitor treeVisitor;
		private readonly MinMultiplierVisitor minMultiplierVisitor;
		private readonly MinPathMultiplierVisitor minPathMultiplierVisitor;
		private readonly PathSearchVisitor pathSearchVisitor;
		internal Block(Variable variable, int id)
		{
			offsetVisitor = new OffsetVisitor(this);
			pending = new ArrayList<TreeFrame>(30);
			postOrder = new ArrayList<TreeFrame>(30);
			treeVisitor = new TreeVisitor(this);
			minMultiplierVisitor = new MinMultiplierVisitor();
			minPathMultiplierVisitor = new MinPathMultiplierVisitor();
			pathSearchVisitor = new PathSearchVisitor(this);
			variables = new ArrayList<Variable>();
			variable.SetOffset(0d);
			AddVariable(variable);
			this.id = id;
		}

		internal ArrayList<Variable> GetVariables()
		{
			return variables;
		}

		internal void SetId(int value)
		{
			id = value;
		}

		/// <summary>
		/// Position is recomputed from running sums after each addition, so it is correct at every
		/// step of a merge or rebuild.
		/// </summary>
		internal void AddVariable(Variable variable)
		{
			variable.SetBlock(this);
			variables.Append(variable);
			accumulator.Add(variable);
			position = accumulator.ComputePosition();
		}

		internal double GetPosition()
		{
			return position;
		}

		/// <summary>
		/// Any position change alters the slack of constraints touching the members, so every
		/// queued one is re-keyed; constraints with no heapItem are skipped.
		/// </summary>
		private void UpdateHeapKeys()
		{
			for (int i = 0; i < variables.Size(); i++)
			{
				Variable variable = variables.Get(i);
				for (int j = 0; j < variable.outConstraints.Size(); j++)
				{
					Constraint constraint = variable.outConstraints.Get(j);
					if (constraint.heapItem != null)
					{
						constraint.heapItem.UpdateKey(constraint.Slack());
					}
				}
				for (int k = 0; k < variable.inConstraints.Size(); k++)
				{
					Constraint constraint = variable.inConstraints.Get(k);
					if (constraint.heapItem != null)
					{
						constraint.heapItem.UpdateKey(constraint.Slack());
					}
				}
			}
		}

		/// <summary>
		/// Shifts the other block's offsets by distance into this block's frame and adopts its
		/// variables, activating the joining constraint; e.g. distance 12 moves an offset of 3 to
		/// 15. The other block's variables now point here.
		/// </summary>
		internal void Merge(Block other, Constraint constraint, double distance)
		{
			constraint.SetActive(true);
			for (int i = 0; i < other.variables.Size(); i++)
			{
				Variable variable = other.variables.Get(i);
				variable.SetOffset(variable.GetOffset() + distance);
				AddVariable(variable);
			}
			position = accumulator.ComputePosition();
			UpdateHeapKeys();
		}

		/// <summary>
		/// Deactivates the constraint first so the rebuilds from its two ends each stop at it and
		/// yield disjoint halves; result receives the left half, then the right.
		/// </summary>
		internal static void Split(Constraint constraint, ArrayList<Block> result, BlockManager manager)
		{
			constraint.SetActive(false);
			Block leftBlock = BuildBlock(constraint.GetLeft(), manager);
			Block rightBlock = BuildBlock(constraint.GetRight(), manager);
			result.Append(leftBlock);
			result.Append(rightBlock);
			leftBlock.UpdateHeapKeys();
			rightBlock.UpdateHeapKeys();
		}

		/// <summary>
		/// The root keeps offset 0 from Create and every other member's offset is recomputed
		/// relative to it.
		/// </summary>
		private static Block BuildBlock(Variable variable, BlockManager manager)
		{
			Block block = Create(variable, -1, manager);
			block.Populate(variable);
			block.UpdateHeapKeys();
			return block;
		}

		/// <summary>
		/// Depth-first walk over active constraints from the root; the visitor sets each neighbor's
		/// offset before its frame is popped, so AddVariable sums the new offset. The root was
		/// already added by Create, hence its skip.
		/// </summary>
		private void Populate(Variable root)
		{
			TreeFrame rootFrame = new TreeFrame(null, null, root, null);
			pending.Append(rootFrame);
			while (!pending.IsEmpty())
			{
				TreeFrame frame = CollectionOps.RemoveLast(pending);
				if (frame != rootFrame)
				{
					AddVariable(frame.variable);
				}
				offsetVisitor.current = frame;
				frame.variable.VisitNeighborsReversed(frame.parentVariable, offsetVisitor);
			}
		}

		internal static Block Create(Variable variable, int id = -1, BlockManager manager = null)
		{
			return manager?.Acquire(variable, id) ?? new Block(variable, id);
		}

		/// <summary>
		/// Collects tree frames in pre-order, then handles them in reverse so every child is
		/// finished before its parent. Each frame's derivative grows into the sum over its subtree,
		/// which becomes the multiplier of the constraint to its parent: positive when the child is
		/// that constraint's right side, negated when it is the left. E.g. a right-side leaf with
		/// derivative 4 gives 4; a left-side one gives -4.
		/// </summary>
		private void ComputeLagrangeMultipliers(Variable root, Variable.IConstraintVisitor postVisitor)
		{
			TreeFrame rootFrame = new TreeFrame(null, null, root, null);
			pending.Append(rootFrame);
			while (!pending.IsEmpty())
			{
				TreeFrame frame = CollectionOps.RemoveLast(pending);
				if (frame != rootFrame)
				{
					postOrder.Append(frame);
				}
				treeVisitor.current = frame;
				frame.variable.VisitNeighbors(frame.parentVariable, treeVisitor);
			}
			while (!postOrder.IsEmpty())
			{
				TreeFrame frame = CollectionOps.RemoveLast(postOrder);
				TreeFrame parent = frame.parent;
				if (frame.variable == frame.constraint.GetRight())
				{
					parent.derivative += frame.derivative;
					frame.constraint.SetLagrangeMultiplier(frame.derivative);
				}
				else
				{
					parent.derivative += frame.derivative;
					frame.constraint.SetLagrangeMultiplier(-frame.derivative);
				}
				if (postVisitor != null)
				{
					postVisitor.Visit(frame.constraint, frame.variable);
				}
			}
		}

		/// <summary>
		/// Roots the tree at the first member and returns the non-equality tree constraint with the
		/// smallest multiplier, or null when there is none, as in a single-variable block.
		/// </summary>
		internal Constraint FindMinLagrangeMultiplier()
		{
			minMultiplierVisitor.result = null;
			ComputeLagrangeMultipliers(variables.Get(0), minMultiplierVisitor);
			return minMultiplierVisitor.result;
		}

		/// <summary>
		/// Multipliers are computed with from as the root, so their signs match the path walk; only
		/// forward steps, where the constraint's right is the variable reached, qualify.
		/// </summary>
		private Constraint FindMinOnPath(Variable from, Variable to)
		{
			ComputeLagrangeMultipliers(from, null);
			minPathMultiplierVisitor.result = null;
			VisitPath(from, to, minPathMultiplierVisitor);
			return minPathMultiplierVisitor.result;
		}

		/// <summary>
		/// Depth-first search that stops once a frame for to is created, clears what is left on the
		/// shared stack, then reports each constraint from to back toward from. If to is
		/// unreachable the visitor is never called.
		/// </summary>
		private void VisitPath(Variable from, Variable to, Variable.IConstraintVisitor visitor)
		{
			TreeFrame rootFrame = new TreeFrame(null, null, from, null);
			pending.Append(rootFrame);
			pathSearchVisitor.found = null;
			while (!pending.IsEmpty() && pathSearchVisitor.found == null)
			{
				TreeFrame frame = CollectionOps.RemoveLast(pending);
				pathSearchVisitor.current = frame;
				pathSearchVisitor.target = to;
				frame.variable.VisitNeighbors(frame.parentVariable, pathSearchVisitor);
			}
			if (!pending.IsEmpty())
			{
				pending.ClearAll();
			}
			if (pathSearchVisitor.found != null)
			{
				for (TreeFrame frame = pathSearchVisitor.found; frame != rootFrame; frame = frame.parent)
				{
					visitor.Visit(frame.constraint, frame.variable);
				}
			}
		}

		/// <summary>
		/// Recursive search along active out-constraints only, so it follows constraint direction;
		/// recursion depth equals the path length.
		/// </summary>
		internal bool CanReach(Variable from, Variable to)
		{
			if (from == to)
			{
				return true;
			}
			for (int i = 0; i < from.GetOutConstraints().Size(); i++)
			{
				Constraint constraint = from.GetOutConstraints().Get(i);
				if (constraint.IsActive() && CanReach(constraint.GetRight(), to))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Weighted squared deviation: weight 2, position 7, desired 4 adds 2 * 9 = 18.
		/// </summary>
		internal double Cost()
		{
			double cost = 0d;
			for (int i = 0; i < variables.Size(); i++)
			{
				Variable variable = variables.Get(i);
				double deviation = variable.GetPosition() - variable.GetDesiredPosition();
				cost += deviation * deviation * variable.GetWeight();
			}
			return cost;
		}

		/// <summary>
		/// Rebuilds the sums from current offsets, weights and desired positions, needed after any
		/// of those change outside AddVariable, then re-keys the queued constraints.
		/// </summary>
		internal void RecomputePosition()
		{
			accumulator.weightedOffsetSum = (accumulator.weightedDesiredSum = (accumulator.totalWeight = 0d));
			for (int i = 0; i < variables.Size(); i++)
			{
				accumulator.Add(variables.Get(i));
			}
			position = accumulator.ComputePosition();
			UpdateHeapKeys();
		}

		/// <summary>
		/// Returns null and leaves the block untouched when the left-to-right path has no forward
		/// non-equality constraint.
		/// </summary>
		internal Constraint SplitBetween(Constraint constraint, ArrayList<Block> result, BlockManager manager)
		{
			Variable left = constraint.GetLeft();
			Variable right = constraint.GetRight();
			Constraint splitConstraint = FindMinOnPath(left, right);
			if (splitConstraint != null)
			{
				Split(splitConstraint, result, manager);
				return splitConstraint;
			}
			return null;
		}

		/// <summary>
		/// Brings a pooled block back to an empty state so BlockManager.Acquire can refill it.
		/// </summary>
		internal void Reset()
		{
			variables.ClearAll();
			id = -1;
			position = 0d;
			accumulator.Reset();
			postOrder.ClearAll();
			pending.ClearAll();
			offsetVisitor.Reset();
			treeVisitor.Reset();
			minMultiplierVisitor.Reset();
			minPathMultiplierVisitor.Reset();
			pathSearchVisitor.Reset();
		}

		private sealed class OffsetVisitor : Variable.IConstraintVisitor
		{
			internal TreeFrame current;
			private readonly Block block;
			internal OffsetVisitor(Block block)
			{
				this.block = block;
			}

			/// <summary>
			/// Places the neighbor as if the constraint were tight: current offset 0 and gap 10
			/// give a right neighbor 10 and a left neighbor -10.
			/// </summary>
			public void Visit(Constraint constraint, Variable neighbor)
			{
				TreeFrame frame = new TreeFrame(current, current.variable, neighbor, constraint);
				block.pending.Append(frame);
				bool isRight = constraint.GetRight().Equals(neighbor);
				double gap = constraint.GetGap();
				neighbor.SetOffset(current.variable.GetOffset() + (isRight ? gap : (-gap)));
			}

			public void Reset()
			{
				current = null;
			}
		}

		/// <summary>
		/// One traversal step: the variable reached, the constraint and parent used to reach it,
		/// and a derivative that ComputeLagrangeMultipliers accumulates over subtrees.
		/// </summary>
		private sealed class TreeFrame
		{
			internal readonly Variable parentVariable;

			internal readonly Variable variable;

			internal readonly Constraint constraint;

			internal double derivative;

			internal readonly TreeFrame parent;

			internal TreeFrame(TreeFrame parent, Variable parentVariable, Variable variable, Constraint constraint)
			{
				this.parentVariable = parentVariable;
				this.variable = variable;
				this.parent = parent;
				this.constraint = constraint;
				derivative = variable.GetDerivative();
			}
		}

		private sealed class TreeVisitor : Variable.IConstraintVisitor
		{
			internal TreeFrame current;
			private readonly Block block;
			internal TreeVisitor(Block block)
			{
				this.block = block;
			}

			public void Visit(Constraint constraint, Variable neighbor)
			{
				block.pending.Append(new TreeFrame(current, current.variable, neighbor, constraint));
			}

			public void Reset()
			{
				current = null;
			}
		}

		private sealed class MinMultiplierVisitor : Variable.IConstraintVisitor
		{
			internal Constraint result;

			public void Visit(Constraint constraint, Variable neighbor)
			{
				if (!constraint.IsEquality() && (result == null || constraint.GetLagrangeMultiplier() < result.GetLagrangeMultiplier()))
				{
					result = constraint;
				}
			}

			public void Reset()
			{
				result = null;
			}
		}

		private sealed class MinPathMultiplierVisitor : Variable.IConstraintVisitor
		{
			internal Constraint result;

			public void Visit(Constraint constraint, Variable neighbor)
			{
				if (!constraint.IsEquality() && constraint.GetRight() == neighbor && (result == null || constraint.GetLagrangeMultiplier() < result.GetLagrangeMultiplier()))
				{
					result = constraint;
				}
			}

			public void Reset()
			{
				result = null;
			}
		}

		private sealed class PathSearchVisitor : Variable.IConstraintVisitor
		{
			internal TreeFrame found;

			internal TreeFrame current;

			internal Variable target;
			private readonly Block block;
			internal PathSearchVisitor(Block block)
			{
				this.block = block;
			}

			/// <summary>
			/// Once the target is found no more frames are pushed, which ends VisitPath's loop.
			/// </summary>
			public void Visit(Constraint constraint, Variable neighbor)
			{
				if (found == null)
				{
					TreeFrame frame = new TreeFrame(current, current.variable, neighbor, constraint);
					block.pending.Append(frame);
					if (neighbor == target)
					{
						found = frame;
					}
				}
			}

			internal void Reset()
			{
				current = null;
				found = null;
				target = null;
			}
		}

		/// <summary>
		/// Keeps sums for position = (sum of weight * desired - sum of weight * offset) / total
		/// weight. Two weight-1 variables with offsets 0 and 10 and desired 0 and 20 give (20 - 10)
		/// / 2 = 5, placing them at 5 and 15. Zero-weight variables add nothing, and with no weight
		/// at all the position is 0.
		/// </summary>
		private sealed class PositionAccumulator
		{
			internal double weightedOffsetSum;
			internal double weightedDesiredSum;
			internal double totalWeight;
			internal void Add(Variable variable)
			{
				double offset = variable.GetOffset();
				double weight = variable.GetWeight();
				if (weight != 0d)
				{
					weightedOffsetSum += weight * offset;
					weightedDesiredSum += weight * variable.GetDesiredPosition();
					totalWeight += weight;
				}
			}

			internal double ComputePosition()
			{
				if (totalWeight == 0d)
				{
					return 0d;
				}
				return (weightedDesiredSum - weightedOffsetSum) / totalWeight;
			}

			public void Reset()
			{
				weightedOffsetSum = (weightedDesiredSum = (totalWeight = 0d));
			}
		}
	}

	/// <summary>
	/// Pools Block objects: Acquire reuses one from available when it can, and each block handed
	/// out is recorded in inUse until Release or ReleaseAll.
	/// </summary>
	internal class BlockManager
	{
		private readonly FYu<Block> inUse = new FYu<Block>();
		private ArrayStack<Block> available;
		internal BlockManager(int capacity)
		{
			available = new ArrayStack<Block>(capacity);
		}

		/// <summary>
		/// A reused block is Reset and then given the variable at offset 0, matching what the Block
		/// constructor does for a new one.
		/// </summary>
		internal Block Acquire(Variable variable, int id = -1)
		{
			Block block;
			if (available.Empty)
			{
				Block created = new Block(variable, id);
				inUse.hYP(created);
				return created;
			}
			block = available.hgJ();
			block.Reset();
			block.SetId(id);
			variable.SetOffset(0d);
			block.AddVariable(variable);
			inUse.hYP(block);
			return block;
		}

		internal void Release(Block block)
		{
			inUse.sYx(block);
			if (available.VgH() < available.ygn() + 1)
			{
				Grow(available.VgH() + 1);
			}
			available.CgT(block);
		}

		internal void ReleaseAll()
		{
			int required = available.ygn() + inUse.IYi();
			if (available.VgH() < required)
			{
				Grow(required);
			}
			using (System.Collections.Generic.HashSet<Block>.Enumerator enumerator = inUse.CYQ())
			{
				while (enumerator.MoveNext())
				{
					available.CgT(enumerator.Current);
				}
			}
			inUse.vYM();
		}

		/// <summary>
		/// New size is the larger of the request and 1.2 times available.VgH(), truncated: VgH() of
		/// 10 with a request of 11 gives 12, a request of 20 gives 20.
		/// </summary>
		private void Grow(int capacity)
		{
			ArrayStack<Block> grown = new ArrayStack<Block>(System.Math.Max(capacity, (int)((double)available.VgH() * 1.2)));
			while (!available.Empty)
			{
				grown.CgT(available.hgJ());
			}
			available = grown;
		}
	}
}
