/*
 * Picks one candidate placement per label by simulated annealing over the graph bg6j, whose nodes
 * stand for candidates and whose edges carry the values Ag6G. HNjD sets a time budget, maps each
 * label's candidates to nodes and starts from a random pick per label. It then computes per-label
 * and total costs, and Anneal repeats RunRound, which tries random candidate swaps and updates the
 * costs incrementally. The arrays selection, selected and labelCosts stay consistent with
 * totalCost after every step. A stop duration of zero falls back to the greedy selection of
 * DefaultLabelingSolver.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;
using Node = zaldaNia.Layout.Graph.Node;

namespace W3
{
	internal sealed class AnnealingLabelingSolver : ConflictGraphLabelingBase
	{
		private readonly double initialTemperature = 2.5;
		private readonly int minRounds = 3;
		private readonly int maxRounds = 20;
		private readonly int minIterations = 6;
		private readonly int iterationsPerLabel = 50;
		private TimeSpan stopDuration = TimeSpan.MaxValue;
		private bool deterministic = true;
		/// <summary>
		/// Per label index, the nodes of its candidates, in the order GetCandidates returns them.
		/// </summary>
		private Node[][] candidateNodes;
		private Node[] selection;
		/// <summary>
		/// Per label, the summed Ag6G*Og6Y values of edges to other selected nodes; a conflict
		/// between two labels is added to both, so totalCost counts it twice.
		/// </summary>
		private double[] labelCosts;
		private LabelVariable[] labels;
		/// <summary>
		/// Indexed by node Index; true for the nodes currently held in selection.
		/// </summary>
		private bool[] selected;

		private double totalCost;

		// random number generator
		private RandomSource random;
		private DateTime startTime;
		private long maxDuration;
		private int initialNodeCount;
		private LayoutAbortController abortController;

		public AnnealingLabelingSolver() : base()
		{
		}

		public bool IsDeterministic()
		{
			return deterministic;
		}

		public void SetDeterministic(bool value)
		{
			deterministic = value;
		}

		public TimeSpan GetStopDuration()
		{
			return stopDuration;
		}

		public void SetStopDuration(TimeSpan value)
		{
			if (value.Ticks < 0) {
				throw new ArgumentException("Duration may not be negative: " + value);
			}
			stopDuration = value;
		}

		private bool HasTimeLeft() {
			if ((TimeLimitClock.ElapsedMilliseconds(startTime) > maxDuration) || abortController.Check()) {
				return false;
			}
			return true;
		}

		internal override void CNjS(LabelVariable[] labels)
		{
			base.CNjS(labels);
			// Recorded after the base call so that HNjD can scale the time budget by the later
			// node count.
			initialNodeCount = bg6j.Nodes.Count;
		}

		protected override YList<Node> HNjD(LabelVariable[] labels)
		{
			if (stopDuration <= TimeSpan.Zero) {
				return DefaultLabelingSolver.SelectCandidates(labels, this);
			}
			YList<Node> result;
			if (stopDuration != TimeSpan.MaxValue) {
				// The budget scales with the node count: 1000 ms with 400 initial and 600 current
				// nodes gives 1500 ms.
				double timeStretchingFactor = (double) bg6j.Nodes.Count / (double) initialNodeCount;
				maxDuration = ToLong(stopDuration.TotalMilliseconds * timeStretchingFactor);
			} else {
				maxDuration = int.MaxValue;
			}
			startTime = TimeLimitClock.Start();
			abortController = rg6D.Context.LayoutAbortController;
			this.labels = labels;
			CollectCandidates();

			selection = new Node[labels.Length];
			selected = new bool[bg6j.Nodes.Count];

			// Seed 11 makes repeated runs pick the same candidates.
			random = IsDeterministic() ? new RandomSource(11) : new RandomSource();

			// True means no label has any candidate.
			if (SelectRandomCandidates(selection))
			{
				return new YList<Node>();
			}

			totalCost = 0;
			labelCosts = new double[labels.Length];
			// Needs selected to be filled first, because costs only count edges to selected nodes.
			totalCost = ComputeCosts();
	
			Anneal(selection);

			// add all non-empty nodes
			result = new YList<Node>();

			for (int i = 0; i < selection.Length; i++) {
				if (selection[i] != null) {
					result.Add(selection[i]);
				}
			}
			return result;
		}

		/// <summary>
		/// Clamps to the long range and maps NaN to 0, so an infinite or undefined scaled budget
		/// still gives a number.
		/// </summary>
		private static long ToLong(double v) {
			if (Double.IsNaN(v)) {
				return 0;
			}
			if (v >= long.MaxValue) {
				return long.MaxValue;
			}

			if (v <= long.MinValue) {
				return long.MinValue;
			}

			return (long) v;
		}


		private void CollectCandidates()
		{
			candidateNodes = new Node[labels.Length][];

			for (int i = 0; i < labels.Length; i++) {
				YList<LabelCandidate> candidates = labels[i].GetCandidates();
				candidateNodes[i] = new Node[candidates.Count];
				int index = 0;
				foreach (LabelCandidate candidate in candidates) {
					Node candidateNode = tg6J[candidate];
					candidateNodes[i][index++] = candidateNode;
				}
			}
		}

		/// <summary>
		/// Labels without candidates keep a null entry and mark nothing.
		/// </summary>
		private bool SelectRandomCandidates(Node[] assignment)
		{
			bool result = true;
			for (int i = 0; i < labels.Length; i++) {
				if (candidateNodes[i].Length != 0) {
					result = false;
					int selectedCandidateIndex = random.PNoX(candidateNodes[i].Length);
					assignment[i] = candidateNodes[i][selectedCandidateIndex];
					selected[assignment[i].Index] = true;
				}
			}
			return result;
		}

		private double GetCandidateCost(Node node)
		{
			double cost = 0.0;
			LabelCandidate candidate = Mg6w[node];

			return cost + (1.0 - candidate.Weight);
		}

		/// <summary>
		/// Cost is the edge values to selected neighbours plus 1 - Weight per chosen candidate; for
		/// example, a weight of 0.8 adds 0.2.
		/// </summary>
		private double ComputeCosts()
		{
			double result = 0.0;

			for (int i = 0; i < labels.Length; i++) {
				labelCosts[i] = 0.0;
				Node node = selection[i];
				if (node != null) {
					foreach (Edge e in node.Edges) {
						Node opposite = e.Opposite(node);
						if (selected[opposite.Index]) {
							double w = Ag6G[e]*Og6Y();
							labelCosts[i] += w;
							result += w;
						}
					}
					result += GetCandidateCost(selection[i]);
				}
			}

			return result;
		}

		private void Anneal(Node[] assignment)
		{
			double temperature = initialTemperature;
			int round = 0;
			bool flag = true;
			// Runs while the last round lowered the cost and while either time remains or fewer
			// than three rounds have run; at most 21 rounds run.
			while (flag && (HasTimeLeft() || round < minRounds)) {
				flag = RunRound(assignment, temperature, labels.Length);
				// Cooling by a factor of four gives 2.5, 0.625, 0.15625 and so on.
				temperature = 0.25*temperature;
				round++;
				if ((round > maxRounds))
					flag = false;
				}
		}

		/// <summary>
		/// Makes random single-label moves at a fixed temperature and reports whether any accepted
		/// move strictly lowered totalCost.
		/// </summary>
		internal bool RunRound(Node[] assignment, double temperature, int labelCount)
		{
			int count = 0;
			int checkCountdown = 50;
			bool result = false;
			int maxCount = iterationsPerLabel*labelCount;
			// The first six iterations always run; after that, up to 50 per label run, and the
			// clock is read only every 50th iteration.
			while ((count < minIterations) || ((count < maxCount) && ((--checkCountdown != 0) || HasTimeLeft()))) {
				if (checkCountdown == 0) {
					checkCountdown = 50;
				}
				
				int randomLabelIndex = random.PNoX(labelCount);
				// Skipping labels with zero or one candidate also keeps their null selection
				// entries from being dereferenced.
				if (candidateNodes[randomLabelIndex].Length <= 1) {
					//only one candidate -> no modification possible
					count++;
				}
				else {
					int candidateIndex = random.PNoX(candidateNodes[randomLabelIndex].Length);
					Node oldNode = assignment[randomLabelIndex];
					Node newNode = candidateNodes[randomLabelIndex][candidateIndex];
					// The flags are switched before the edge loops so that they see the new
					// selection; the drawn candidate may equal the old one.
					assignment[randomLabelIndex] = newNode;
					selected[oldNode.Index] = false;
					selected[newNode.Index] = true;
					double oldTotalCost = totalCost;
					double w = labelCosts[randomLabelIndex];
					totalCost = totalCost - GetCandidateCost(oldNode) + GetCandidateCost(newNode);
					// Removes the old node's conflicts with other labels from both labels and,
					// doubled, from the total.
					foreach (Edge e in oldNode.Edges) {
						Node opposite = e.Opposite(oldNode);
						if (selected[opposite.Index]) {
							int index = Qg6T[opposite];
							if (index != randomLabelIndex) {
								double w1 = Ag6G[e]*Og6Y();
								labelCosts[index] -= w1;
								labelCosts[randomLabelIndex] -= w1;
								totalCost -= 2.0*w1;
							}
						}
					}
					foreach (Edge edge in newNode.Edges) {
						Node opposite = edge.Opposite(newNode);
						if (selected[opposite.Index]) {
							int index = Qg6T[opposite];
							if (index != randomLabelIndex) {
								double w1 = Ag6G[edge]*Og6Y();
								labelCosts[index] += w1;
								labelCosts[randomLabelIndex] += w1;
								totalCost += 2.0*w1;
							}
						}
					}
					double deltaEnergy = totalCost - oldTotalCost;
					if (deltaEnergy > 0) {
						// A worse move is kept with probability exp(-delta/T): a delta of 1 at
						// temperature 2.5 is rejected about 33 percent of the time.
						double rejectProbability = 1.0 - Math.Exp(-deltaEnergy/temperature);
						if (random.NextDouble() < rejectProbability) {
							// Undoes the move by restoring the total, the flags, the assignment
							// and this label's saved cost, then reversing the updates to the other
							// labels.
							totalCost = oldTotalCost;
							selected[oldNode.Index] = true;
							selected[newNode.Index] = false;
							assignment[randomLabelIndex] = oldNode;
							labelCosts[randomLabelIndex] = w;
							foreach (Edge g in oldNode.Edges) {
								Node opposite = g.Opposite(oldNode);
								if (selected[opposite.Index]) {
									int index = Qg6T[opposite];
									if (index != randomLabelIndex) {
										double w2 = Ag6G[g]*Og6Y();
										labelCosts[index] += w2;
									}
								}
							}
							foreach (Edge g in newNode.Edges) {
								Node opposite = g.Opposite(newNode);
								if (selected[opposite.Index]) {
									int index = Qg6T[opposite];
									if (index != randomLabelIndex) {
										double w2 = Ag6G[g]*Og6Y();
										labelCosts[index] -= w2;
									}
								}
							}
						}
					}
					// Rejected moves restore the old total, so only an accepted improving move
					// sets the result.
					if (oldTotalCost > totalCost) {
						result = true;
					}
					count++;
				}
			}
			return result;
		}
	}
}
