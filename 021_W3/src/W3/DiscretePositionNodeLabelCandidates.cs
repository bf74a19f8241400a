/*
 * Produces label placement candidates for a node at a fixed set of discrete spots around and
 * inside its layout box, chosen by a flags value of positions. BuildCandidates and
 * FindCandidateBox both walk the static AllPositions table and keep each entry whose bit is set in
 * positions. CreateBox turns each kept entry into a box, working out the label's top-left corner
 * from the node layout, the label size and Distance. FindCandidateBox then reduces those boxes to
 * one through LabelRectangleHelpers.gQP, and falls back to GetDefaultPosition when no bit matches.
 * Weight and Distance can be changed at any time and are read on each call, so a change affects
 * only boxes built afterward.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Labeling;

namespace W3
{
	internal class DiscretePositionNodeLabelCandidates : NodeLabelCandidates, INodeLabelBoxCandidates
	{
		/// <summary>
		/// The parameterless form enables only the Inside positions with a 4.0 gap.
		/// </summary>
		public DiscretePositionNodeLabelCandidates() : this(DiscreteNodeLabelPositions.Inside, 4.0)
		{
		}

		/// <summary>
		/// positions is fixed for the object's life, while distance can later be changed through
		/// Distance.
		/// </summary>
		public DiscretePositionNodeLabelCandidates(DiscreteNodeLabelPositions positions, double distance = 4.0)
		{
			this.distance = distance;
			this.positions = positions;
		}

		public DiscreteNodeLabelPositions Positions
		{
			get
			{
				return this.positions;
			}
		}

		/// <summary>
		/// Every candidate from BuildCandidates carries this same weight, and the field is 0 until
		/// it is set.
		/// </summary>
		public double Weight
		{
			get
			{
				return this.weight;
			}
			set
			{
				this.weight = value;
			}
		}

		/// <summary>
		/// Rejects bounds that LayoutGeometry.IsInvalidLabelBox flags. After that, only the size of
		/// bounds is used to build boxes and only its center is used to pick among them.
		/// </summary>
		public OrientedRectangle FindCandidateBox(Node node, IOrientedRectangle bounds)
		{
			if (LayoutGeometry.IsInvalidLabelBox(bounds))
			{
				throw new ArgumentException("Invalid label bounds: " + bounds);
			}
			List<TaggedRectangle<DiscreteNodeLabelPositions>> list = this.CreatePositionedBoxes(bounds.GetSize(), node.Layout);
			OrientedRectangle result;
			// An empty list means no bit of positions matches an AllPositions entry. The default
			// box is then built even though its position may not be enabled.
			if (list.Count == 0)
			{
				result = this.GetDefaultCandidateBox(node, bounds.GetSize());
			}
			else
			{
				ArrayList<OrientedRectangle> w3e = new ArrayList<OrientedRectangle>();
				foreach (TaggedRectangle<DiscreteNodeLabelPositions> rqq in list)
				{
					w3e.Append((OrientedRectangle) rqq.vQj);
				}
				// The chosen box is whatever LabelRectangleHelpers.gQP returns for the enabled
				// boxes and the center of the given bounds.
				result = LabelRectangleHelpers.gQP(w3e, bounds.GetCenter());
			}
			return result;
		}

		public OrientedRectangle GetDefaultCandidateBox(Node node, ISize labelSize)
		{
			return this.CreateBox(labelSize, node.Layout, this.GetDefaultPosition());
		}

		/// <summary>
		/// The label's own layout size and its owner's node layout drive the boxes, and each call
		/// builds new candidates.
		/// </summary>
		public override IEnumerable<LabelCandidate> BuildCandidates(NodeLabel label)
		{
			return this.CreateCandidates(label, label.Owner.Layout);
		}

		private List<LabelCandidate> CreateCandidates(NodeLabel label, NodeLayout nodeLayout)
		{
			List<LabelCandidate> list = new List<LabelCandidate>();
			SizeD size = label.Layout.GetSize();
			// Candidates come out in AllPositions order, not in the numeric order of the flags.
			for (int i = 0; i < AllPositions.Length; i++)
			{
				DiscreteNodeLabelPositions discreteNodeLabelPositions = AllPositions[i];
				bool flag = (this.positions & discreteNodeLabelPositions) != 0;
				if (flag)
				{
					OrientedRectangle box = this.CreateBox(size, nodeLayout, discreteNodeLabelPositions);
					LabelCandidate item = new LabelCandidate(box, this.Weight);
					list.Add(item);
				}
			}
			return list;
		}

		/// <summary>
		/// Uses the same filtering as CreateCandidates but keeps each box tagged with the position
		/// that produced it.
		/// </summary>
		private List<TaggedRectangle<DiscreteNodeLabelPositions>> CreatePositionedBoxes(ISize labelSize, NodeLayout nodeLayout)
		{
			List<TaggedRectangle<DiscreteNodeLabelPositions>> list = new List<TaggedRectangle<DiscreteNodeLabelPositions>>();
			foreach (DiscreteNodeLabelPositions discreteNodeLabelPositions in AllPositions)
			{
				bool flag = (this.positions & discreteNodeLabelPositions) != 0;
				if (flag)
				{
					list.Add(new TaggedRectangle<DiscreteNodeLabelPositions>(this.CreateBox(labelSize, nodeLayout, discreteNodeLabelPositions), discreteNodeLabelPositions));
				}
			}
			return list;
		}

		/// <summary>
		/// Preference order is Center, TopRight, Top, Right. With none of these enabled it still
		/// returns Center, so the default box can lie at a position outside positions.
		/// </summary>
		private DiscreteNodeLabelPositions GetDefaultPosition()
		{
			bool flag = (this.positions & DiscreteNodeLabelPositions.Center) != 0;
			DiscreteNodeLabelPositions result;
			if (flag)
			{
				result = DiscreteNodeLabelPositions.Center;
			}
			else
			{
				bool flag2 = (this.positions & DiscreteNodeLabelPositions.TopRight) != 0;
				if (flag2)
				{
					result = DiscreteNodeLabelPositions.TopRight;
				}
				else
				{
					bool flag3 = (this.positions & DiscreteNodeLabelPositions.Top) != 0;
					if (flag3)
					{
						result = DiscreteNodeLabelPositions.Top;
					}
					else
					{
						bool flag4 = (this.positions & DiscreteNodeLabelPositions.Right) != 0;
						if (flag4)
						{
							result = DiscreteNodeLabelPositions.Right;
						}
						else
						{
							result = DiscreteNodeLabelPositions.Center;
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Works out the label's top-left corner (x, y). Worked case: a node at (0,0) sized 100x50,
		/// a label 20x10 and Distance 4 give Center (40,20), Top (40,-14), Right (104,20),
		/// TopLeftInside (4,4) and BottomRightInside (76,36).
		/// </summary>
		private OrientedRectangle CreateBox(ISize labelSize, NodeLayout nodeLayout, DiscreteNodeLabelPositions position)
		{
			double x;
			double y;
			// Positions are matched by equality, so a value combining several flags matches no
			// branch and reaches the ArgumentException.
			bool flag = position == DiscreteNodeLabelPositions.Center;
			if (flag)
			{
				x = nodeLayout.X + (nodeLayout.Width - labelSize.Width) / 2.0;
				y = nodeLayout.Y + (nodeLayout.Height - labelSize.Height) / 2.0;
			}
			else
			{
				bool flag2 = position == DiscreteNodeLabelPositions.BottomInside;
				if (flag2)
				{
					x = nodeLayout.X + (nodeLayout.Width - labelSize.Width) / 2.0;
					y = nodeLayout.Y + (nodeLayout.Height - labelSize.Height) - this.Distance;
				}
				else
				{
					bool flag3 = position == DiscreteNodeLabelPositions.TopInside;
					if (flag3)
					{
						x = nodeLayout.X + (nodeLayout.Width - labelSize.Width) / 2.0;
						y = nodeLayout.Y + this.Distance;
					}
					else
					{
						bool flag4 = position == DiscreteNodeLabelPositions.LeftInside;
						if (flag4)
						{
							x = nodeLayout.X + this.Distance;
							y = nodeLayout.Y + (nodeLayout.Height - labelSize.Height) / 2.0;
						}
						else
						{
							bool flag5 = position == DiscreteNodeLabelPositions.RightInside;
							if (flag5)
							{
								x = nodeLayout.X + (nodeLayout.Width - labelSize.Width) - this.Distance;
								y = nodeLayout.Y + (nodeLayout.Height - labelSize.Height) / 2.0;
							}
							else
							{
								bool flag6 = position == DiscreteNodeLabelPositions.TopLeftInside;
								if (flag6)
								{
									x = nodeLayout.X + this.Distance;
									y = nodeLayout.Y + this.Distance;
								}
								else
								{
									bool flag7 = position == DiscreteNodeLabelPositions.TopRightInside;
									if (flag7)
									{
										x = nodeLayout.X + (nodeLayout.Width - labelSize.Width) - this.Distance;
										y = nodeLayout.Y + this.Distance;
									}
									else
									{
										bool flag8 = position == DiscreteNodeLabelPositions.BottomLeftInside;
										if (flag8)
										{
											x = nodeLayout.X + this.Distance;
											y = nodeLayout.Y + (nodeLayout.Height - labelSize.Height) - this.Distance;
										}
										else
										{
											bool flag9 = position == DiscreteNodeLabelPositions.BottomRightInside;
											if (flag9)
											{
												x = nodeLayout.X + (nodeLayout.Width - labelSize.Width) - this.Distance;
												y = nodeLayout.Y + (nodeLayout.Height - labelSize.Height) - this.Distance;
											}
											else
											{
												bool flag10 = position == DiscreteNodeLabelPositions.Top;
												if (flag10)
												{
													x = nodeLayout.X + (nodeLayout.Width - labelSize.Width) / 2.0;
													// Outside positions keep Distance as a gap from the
													// node's side, while the inside positions use it as
													// an inset from the node's border.
													y = nodeLayout.Y - labelSize.Height - this.Distance;
												}
												else
												{
													bool flag11 = position == DiscreteNodeLabelPositions.TopLeft;
													if (flag11)
													{
														// The outside corner positions add Distance only
														// horizontally. TopLeft gives (-24,-10) for the
														// worked case above, so the label's bottom edge
														// lines up with the node's top.
														x = nodeLayout.X - labelSize.Width - this.Distance;
														y = nodeLayout.Y - labelSize.Height;
													}
													else
													{
														bool flag12 = position == DiscreteNodeLabelPositions.TopRight;
														if (flag12)
														{
															x = nodeLayout.X + nodeLayout.Width + this.Distance;
															y = nodeLayout.Y - labelSize.Height;
														}
														else
														{
															bool flag13 = position == DiscreteNodeLabelPositions.Right;
															if (flag13)
															{
																x = nodeLayout.X + nodeLayout.Width + this.Distance;
																y = nodeLayout.Y + (nodeLayout.Height - labelSize.Height) / 2.0;
															}
															else
															{
																bool flag14 = position == DiscreteNodeLabelPositions.Left;
																if (flag14)
																{
																	x = nodeLayout.X - labelSize.Width - this.Distance;
																	y = nodeLayout.Y + (nodeLayout.Height - labelSize.Height) / 2.0;
																}
																else
																{
																	bool flag15 = position == DiscreteNodeLabelPositions.Bottom;
																	if (flag15)
																	{
																		x = nodeLayout.X + (nodeLayout.Width - labelSize.Width) / 2.0;
																		y = nodeLayout.Y + nodeLayout.Height + this.Distance;
																	}
																	else
																	{
																		bool flag16 = position == DiscreteNodeLabelPositions.BottomLeft;
																		if (flag16)
																		{
																			x = nodeLayout.X - labelSize.Width - this.Distance;
																			// BottomLeft and BottomRight put the label's top
																			// edge level with the node's bottom edge, again with
																			// no vertical gap.
																			y = nodeLayout.Y + nodeLayout.Height;
																		}
																		else
																		{
																			bool flag17 = position == DiscreteNodeLabelPositions.BottomRight;
																			if (!flag17)
																			{
																				throw new ArgumentException();
																			}
																			x = nodeLayout.X + nodeLayout.Width + this.Distance;
																			y = nodeLayout.Y + nodeLayout.Height;
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			// The anchor passed is (x, y + labelSize.Height), the lower-left corner of the
			// computed box, together with up vector (0, -1).
			return new OrientedRectangle(x, y + labelSize.Height, labelSize.Width, labelSize.Height, 0.0, -1.0);
		}

		public double Distance
		{
			get
			{
				return this.distance;
			}
			set
			{
				this.distance = value;
			}
		}

		private readonly DiscreteNodeLabelPositions positions;

		/// <summary>
		/// Sets the iteration order for every candidate pass, and a flag missing from this table
		/// can never yield a candidate.
		/// </summary>
		private static readonly DiscreteNodeLabelPositions[] AllPositions = new DiscreteNodeLabelPositions[]
		{
			DiscreteNodeLabelPositions.Top,
			DiscreteNodeLabelPositions.TopLeft,
			DiscreteNodeLabelPositions.TopRight,
			DiscreteNodeLabelPositions.Right,
			DiscreteNodeLabelPositions.Left,
			DiscreteNodeLabelPositions.Bottom,
			DiscreteNodeLabelPositions.BottomLeft,
			DiscreteNodeLabelPositions.BottomRight,
			DiscreteNodeLabelPositions.Center,
			DiscreteNodeLabelPositions.BottomInside,
			DiscreteNodeLabelPositions.TopInside,
			DiscreteNodeLabelPositions.LeftInside,
			DiscreteNodeLabelPositions.RightInside,
			DiscreteNodeLabelPositions.TopLeftInside,
			DiscreteNodeLabelPositions.TopRightInside,
			DiscreteNodeLabelPositions.BottomLeftInside,
			DiscreteNodeLabelPositions.BottomRightInside
		};

		private double distance;

		private double weight;
	}
}
