/*
 * Builds, for each face of an orthogonal representation, a cyclic list of spikes from its edges
 * and reduces that list by pattern rules, turning each reduction into KeepAfter calls on two
 * constraint sets. kNDd stores the representation and both sets in fields, then processes every
 * face not in the list given to j2bL, so j2bL must be called first to take effect. Per face, a
 * first pass rotates the list and applies rules over four-spike tails until none fits. Unless
 * exactly four spikes remain, FindArea then picks a start, A2b2 rebuilds the list from there with
 * new spikes, and a second pass repeatedly merges the cheapest matching triples. The nested rule
 * classes write into the owner's constraint fields, and the random source set by J2bE, when
 * present, makes the area choice and possibly the first pass's rule order random.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Layout;

namespace W3
{
	internal sealed class b2K4 : F2By
	{
		/// <summary>
		/// The representation being processed, set by kNDd. CreateSpikes reads angles, directions,
		/// node kinds and edge marks from it.
		/// </summary>
		private MarkableRepresentation graph;
		/// <summary>
		/// Supplies the node path for edges not running Up or Down and the edge segment for edges
		/// that do. The rule classes add KeepAfter constraints to it.
		/// </summary>
		private AxisSegments firstConstraints;
		/// <summary>
		/// The counterpart of firstConstraints, with the roles swapped for each edge direction.
		/// </summary>
		private AxisSegments secondConstraints;
		/// <summary>
		/// Faces that kNDd skips; null means no face is skipped. Only the reference is stored, so
		/// later changes to that list affect later kNDd calls.
		/// </summary>
		private YList<Face> excludedNodes;
		/// <summary>
		/// Optional source of randomness. When it is null, FindArea returns the first area it meets
		/// and the first pass always runs SortSequential.
		/// </summary>
		private RandomSource randomizer;

		/// <summary>
		/// Takes effect only for kNDd calls made after it; passing null makes kNDd process every
		/// face again.
		/// </summary>
		public void j2bL(YList<Face> nodes)
		{
			excludedNodes = nodes;
		}

		/// <summary>
		/// May return null. FindArea, ApplyStyles and SortRandomized all read the random source
		/// through this accessor rather than the field.
		/// </summary>
		public RandomSource o2bA()
		{
			return randomizer;
		}

		/// <summary>
		/// Setting null removes every random choice this class makes.
		/// </summary>
		public void J2bE(RandomSource value)
		{
			randomizer = value;
		}

		/// <summary>
		/// Both constraint sets are stored before the loop because CreateSpikes and every rule
		/// class read them through fields. Faces are handled one at a time, in the order
		/// graph.Faces yields them.
		/// </summary>
		public void kNDd(OrthogonalRepresentation topology, AxisSegments first, AxisSegments second)
		{
			// The cast throws InvalidCastException if the representation passed in is not a
			// MarkableRepresentation.
			graph = (MarkableRepresentation)topology;
			firstConstraints = first;
			secondConstraints = second;
			foreach (Face node in graph.Faces())
			{
				if (excludedNodes == null)
				{
					ProcessNode(node);
				}
				else if (!excludedNodes.Contains(node))
				{
					ProcessNode(node);
				}
			}
		}

		/// <summary>
		/// Runs two passes over one face. The first pass rotates the list and applies the three
		/// rules through their Apply methods. The second pass runs only when the list is not left
		/// at four spikes.
		/// </summary>
		private void ProcessNode(Face node)
		{
			YList<Corner> spikes = CreateSpikes(node);
			YList<SpikeStyle> styles = new YList<SpikeStyle>();
			// Order matters to SortSequential, which tries the rules in this order and stops at
			// the first that applies. SortRandomized draws among them at random instead.
			_ = styles.Add(new Style0001(this));
			_ = styles.Add(new Style1000(this));
			_ = styles.Add(new Style1001(this));
			// true selects the rotating sort routines, which call each rule's Apply on the list's
			// tail.
			ApplyStyles(spikes, styles, true);
			// A list of exactly four spikes skips the area rebuild; ApplyStyles has already added
			// constraints for the case where all four are empty.
			if (spikes.Count != 4)
			{
				// FindArea rotates spikes in place while it scans, so the list may now start at a
				// different spike; A2b2 rotates again to its own start.
				Area area = FindArea(spikes);

				// A2b2 pops every spike off the old list and returns a new one, so spikes must be
				// reassigned here.
				spikes = A2b2(area, spikes);

				// These three rules override Matches and Resolve, which the cost-driven second
				// pass relies on.
				YList<SpikeStyle> areaStyles = new YList<SpikeStyle>();
				_ = areaStyles.Add(new Style001(this));
				_ = areaStyles.Add(new Style100(this));
				_ = areaStyles.Add(new Style101(this));
				// false selects ApplyCheapestStyles, which uses Matches and Resolve rather than
				// Apply.
				ApplyStyles(spikes, areaStyles, false);
			}
		}

		// Returns the edges of the node as spikes.
		private YList<Corner> CreateSpikes(Face node)
		{
			YList<Corner> spikes = new YList<Corner>();
			foreach (Edge edge in node.GetEdges())
			{
				// An angle value of 2 produces no spike. The switch below adds spikes only for
				// values 1, 3 and 4, so any other value is dropped without notice.
				if (graph.GetAngle(edge) == 2)
				{
					continue;
				}

				AxisSegments nodeConstraints;
				AxisSegments edgeConstraints;
				// An edge running in direction Up or Down takes its node path from the second
				// constraint set and its edge segment from the first; every other direction takes
				// the opposite pairing.
				if (graph.GetFirstDirection(edge) == OrthogonalDirection.Up || graph.GetFirstDirection(edge) == OrthogonalDirection.Down)
				{
					nodeConstraints = secondConstraints;
					edgeConstraints = firstConstraints;
				}
				else
				{
					nodeConstraints = firstConstraints;
					edgeConstraints = secondConstraints;
				}

				// The edge's own segment comes from the set chosen above, while the node path
				// comes from the other set, for the edge's source node.
				AxisSegment edgeSegment = edgeConstraints.N26L(edge);

				Node source = edge.Source;
				SegmentPath edgePath = new SegmentPath(edgeSegment);
				SegmentPath nodePath = new SegmentPath(nodeConstraints.W26N(source));
				// The kind starts at 2 and drops to 1 for a crossing and to 0 for a special node.
				// The special check runs last, so a node that is both ends up as 0.
				int nodeKind = 2;

				if (graph.IsCrossing(source))
				{
					nodeKind = 1;
				}

				if (graph.IsSpecialNode(source))
				{
					nodeKind = 0;
				}

				// Switches on the same angle value tested above, so a value of 2 never reaches
				// this point.
				switch (graph.GetAngle(edge))
				{
					case 1:
						// The third constructor argument is the spike type that GetCornerType returns
						// elsewhere: 0 is empty and 1 is full.
						Corner emptySpike = new Corner(nodePath, edgePath, 0, graph.GetFirstDirection(edge), nodeKind);
						_ = spikes.Add(emptySpike);
						break;
					case 3:
						Corner fullSpike = new Corner(nodePath, edgePath, 1, graph.GetFirstDirection(edge), nodeKind);

						// set node flags for colored spike ambiguity
						if (graph.IsDummy(source))
						{
							// The two flags are set only when the source is a dummy node. They are
							// later read through IsProcessed and IsFixed when Style1001 chooses which
							// variant to dispatch to.
							if (graph.IsEdgeMarked(graph.GetReverseEdge(edge)))
							{
								fullSpike.SetProcessed(true);
							}

							// The second flag looks at the reverse of the next outgoing edge in
							// cyclic order, taken from the planar information, while the first
							// flag looks at the reverse of this edge itself.
							if (graph.IsEdgeMarked(graph.GetReverseEdge(graph.GetPlanarInformation().GetCyclicNextOutEdge(edge))))
							{
								fullSpike.SetFixed(true);
							}
						}

						_ = spikes.Add(fullSpike);
						break;
					case 4:
						// self loop: split into 2 spikes
						OrthogonalDirection reverseDirection = graph.GetFirstDirection(edge).TurnCounterClockwise();

						Corner backSpike = new Corner(edgePath, nodePath, 1, reverseDirection, nodeKind);
						_ = spikes.Add(backSpike);
						Corner forthSpike = new Corner(nodePath, edgePath, 1, graph.GetFirstDirection(edge), nodeKind);

						_ = spikes.Add(forthSpike);
						break;
				}
			}

			return spikes;
		}

		/////////////////////////////////////////////////////////////

		// This method tries to find an area in which we insert dummy nodes.
		// If there are multiple areas a random one will be taken.
		private Area FindArea(YList<Corner> spikes)
		{
			// Scans the cyclic list by moving its head to the tail at each step. state counts the
			// full spikes that follow an empty one: an empty spike sets 1, each following full
			// spike adds one up to 5, and a full spike at 5, or one with no empty spike before it,
			// resets state to 0. An empty spike met at state 2, 4 or 5 opens an area. Example:
			// empty, full, empty gives states 1 and 2, then an area at the second empty spike with
			// state 2.
			YList<Area> areas = new YList<Area>();
			int state = 0;
			Area firstArea = null;
			Corner current = null;

			Corner previous = null;
			// With a random source, the scan ends when the first recorded area's spike is back at
			// the head, which is one full turn. Without one, it returns at the first area found.
			while (true)
			{
				previous = current;
				current = spikes.First;
				if (firstArea != null && firstArea.FirstSpike == current)
				{
					break;
				}

				_ = spikes.Pop();
				spikes.Add(current);

				if (current.GetIndex() == 2)
				{
					// self loops terminate an area
					state = 0;
					// A self-loop area is recorded with state 0 and the spike scanned just before
					// it. state stays 0 for the checks below, so this spike still moves state on
					// by its type but cannot open a second area.
					Area selfLoopArea = new Area(current, previous, state);
					if (o2bA() == null)
					{
						return selfLoopArea;
					}

					if (firstArea == null)
					{
						// firstArea marks the spike at which the full turn ends.
						firstArea = selfLoopArea;
					}

					_ = areas.Add(selfLoopArea);
				}

				if (current.GetCornerType() == 0)
				{
					if (state == 2 || state == 4 || state == 5)
					{
						// start new area
						Area newArea = new Area(current, previous, state);
						// Without a random source the first area found is returned at once, before
						// the list has made a full turn.
						if (o2bA() == null)
						{
							return newArea;
						}

						firstArea ??= newArea;

						_ = areas.Add(newArea);
						// The empty spike that opened the area also starts the next run, so state
						// becomes 1, as for any empty spike.
						state = 1;
						continue;
					}
				}

				if (current.GetCornerType() == 1 && state == 4)
				{
					state = 5;
				}
				else if (current.GetCornerType() == 1 && state == 3)
				{
					state = 4;
				}
				else if (current.GetCornerType() == 1 && state == 2)
				{
					state = 3;
				}
				else if (current.GetCornerType() == 1 && state == 1)
				{
					state = 2;
				}
				else if (current.GetCornerType() == 0)
				{
					state = 1;
				}
				else
				{
					state = 0;
				}
			}

			// The value PNoX returns for the area count is used as an index into areas, so it must
			// lie between 0 and the count minus one.
			return areas[o2bA().PNoX(areas.Count)];
		}

		// For each spike, add dummy spikes such that everything looks symmetric again.
		// Returns the new ordering of the spike list.
		internal YList<Corner> A2b2(Area area, YList<Corner> spikes)
		{
			// Rebuilds the face's spike list starting at the chosen area. Every spike is consumed
			// from the head of spikes, and each run of consumed spikes is replaced by a new spike
			// whose fifth constructor argument is 2; that spike joins the previous round's path to
			// the current one.
			int state = area.State;

			// first spike of the area
			Corner current = area.FirstSpike;

			// spike before the first spike of the area
			Corner previous = area.PreviousSpike;

			// rotate until the first spike of the area is the last one
			while (spikes.Last != current)
			{
				spikes.Add(spikes.Pop());
			}

			// firstSpike stops the outer loop. Because it is now last, the loop ends only after
			// every spike has been popped.
			Corner firstSpike = current;

			SegmentPath firstPath = null;
			SegmentPath lastPath = null;
			OrthogonalDirection direction = null;
			SegmentPath path = new SegmentPath();

			// A self-loop area has state 0, so its path starts from the area's spike alone; areas
			// with state 2, 4 or 5 also take the spike before them.
			if (state != 0)
			{
				// create dummy point next to the previous spike
				path.AddSegments(previous.GetFirst().GetSegments());
			}

			path.AddSegments(current.GetSecond().GetSegments());

			// the new ordering of the spikes
			YList<Corner> result = new YList<Corner>();
			// Every state that does not throw sets spikeType at the end of the first round, so -1
			// never reaches a new spike.
			int spikeType = -1;

			current = null;
			SegmentPath firstPathStart = null;

			// Each round pops spikes until the inner state machine stops changing, then turns what
			// it consumed into spikes. The check is made on the round's last spike, so rounds go
			// on until the area's own spike has been consumed.
			while (current != firstSpike)
			{
				state = 0;
				SegmentPath pathStart = null;
				int previousState;
				// Inner states: 0 needs an empty spike to reach 1, 1 a full one to reach 2, 2 a
				// full one to reach 3, and 3 an empty one to return to 0. The loop stops at the
				// first spike that changes nothing, and that spike is consumed too. Stopping in 2
				// means the spikes ran empty, full, empty; stopping in 3 means empty, full, full,
				// full.
				do
				{
					previous = current;
					current = spikes.First;
					_ = spikes.Pop();

					// pathStart is the second path of the round's first spike. It is compared with
					// current's second path to decide whether symmetry links are needed.
					pathStart ??= current.GetSecond();

					// self loops break the area
					if (current.GetIndex() == 2)
					{
						state = -1;
						break;
					}

					previousState = state;
					if (state == 0 && current.GetCornerType() == 0)
					{
						state = 1;
					}
					else if (state == 1 && current.GetCornerType() == 1)
					{
						// Segments are added only on the steps from 1 to 2 and from 3 to 0, so
						// path collects positions from the runs crossed in this round.
						path.AddSegments(current.GetSecond().GetSegments());
						state = 2;
					}
					else if (state == 2 && current.GetCornerType() == 1)
					{
						state = 3;
					}
					else if (state == 3 && current.GetCornerType() == 0)
					{
						path.AddSegments(current.GetSecond().GetSegments());
						state = 0;
					}
				} while (previousState != state);

				//========================================================
				// Now we create the spikes
				//========================================================
				if (firstPath == null)
				{
					// The first round only records its path; the final spike after the loop closes
					// back onto it.
					firstPath = path;
					firstPathStart = pathStart;
				}
				else
				{
					// path to next spike is on previous path -> add new spike
					Corner newSpike = new Corner(lastPath, path, spikeType, direction, 2);
					result.Add(newSpike);

					if (pathStart != current.GetSecond())
					{
						// there are at least two spikes on this path ->
						// create symmetry link spikes
						AddSymmetryLinks(direction, lastPath, pathStart);
					}
				}

				//========================================================
				// next spike (update vars)
				lastPath = path;
				path = new SegmentPath();

				if (state == -1)
				{
					// self loop terminates the area

					// mark path-end-position
					path.AddSegments(current.GetSecond().GetSegments());
					// the spike which belongs to the edge between the nodes
					direction = current.GetDirection();
					spikeType = current.GetCornerType();
				}
				else if (state == 0 || state == 1)
				{
					// Stopping in 0 or 1 means a full spike came where an empty one was needed, or
					// two empty spikes came in a row.
					throw new Exception("Consistency error: State == " + state.ToString());
				}
				else if (state == 2)
				{
					// mark path-start-position
					path.AddSegments(previous.GetFirst().GetSegments());
					// mark path-end-position
					path.AddSegments(current.GetSecond().GetSegments());
					// the spike which belongs to the edge between the nodes
					direction = current.GetDirection();
					// New spike is between two full spikes, so this spike is empty
					spikeType = 0;
				}
				else if (state == 3)
				{
					// mark start point of new path
					path.AddSegments(current.GetFirst().GetSegments());
					// determine next spike
					Corner next = spikes.First;
					_ = spikes.Pop();
					if (next.GetCornerType() == 0)
					{
						// is empty so mark end of path
						path.AddSegments(next.GetSecond().GetSegments());
						spikeType = 1;

						// this spike will be used for next iteration.
						direction = next.GetDirection();
						// Reassigning current makes the outer loop's firstSpike check see the
						// extra spike popped here.
						current = next;
					}
					else
					{
						// is full so we have to create a full spike
						spikeType = 1;
						direction = current.GetDirection();

						// this will be the link symmetry spike after that.
						OrthogonalDirection linkDirection = direction.TurnCounterClockwise();
						// This link spike joins lastPath to the path started from current. That
						// path then becomes lastPath, so the spike created in the next round
						// starts from it.
						result.Add(new Corner(lastPath, path, 1, linkDirection, 2));
						lastPath = path;

						// for the next path restart
						path = new SegmentPath();
						// current position is also the end of this path
						path.AddSegments(current.GetSecond().GetSegments());

						// determine next spike
						Corner following = spikes.First;
						_ = spikes.Pop();
						// end of new path reached
						path.AddSegments(following.GetSecond().GetSegments());
						// this spike will be used for the next iteration.
						current = following;
					}
				}
			}

			// add last point of path
			result.Add(new Corner(lastPath, firstPath, spikeType, direction, 2));
			// create symmetry link spikes
			AddSymmetryLinks(direction, lastPath, firstPathStart);

			// The input list is empty at this point, and ProcessNode replaces it with this result.
			return result;
		}

		// creates symmetry link spikes
		private void AddSymmetryLinks(OrthogonalDirection direction, SegmentPath from, SegmentPath to)
		{
			if (direction == null)
			{
				return;
			}

			// The counterclockwise turn of the spike's direction selects one branch below. Each
			// branch adds one KeepAfter with a last argument of 1 between the two paths.
			OrthogonalDirection reverse = direction.TurnCounterClockwise();
			// Each direction's reverse chooses the constraint set and the order of the arguments:
			// Up and Down use the first set with opposite orders, while Left and Right use the
			// second set.
			if (reverse.IsSameAs(OrthogonalDirection.Up))
			{
				SegmentPath.KeepAfter(firstConstraints, from, to, 1);
			}

			if (reverse.IsSameAs(OrthogonalDirection.Down))
			{
				SegmentPath.KeepAfter(firstConstraints, to, from, 1);
			}

			if (reverse.IsSameAs(OrthogonalDirection.Left))
			{
				SegmentPath.KeepAfter(secondConstraints, to, from, 1);
			}

			if (reverse.IsSameAs(OrthogonalDirection.Right))
			{
				SegmentPath.KeepAfter(secondConstraints, from, to, 1);
			}
		}

		/// <summary>
		/// Applies one rule set to a face's spike list, choosing the routine by handleSelfLoops and
		/// the random source. It then adds two extra constraints if exactly four empty spikes
		/// remain.
		/// </summary>
		private void ApplyStyles(YList<Corner> spikes, YList<SpikeStyle> styles, bool handleSelfLoops)
		{
			bool hasRandomizer = o2bA() != null;
			if (handleSelfLoops)
			{
				// insert self loops
				if (hasRandomizer && o2bA().NEs())
				{
					SortRandomized(spikes, styles);
				}
				else
				{
					SortSequential(spikes, styles);
				}
			}
			else
			{
				ApplyCheapestStyles(spikes, styles);
			}

			// address attractor square case
			if (spikes.Count == 4)
			{
				Corner[] square = new Corner[] { spikes[0], spikes[1], spikes[2], spikes[3] };
				if (square[0].GetCornerType() == 0 && square[1].GetCornerType() == 0 && square[2].GetCornerType() == 0 && square[3].GetCornerType() == 0)
				{
					// index is the position of the spike pointing Up, and the loop relies on one
					// of the four doing so. The spike after it, at (index + 1) % 4, and the one
					// before it, at (index + 3) % 4, are tied to it in the second and first sets.
					// Example: with Up at 2, these are the spikes at 3 and at 1.
					int index;
					for (index = 0; index < 4; index++)
					{
						if (square[index].GetDirection().IsSameAs(OrthogonalDirection.Up))
						{
							break;
						}
					}

					SegmentPath.KeepAfter(secondConstraints, square[(index + 1) % 4].GetSecond(), square[index].GetFirst(), 1);
					SegmentPath.KeepAfter(firstConstraints, square[(index + 3) % 4].GetFirst(), square[index].GetSecond(), 1);
				}
			}
		}

		// sort the spikes in a node (delivers only one cyclic ordering)
		// using the given stylings
		private void SortRandomized(YList<Corner> spikes, YList<SpikeStyle> styleList)
		{
			// Copies the rule list into an array so rules can be drawn by index.
			SpikeStyle[] styles = new SpikeStyle[styleList.Count];
			int count = 0;
			ListCell<SpikeStyle> cell = styleList.FirstCell;
			while (cell != null)
			{
				styles[count] = cell.Info;
				cell = cell.Next;
				count++;
			}

			// help variables
			int rotations = 0;
			int limit = spikes.Count;
			int styleIndex = o2bA().PNoX(styles.Length);
			bool[] failed = new bool[styles.Length];
			int failedCount = 0;
			SpikeStyle style = styles[styleIndex];

			// pure brute force
			while (rotations < limit)
			{
				if (style.Apply(spikes))
				{
					// we found a styling that is satisfied by the current ordering
					rotations = 0;
					limit = spikes.Count;
					styleIndex = o2bA().PNoX(styles.Length);
					style = styles[styleIndex];
					failed = new bool[styles.Length];
					failedCount = 0;
				}
				else
				{
					spikes.Add(spikes.Pop());
					rotations++;
					// After limit rotations the list is back in its starting order, so the rule is
					// marked failed and another is drawn from those not yet failed. When none are
					// left, rotations stays equal to limit and the loop ends.
					if (rotations == limit)
					{
						failed[styleIndex] = true;
						failedCount++;
						if (failedCount < styles.Length)
						{
							rotations = 0;
							limit = spikes.Count;
							// Collects the indices of rules not yet failed. Example: with three
							// rules where rule 1 has failed, remaining is {0, 2}, and PNoX(2)
							// chooses between them.
							int[] remaining = new int[styles.Length - failedCount];
							int remainingCount = 0;
							for (int i = 0; i < styles.Length; i++)
							{
								if (!failed[i])
								{
									remaining[remainingCount++] = i;
								}
							}

							styleIndex = remaining[o2bA().PNoX(remaining.Length)];
							style = styles[styleIndex];
						}
					}
				}
			}
		}

		// sort the spikes in a node (delivers only one cyclic ordering)
		// using the given stylings
		private void SortSequential(YList<Corner> spikes, YList<SpikeStyle> styles)
		{
			// Has the same stopping rule as SortRandomized, but with a fixed order: at each
			// position the rules are tried in list order, and the first that applies ends that
			// attempt. The loop ends after a full turn in which no rule applied.
			int rotations = 0;
			int limit = spikes.Count;
			while (rotations < limit)
			{
				bool applied = false;
				foreach (SpikeStyle style in styles)
				{
					if (applied)
					{
						break;
					}

					applied = style.Apply(spikes);
				}

				if (applied)
				{
					// A success restarts the count against the new, smaller list; every first-pass
					// rule removes two spikes when it applies.
					rotations = 0;
					limit = spikes.Count;
				}
				else
				{
					// styles not satisfied for 4 following spikes:
					// put the first spike at the end of the list
					spikes.Add(spikes.Pop());
					rotations++;
				}
			}
		}

		// applies the cheapest matching styles until no style matches any more;
		// self loops may break up areas
		private void ApplyCheapestStyles(YList<Corner> spikes, YList<SpikeStyle> styles)
		{
			IList<StyleMatch> matches = new List<StyleMatch>();

			// On each round, matches are collected from every rotation and all ties at the lowest
			// cost are resolved. Resolve skips any match with a spike that an earlier resolve this
			// round marked as used through Active. The loop stops when no style finds any match.
			do
			{
				matches.Clear();
				foreach (SpikeStyle style in styles)
				{
					CollectionUtil.AddAll(matches, style.FindMatches(spikes));
				}

				IList<StyleMatch> cheapest = new List<StyleMatch>();
				// Keeps every match whose cost equals the lowest seen so far, and a lower cost
				// clears the earlier ties. Example: costs 3, 2, 2 and 5 leave the two matches of
				// cost 2.
				double minCost = double.MaxValue;
				foreach (StyleMatch match in matches)
				{
					if (minCost > match.Cost)
					{
						minCost = match.Cost;
						cheapest.Clear();
						cheapest.Add(match);
					}
					else if (minCost == match.Cost)
					{
						cheapest.Add(match);
					}
				}

				if (CollectionUtil.IsNullOrEmpty(cheapest))
				{
					// With no matches at all, this continue reaches the loop test, which then ends
					// the loop.
					continue;
				}

				for (int i = 0; i < cheapest.Count; i++)
				{
					cheapest[i].Resolve(spikes);
				}
			} while (!CollectionUtil.IsNullOrEmpty(matches));
		}

		/// <summary>
		/// Steps back one cell, wrapping around: when the given cell has no Previous, the tail is
		/// returned instead. The Resolve methods use this to reach the three cells before an anchor
		/// even when the anchor is at the head.
		/// </summary>
		internal static ListCell<Corner> c2bN(ListCell<Corner> cell, YList<Corner> list)
		{
			return cell.Previous ?? list.LastCell;
		}

		public b2K4()
		{
		}

		/// <summary>
		/// Records where an area starts: its first spike, the spike scanned before it, and the
		/// FindArea state at that point. The spike before is null when the first scanned spike
		/// opened the area; the state is 0 for a self-loop area and otherwise 2, 4 or 5.
		/// </summary>
		internal sealed class Area
		{
			internal Area(Corner firstSpike, Corner previousSpike, int state)
			{
				this.firstSpike = firstSpike;
				this.previousSpike = previousSpike;
				this.state = state;
			}

			public Corner FirstSpike => firstSpike;

			public Corner PreviousSpike => previousSpike;

			public int State => state;

			private readonly Corner firstSpike;

			private readonly Corner previousSpike;

			private readonly int state;
		}

		/// <summary>
		/// A rule over the tail of a spike list, read as third, second, first, then last. Apply
		/// tests and rewrites that tail directly and serves the rotating sorts, while Matches and
		/// Resolve serve the cost-driven pass. A rule that keeps the default Matches never yields a
		/// match there.
		/// </summary>
		internal abstract class SpikeStyle
		{
			public abstract bool Apply(YList<Corner> spikes);

			internal virtual void Resolve(StyleMatch match, YList<Corner> spikes)
			{
			}

			internal virtual bool Matches(Corner first, Corner second, Corner third)
			{
				return false;
			}

			internal StyleMatch CreateMatch(ListCell<Corner> cell, Corner first, Corner second, Corner third)
			{
				return Matches(first, second, third) ? new StyleMatch(cell.Info, first, second, third, cell, this) : (StyleMatch)null;
			}

			/// <summary>
			/// Tests every rotation by moving the tail cell to the head after each test, so after
			/// Count moves the list is back in its starting order. The tail at test time becomes
			/// the match's anchor. The three cells before the tail are read through Previous
			/// without wrapping, so at least four spikes are needed.
			/// </summary>
			internal IList<StyleMatch> FindMatches(YList<Corner> spikes)
			{
				IList<StyleMatch> matches = new List<StyleMatch>();

				int index = 0;
				while (index < spikes.Count)
				{
					ListCell<Corner> firstCell = spikes.LastCell.Previous;
					Corner first = firstCell.Info;
					ListCell<Corner> secondCell = firstCell.Previous;
					Corner second = secondCell.Info;
					Corner third = secondCell.Previous.Info;

					StyleMatch match = CreateMatch(spikes.LastCell, first, second, third);
					if (match != null)
					{
						matches.Add(match);
					}

					ListCell<Corner> lastCell = spikes.LastCell;
					spikes.RemoveCell(lastCell);
					spikes.AddFirstCell(lastCell);
					index++;
				}

				return matches;
			}
		}

		// data type to see which style applies on which spikes.
		internal sealed class StyleMatch
		{
			/// <summary>
			/// Anchor is the spike at the tail when the match was found. First, Second and Third
			/// are the three spikes before it, nearest first.
			/// </summary>
			internal readonly Corner Anchor;
			internal readonly Corner First;
			internal readonly Corner Second;
			private readonly SpikeStyle style;
			internal readonly Corner Third;
			internal readonly ListCell<Corner> Cell;
			internal readonly double Cost;

			internal StyleMatch(Corner anchor, Corner first, Corner second, Corner third, ListCell<Corner> cell, SpikeStyle style)
			{
				Anchor = anchor;
				First = first;
				Second = second;
				Third = third;
				Cell = cell;
				this.style = style;
				// The cost is the sum of the GetWeight values of the first two spikes, and the cheapest
				// matches are resolved first.
				Cost = first.GetWeight() + second.GetWeight();
			}

			/// <summary>
			/// Skips the match if any of its four spikes was made inactive by an earlier resolve.
			/// </summary>
			internal void Resolve(YList<Corner> spikes)
			{
				if (Anchor.Active && First.Active && Second.Active && Third.Active)
				{
					style.Resolve(this, spikes);
				}
			}
		}

		/// <summary>
		/// Second-pass rule that merges a full, empty, full run just before the anchor into one
		/// full spike.
		/// </summary>
		internal class Style101 : SpikeStyle
		{
			internal override void Resolve(StyleMatch match, YList<Corner> spikes)
			{
				// The anchor takes the second spike's GetWeight value as its AddWeight argument, while the
				// merged spike carries the combined cost of the outer two. For example, GetWeight
				// values of 2 for first, 3 for second and 1 for third give the anchor 3 and the
				// merged spike 3.
				match.Anchor.AddWeight(match.Second.GetWeight());
				double cost = match.First.GetWeight() + match.Third.GetWeight();
				// The merged spike runs from third's first path to first's second path and takes
				// first's direction.
				Corner merged = new Corner(match.Third.GetFirst(), match.First.GetSecond(), 1, match.First.GetDirection(), 2, cost);

				// The cell before the anchor held First and now holds the merged spike. The two
				// cells before it, which held Second and Third, are removed, so the list shrinks
				// by two.
				ListCell<Corner> firstCell = c2bN(match.Cell, spikes);
				firstCell.Info = merged;

				ListCell<Corner> secondCell = c2bN(firstCell, spikes);
				spikes.RemoveCell(secondCell);

				spikes.RemoveCell(c2bN(secondCell, spikes));
				// The anchor stays active and can join a later match in the same round.
				match.First.Active = false;
				match.Second.Active = false;
				match.Third.Active = false;

				SegmentPath thirdStart = match.Third.GetFirst();
				SegmentPath thirdEnd = match.Third.GetSecond();
				SegmentPath secondEnd = match.Second.GetSecond();
				SegmentPath firstEnd = match.First.GetSecond();

				// third's direction chooses the sets. Left and Right put the end pair (thirdEnd,
				// firstEnd) in the second set and the start pair (secondEnd, thirdStart) in the
				// first; Up and Down do the reverse, and opposite directions flip the argument
				// order.
				if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Left))
				{
					SegmentPath.KeepAfter(owner.secondConstraints, thirdEnd, firstEnd, 1);

					SegmentPath.KeepAfter(owner.firstConstraints, secondEnd, thirdStart, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Right))
				{
					SegmentPath.KeepAfter(owner.secondConstraints, firstEnd, thirdEnd, 1);

					SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, secondEnd, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Down))
				{
					SegmentPath.KeepAfter(owner.firstConstraints, thirdEnd, firstEnd, 1);

					SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, secondEnd, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Up))
				{
					SegmentPath.KeepAfter(owner.firstConstraints, firstEnd, thirdEnd, 1);

					SegmentPath.KeepAfter(owner.secondConstraints, secondEnd, thirdStart, 1);
				}
			}

			internal override bool Matches(Corner first, Corner second, Corner third)
			{
				return third.GetCornerType() == 1 && second.GetCornerType() == 0 && first.GetCornerType() == 1;
			}

			/// <summary>
			/// Performs the same rewrite as Resolve on the list's tail: the last four spikes are
			/// popped and the merged spike and the old last are pushed back. No weights are
			/// changed.
			/// </summary>
			public override bool Apply(YList<Corner> spikes)
			{
				if (spikes.Count < 4)
				{
					return false;
				}

				ListCell<Corner> lastCell = spikes.LastCell;
				Corner last = lastCell.Info;
				ListCell<Corner> firstCell = lastCell.Previous;
				Corner first = firstCell.Info;
				ListCell<Corner> secondCell = firstCell.Previous;
				Corner second = secondCell.Info;
				Corner third = secondCell.Previous.Info;

				if (Matches(first, second, third))
				{
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();

					Corner merged = new Corner(third.GetFirst(), first.GetSecond(), 1, first.GetDirection(), 2);
					spikes.Add(merged);
					spikes.Add(last);

					SegmentPath thirdStart = third.GetFirst();
					SegmentPath thirdEnd = third.GetSecond();
					SegmentPath secondEnd = second.GetSecond();
					SegmentPath firstEnd = first.GetSecond();

					if (third.GetDirection().IsSameAs(OrthogonalDirection.Left))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, thirdEnd, firstEnd, 1);

						SegmentPath.KeepAfter(owner.firstConstraints, secondEnd, thirdStart, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Right))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, firstEnd, thirdEnd, 1);

						SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, secondEnd, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Down))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, thirdEnd, firstEnd, 1);

						SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, secondEnd, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Up))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, firstEnd, thirdEnd, 1);

						SegmentPath.KeepAfter(owner.secondConstraints, secondEnd, thirdStart, 1);
					}

					return true;
				}

				return false;
			}

			public override string ToString()
			{
				return "101";
			}

			internal Style101(b2K4 owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Gives this rule access to the outer instance's two constraint sets.
			/// </summary>
			private readonly b2K4 owner;
		}

		/// <summary>
		/// Second-pass rule that merges an empty, empty, full run just before the anchor into one
		/// empty spike.
		/// </summary>
		internal class Style100 : SpikeStyle
		{
			internal override void Resolve(StyleMatch match, YList<Corner> spikes)
			{
				match.Anchor.AddWeight(match.Second.GetWeight());
				// The cost is third's weight minus first's, floored at zero. Example: 5 and 2 give
				// 3, while 1 and 4 give 0.
				double cost = Math.Max(0.0, match.Third.GetWeight() - match.First.GetWeight());
				Corner merged = new Corner(match.Third.GetFirst(), match.First.GetSecond(), 0, match.First.GetDirection(), 2, cost);

				ListCell<Corner> firstCell = c2bN(match.Cell, spikes);
				firstCell.Info = merged;

				ListCell<Corner> secondCell = c2bN(firstCell, spikes);
				spikes.RemoveCell(secondCell);

				spikes.RemoveCell(c2bN(secondCell, spikes));
				match.First.Active = false;
				match.Second.Active = false;
				match.Third.Active = false;

				SegmentPath thirdStart = match.Third.GetFirst();
				SegmentPath thirdEnd = match.Third.GetSecond();
				SegmentPath secondEnd = match.Second.GetSecond();
				SegmentPath firstEnd = match.First.GetSecond();

				// Uses the same sets and argument orders for each direction as Style101.
				if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Left))
				{
					SegmentPath.KeepAfter(owner.secondConstraints, thirdEnd, firstEnd, 1);

					SegmentPath.KeepAfter(owner.firstConstraints, secondEnd, thirdStart, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Right))
				{
					SegmentPath.KeepAfter(owner.secondConstraints, firstEnd, thirdEnd, 1);

					SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, secondEnd, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Down))
				{
					SegmentPath.KeepAfter(owner.firstConstraints, thirdEnd, firstEnd, 1);

					SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, secondEnd, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Up))
				{
					SegmentPath.KeepAfter(owner.firstConstraints, firstEnd, thirdEnd, 1);

					SegmentPath.KeepAfter(owner.secondConstraints, secondEnd, thirdStart, 1);
				}
			}

			internal override bool Matches(Corner first, Corner second, Corner third)
			{
				return third.GetCornerType() == 0 && second.GetCornerType() == 0 && first.GetCornerType() == 1;
			}

			/// <summary>
			/// Tail-based form of the same merge, with no weights involved.
			/// </summary>
			public override bool Apply(YList<Corner> spikes)
			{
				if (spikes.Count < 4)
				{
					return false;
				}

				ListCell<Corner> lastCell = spikes.LastCell;
				Corner last = lastCell.Info;
				ListCell<Corner> firstCell = lastCell.Previous;
				Corner first = firstCell.Info;
				ListCell<Corner> secondCell = firstCell.Previous;
				Corner second = secondCell.Info;
				Corner third = secondCell.Previous.Info;

				if (Matches(first, second, third))
				{
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();

					Corner merged = new Corner(third.GetFirst(), first.GetSecond(), 0, first.GetDirection(), 2);
					spikes.Add(merged);
					spikes.Add(last);

					SegmentPath thirdStart = third.GetFirst();
					SegmentPath thirdEnd = third.GetSecond();
					SegmentPath secondEnd = second.GetSecond();
					SegmentPath firstEnd = first.GetSecond();

					if (third.GetDirection().IsSameAs(OrthogonalDirection.Left))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, thirdEnd, firstEnd, 1);

						SegmentPath.KeepAfter(owner.firstConstraints, secondEnd, thirdStart, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Right))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, firstEnd, thirdEnd, 1);

						SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, secondEnd, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Down))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, thirdEnd, firstEnd, 1);

						SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, secondEnd, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Up))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, firstEnd, thirdEnd, 1);

						SegmentPath.KeepAfter(owner.secondConstraints, secondEnd, thirdStart, 1);
					}

					return true;
				}

				return false;
			}

			public override string ToString()
			{
				return "100";
			}

			internal Style100(b2K4 owner)
			{
				this.owner = owner;
			}

			private readonly b2K4 owner;
		}

		/// <summary>
		/// Second-pass rule that merges a full, empty, empty run just before the anchor into one
		/// empty spike.
		/// </summary>
		internal class Style001 : SpikeStyle
		{
			internal override void Resolve(StyleMatch match, YList<Corner> spikes)
			{
				// Unlike Style101 and Style100, the anchor is given the negated weight of second.
				match.Anchor.AddWeight(-match.Second.GetWeight());
				double cost = match.First.GetWeight() + match.Third.GetWeight();
				Corner merged = new Corner(match.Third.GetFirst(), match.First.GetSecond(), 0, match.First.GetDirection(), 2, cost);

				ListCell<Corner> firstCell = c2bN(match.Cell, spikes);
				firstCell.Info = merged;

				ListCell<Corner> secondCell = c2bN(firstCell, spikes);
				spikes.RemoveCell(secondCell);

				spikes.RemoveCell(c2bN(secondCell, spikes));
				match.First.Active = false;
				match.Second.Active = false;
				match.Third.Active = false;

				SegmentPath thirdStart = match.Third.GetFirst();
				SegmentPath thirdEnd = match.Third.GetSecond();
				SegmentPath firstEnd = match.First.GetSecond();
				SegmentPath secondEnd = match.Second.GetSecond();

				// Within each branch the two calls come in the opposite order to Style101, but the
				// sets and argument orders are the same.
				if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Left))
				{
					SegmentPath.KeepAfter(owner.firstConstraints, secondEnd, thirdStart, 1);

					SegmentPath.KeepAfter(owner.secondConstraints, thirdEnd, firstEnd, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Right))
				{
					SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, secondEnd, 1);

					SegmentPath.KeepAfter(owner.secondConstraints, firstEnd, thirdEnd, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Down))
				{
					SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, secondEnd, 1);

					SegmentPath.KeepAfter(owner.firstConstraints, thirdEnd, firstEnd, 1);
				}
				else if (match.Third.GetDirection().IsSameAs(OrthogonalDirection.Up))
				{
					SegmentPath.KeepAfter(owner.secondConstraints, secondEnd, thirdStart, 1);

					SegmentPath.KeepAfter(owner.firstConstraints, firstEnd, thirdEnd, 1);
				}
			}

			internal override bool Matches(Corner first, Corner second, Corner third)
			{
				return third.GetCornerType() == 1 && second.GetCornerType() == 0 && first.GetCornerType() == 0;
			}

			public override bool Apply(YList<Corner> spikes)
			{
				if (spikes.Count < 4)
				{
					return false;
				}

				ListCell<Corner> lastCell = spikes.LastCell;
				Corner last = lastCell.Info;
				ListCell<Corner> firstCell = lastCell.Previous;
				Corner first = firstCell.Info;
				ListCell<Corner> secondCell = firstCell.Previous;
				Corner second = secondCell.Info;
				Corner third = secondCell.Previous.Info;

				// Same test as Matches, written out inline.
				if (third.GetCornerType() == 1 && second.GetCornerType() == 0 && first.GetCornerType() == 0)
				{
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();

					Corner merged = new Corner(third.GetFirst(), first.GetSecond(), 0, first.GetDirection(), 2);
					spikes.Add(merged);
					spikes.Add(last);

					SegmentPath thirdStart = third.GetFirst();
					SegmentPath thirdEnd = third.GetSecond();
					SegmentPath firstEnd = first.GetSecond();
					SegmentPath secondEnd = second.GetSecond();

					if (third.GetDirection().IsSameAs(OrthogonalDirection.Left))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, secondEnd, thirdStart, 1);

						SegmentPath.KeepAfter(owner.secondConstraints, thirdEnd, firstEnd, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Right))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, secondEnd, 1);

						SegmentPath.KeepAfter(owner.secondConstraints, firstEnd, thirdEnd, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Down))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, secondEnd, 1);

						SegmentPath.KeepAfter(owner.firstConstraints, thirdEnd, firstEnd, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Up))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, secondEnd, thirdStart, 1);

						SegmentPath.KeepAfter(owner.firstConstraints, firstEnd, thirdEnd, 1);
					}

					return true;
				}

				return false;
			}

			public override string ToString()
			{
				return "001";
			}

			internal Style001(b2K4 owner)
			{
				this.owner = owner;
			}

			private readonly b2K4 owner;
		}

		/// <summary>
		/// First-pass rule for a tail where third is full with GetIndex 2, second and first are
		/// empty with GetIndex 1, and last is empty. Those three are merged into one empty spike
		/// and last is kept, so the list shrinks by two.
		/// </summary>
		internal class Style1000 : SpikeStyle
		{
			public override bool Apply(YList<Corner> spikes)
			{
				if (spikes.Count < 4)
				{
					return false;
				}

				ListCell<Corner> lastCell = spikes.LastCell;
				Corner last = lastCell.Info;
				ListCell<Corner> firstCell = lastCell.Previous;
				Corner first = firstCell.Info;
				ListCell<Corner> secondCell = firstCell.Previous;
				Corner second = secondCell.Info;
				Corner third = secondCell.Previous.Info;

				if (third.GetCornerType() == 1 && second.GetCornerType() == 0 && first.GetCornerType() == 0 && last.GetCornerType() == 0 && third.GetIndex() == 2 && second.GetIndex() == 1 && first.GetIndex() == 1)
				{
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();

					Corner merged = new Corner(third.GetFirst(), first.GetSecond(), 0, first.GetDirection(), 2); // get rid of self loops
					spikes.Add(merged);
					spikes.Add(last);

					SegmentPath thirdStart = third.GetFirst();
					SegmentPath lastEnd = last.GetSecond();

					// One constraint ties third's start to last's end, in the first set for Left
					// and Right and in the second for Up and Down. Opposite directions swap the
					// argument order.
					if (third.GetDirection().IsSameAs(OrthogonalDirection.Left))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, lastEnd, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Right))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, lastEnd, thirdStart, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Down))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, lastEnd, thirdStart, 1);
					}
					else if (third.GetDirection().IsSameAs(OrthogonalDirection.Up))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, lastEnd, 1);
					}

					return true;
				}

				return false;
			}

			internal Style1000(b2K4 owner)
			{
				this.owner = owner;
			}

			private readonly b2K4 owner;
		}

		/// <summary>
		/// First-pass rule for three empty spikes, the last two with GetIndex 1, followed by a full
		/// last spike with GetIndex 2. Only three spikes are popped, so third stays in place. The
		/// merged empty spike runs from third's second path to last's second path, in last's
		/// direction.
		/// </summary>
		internal class Style0001 : SpikeStyle
		{
			public override bool Apply(YList<Corner> spikes)
			{
				if (spikes.Count < 4)
				{
					return false;
				}

				ListCell<Corner> lastCell = spikes.LastCell;
				Corner last = lastCell.Info;
				ListCell<Corner> firstCell = lastCell.Previous;
				Corner first = firstCell.Info;
				ListCell<Corner> secondCell = firstCell.Previous;
				Corner second = secondCell.Info;
				Corner third = secondCell.Previous.Info;

				if (third.GetCornerType() == 0 && second.GetCornerType() == 0 && first.GetCornerType() == 0 && last.GetCornerType() == 1 && last.GetIndex() == 2 && second.GetIndex() == 1 && first.GetIndex() == 1)
				{
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();

					Corner merged = new Corner(third.GetSecond(), last.GetSecond(), 0, last.GetDirection(), 2); // get rid of self loop
					spikes.Add(merged);

					SegmentPath thirdStart = third.GetFirst();
					SegmentPath lastEnd = last.GetSecond();

					// Unlike Style1000, the set and argument order here come from first's
					// direction, not third's.
					if (first.GetDirection().IsSameAs(OrthogonalDirection.Left))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, lastEnd, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Right))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, lastEnd, thirdStart, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Down))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, lastEnd, thirdStart, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Up))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, lastEnd, 1);
					}

					return true;
				}

				return false;
			}

			internal Style0001(b2K4 owner)
			{
				this.owner = owner;
			}

			private readonly b2K4 owner;
		}

		/// <summary>
		/// Handles a full, empty, empty, full tail with GetIndex 2, 1, 1, 2 by passing it to one of
		/// two rewrites, chosen by the flags CreateSpikes set.
		/// </summary>
		internal class Style1001 : SpikeStyle
		{
			public override bool Apply(YList<Corner> spikes)
			{
				// Requires six spikes, more than the four its delegates check; below that the rule
				// never applies.
				if (spikes.Count < 6)
				{
					return false;
				}

				ListCell<Corner> lastCell = spikes.LastCell;
				Corner last = lastCell.Info;
				ListCell<Corner> firstCell = lastCell.Previous;
				Corner first = firstCell.Info;
				ListCell<Corner> secondCell = firstCell.Previous;
				Corner second = secondCell.Info;
				Corner third = secondCell.Previous.Info;

				if (third.GetCornerType() != 1 || second.GetCornerType() != 0 || first.GetCornerType() != 0 || last.GetCornerType() != 1 || third.GetIndex() != 2 || second.GetIndex() != 1 || first.GetIndex() != 1 || last.GetIndex() != 2)
				{
					return false;
				}

				// The last spike's flag is checked first, so it decides when both flags are set.
				if (last.IsProcessed())
				{
					return lastStyle.Apply(spikes);
				}

				// IsProcessed and IsFixed read the flags that CreateSpikes set from the two edge endpoints.
				// If neither is set, there is no way to pick a side, and the dispatch throws.
				return third.IsFixed() ? firstStyle.Apply(spikes) : throw new Exception("Cannot dispatch 1001 rule in KanCompactor !");
			}

			public Style1001(b2K4 owner)
			{
				this.owner = owner;
				// Both delegates share this rule's owner, so their constraints go to the same two
				// sets.
				lastStyle = new Style1001Last(this.owner);
				firstStyle = new Style1001First(this.owner);
			}

			private readonly b2K4.Style1001Last lastStyle;
			private readonly b2K4.Style1001First firstStyle;
			private readonly b2K4 owner;
		}

		/// <summary>
		/// Rewrites like Style0001: it pops last, first and second, keeps third, and appends an
		/// empty spike from third's second path to last's second path.
		/// </summary>
		internal class Style1001Last : SpikeStyle
		{
			public override bool Apply(YList<Corner> spikes)
			{
				if (spikes.Count < 4)
				{
					return false;
				}

				ListCell<Corner> lastCell = spikes.LastCell;
				Corner last = lastCell.Info;
				ListCell<Corner> firstCell = lastCell.Previous;
				Corner first = firstCell.Info;
				ListCell<Corner> secondCell = firstCell.Previous;
				Corner second = secondCell.Info;
				Corner third = secondCell.Previous.Info;

				if (third.GetCornerType() == 1 && second.GetCornerType() == 0 && first.GetCornerType() == 0 && last.GetCornerType() == 1 && third.GetIndex() == 2 && second.GetIndex() == 1 && first.GetIndex() == 1 && last.GetIndex() == 2)
				{
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();

					Corner merged = new Corner(third.GetSecond(), last.GetSecond(), 0, last.GetDirection(), 2);
					spikes.Add(merged);

					SegmentPath thirdStart = third.GetFirst();
					SegmentPath lastEnd = last.GetSecond();

					// Uses the same set and argument order for each of first's directions as
					// Style0001.
					if (first.GetDirection().IsSameAs(OrthogonalDirection.Left))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, lastEnd, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Right))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, lastEnd, thirdStart, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Down))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, lastEnd, thirdStart, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Up))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, lastEnd, 1);
					}

					return true;
				}

				return false;
			}

			internal Style1001Last(b2K4 owner)
			{
				this.owner = owner;
			}

			private readonly b2K4 owner;
		}

		/// <summary>
		/// Rewrites like Style1000: it merges third through first into one empty spike from third's
		/// first path to first's second path, and keeps last.
		/// </summary>
		internal class Style1001First : SpikeStyle
		{
			public override bool Apply(YList<Corner> spikes)
			{
				if (spikes.Count < 4)
				{
					return false;
				}

				ListCell<Corner> lastCell = spikes.LastCell;
				Corner last = lastCell.Info;
				ListCell<Corner> firstCell = lastCell.Previous;
				Corner first = firstCell.Info;
				ListCell<Corner> secondCell = firstCell.Previous;
				Corner second = secondCell.Info;
				Corner third = secondCell.Previous.Info;

				if (third.GetCornerType() == 1 && second.GetCornerType() == 0 && first.GetCornerType() == 0 && last.GetCornerType() == 1 && third.GetIndex() == 2 && second.GetIndex() == 1 && first.GetIndex() == 1 && last.GetIndex() == 2)
				{
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();
					_ = spikes.PopLast();

					Corner merged = new Corner(third.GetFirst(), first.GetSecond(), 0, first.GetDirection(), 2);
					spikes.Add(merged);
					spikes.Add(last);

					SegmentPath thirdStart = third.GetFirst();
					SegmentPath lastEnd = last.GetSecond();

					// In every direction the argument order is the reverse of Style1001Last, with
					// the direction again taken from first.
					if (first.GetDirection().IsSameAs(OrthogonalDirection.Left))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, lastEnd, thirdStart, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Right))
					{
						SegmentPath.KeepAfter(owner.firstConstraints, thirdStart, lastEnd, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Down))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, thirdStart, lastEnd, 1);
					}
					else if (first.GetDirection().IsSameAs(OrthogonalDirection.Up))
					{
						SegmentPath.KeepAfter(owner.secondConstraints, lastEnd, thirdStart, 1);
					}

					return true;
				}

				return false;
			}

			internal Style1001First(b2K4 owner)
			{
				this.owner = owner;
			}

			private readonly b2K4 owner;
		}
	}
}
