/*
 * Maps connector directions, port sides and points between a layout frame and a frame turned or
 * mirrored by a 2×2 matrix, so subclasses can place a subtree in one canonical orientation.
 * PlaceSubtree and DetermineChildConnectors store the graph and, for PlaceSubtree, the shape
 * mappers in fields, then call the abstract PlaceSubtreeCore or GetChildConnectorDirection.
 * Incoming directions go through the inverse matrix and outgoing ones through the matrix itself.
 * TransformMatrix holds eight fixed matrices with preset inverses, and Vector returns shared
 * instances for the four unit directions and zero, so reference comparison can name a direction.
 * RootAlignment offers strategies that shift a root shape against its children's shapes and can
 * then align it to a child port.
 */
using System;
using System.Collections.Generic;
using System.Text;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Tree;
using zaldaNia.Utils;

namespace W3
{
	/// <summary>
	/// Helper class which already takes care about the node and subtree shape provider because these are neeed
	/// for all subtree placers.
	/// </summary>
	internal abstract class TransformableSubtreePlacerBase : IFromSketchSubtreePlacer, ISubtreePlacer
	{
		/// <summary>
		/// Set for the length of DetermineChildConnectors and PlaceSubtree so the abstract hooks
		/// can read it; DetermineChildConnectors resets it to null when it finishes.
		/// </summary>
		[CanBeNull]
		protected LayoutGraph currentGraph;
		/// <summary>
		/// The frame matrix; the constructor replaces a null argument with Identity, so it starts
		/// non-null.
		/// </summary>
		protected TransformMatrix matrix;
		/// <summary>
		/// Set by PlaceSubtree; CreateSubtreeShape reads it, so it is only usable inside that call.
		/// </summary>
		[CanBeNull]
		protected IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeMapper;
		/// <summary>
		/// Set by PlaceSubtree; CreateNodeShape indexes it, so it is only usable inside that call.
		/// </summary>
		[CanBeNull]
		protected IMapper<Node, TreeLayout.SubtreeShape> nodeShapeMapper;
		/// <summary>
		/// Replaced by a new list at the start of each PlaceSubtree; CreateSubtreeShape adds every
		/// D0e it builds here.
		/// </summary>
		[CanBeNull]
		protected IList<D0e> createdShapes;

		/// <summary>
		/// For each child reached by an outgoing edge, asks the subclass for a direction in its own
		/// frame and stores the matrix-transformed direction, so connectorMap ends up in layout
		/// coordinates.
		/// </summary>
		public virtual void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap)
		{
			currentGraph = localRoot.Graph;
			try
			{
				for (var edge = localRoot.FirstOutEdge; edge != null; edge = edge.Next)
				{
					var child = edge.Target;
					var parentConnectorDirection = GetChildConnectorDirection(child);
					var direction = TransformDirection(parentConnectorDirection);
					connectorMap[child] = direction;
				}
			}
			finally
			{
				// Cleared in finally so the graph is dropped even if GetChildConnectorDirection
				// throws.
				currentGraph = null;
			}
		}

		/// <summary>
		/// A root without an incoming edge, or whose incoming edge has no source candidate, gets a
		/// free candidate on any side; otherwise the first source candidate is mapped into the
		/// subclass frame.
		/// </summary>
		[NotNull]
		protected LayoutPortCandidate GetRootPortCandidate([NotNull] Node localRoot)
		{
			var edge = localRoot.FirstInEdge;
			LayoutPortCandidate candidate;
			if (edge == null)
				candidate = LayoutPortCandidate.CreateFree(PortSides.Any);
			else
			{
				candidate = PortCandidateSupport.GetFirstSourceCandidate(edge);
				if (candidate == null)
					candidate = LayoutPortCandidate.CreateFree(PortSides.Any);
			}
			return TransformPortCandidate(candidate);
		}

		/// <summary>
		/// Only the side survives: the result is always a new free candidate on the mapped side.
		/// With matrix Rotate90 the inverse is Rotate270, so Top becomes Up (0,-1), which Transform
		/// turns into (1,0) Right.
		/// </summary>
		private LayoutPortCandidate TransformPortCandidate(LayoutPortCandidate edgeSourcePortCandidate)
		{
			// An any-side candidate has no direction to rotate, so it is returned as it is.
			if (edgeSourcePortCandidate.IsOnAnySide())
				return edgeSourcePortCandidate;
			Vector direction;
			if (edgeSourcePortCandidate.IsOnSide(PortSides.Top))
				direction = Vector.Up;
			else if (edgeSourcePortCandidate.IsOnSide(PortSides.Right))
				direction = Vector.Right;
			else if (edgeSourcePortCandidate.IsOnSide(PortSides.Bottom))
				direction = Vector.Down;
			else
				direction = Vector.Left;

			// The inverse matrix is used because the candidate comes from the layout frame and is
			// wanted in the subclass frame.
			var parentDirection = direction.Transform(matrix.GetInverse());
			if (parentDirection.Equals(Vector.Up))
				return LayoutPortCandidate.CreateFree(PortSides.Top);
			if (parentDirection.Equals(Vector.Right))
				return LayoutPortCandidate.CreateFree(PortSides.Right);
			if (parentDirection.Equals(Vector.Down))
				return LayoutPortCandidate.CreateFree(PortSides.Bottom);
			if (parentDirection.Equals(Vector.Left))
				return LayoutPortCandidate.CreateFree(PortSides.Left);

			throw new Exception("Should not reach... " + edgeSourcePortCandidate);
		}

		/// <summary>
		/// Returns null for any value besides the four sides; both callers return Any and None
		/// before reaching it.
		/// </summary>
		[CanBeNull]
		private Vector ToVector(ParentConnectorDirection direction)
		{
			switch (direction)
			{
				case ParentConnectorDirection.Up:
					return Vector.Up;
				case ParentConnectorDirection.Right:
					return Vector.Right;
				case ParentConnectorDirection.Down:
					return Vector.Down;
				case ParentConnectorDirection.Left:
					return Vector.Left;
				default:
					return null;
			}
		}

		/// <summary>
		/// Transforms the given connector direction with the modification matrix.
		/// </summary>
		/// <param name="parentConnectorDirection">the direction to transform</param>
		/// <returns>the given direction which is then relative/adjusted to the current modification matrix</returns>
		protected ParentConnectorDirection TransformDirection(ParentConnectorDirection parentConnectorDirection)
		{
			// Any and None carry no direction, so they pass through without being transformed.
			if (parentConnectorDirection == ParentConnectorDirection.Any || parentConnectorDirection == ParentConnectorDirection.None)
			{
				return parentConnectorDirection;
			}

			// Transform returns the shared unit instances for unit results, and Vector does not
			// override Equals, so these reference checks match. With Rotate90, Right (1,0) becomes
			// (0,-1), which is Up.
			var direction = ToVector(parentConnectorDirection).Transform(matrix);
			if (direction.Equals(Vector.Up))
				return ParentConnectorDirection.Up;
			if (direction.Equals(Vector.Right))
				return ParentConnectorDirection.Right;
			if (direction.Equals(Vector.Down))
				return ParentConnectorDirection.Down;
			if (direction.Equals(Vector.Left))
				return ParentConnectorDirection.Left;

			throw new Exception("Should not reach... " + parentConnectorDirection);
		}

		/// <summary>
		/// Transforms the given connector direction with the inverse of the modification matrix.
		/// </summary>
		/// <param name="parentConnectorDirection">the direction to transform</param>
		/// <returns>the given direction which is then relative/adjusted to the current modification matrix</returns>
		protected ParentConnectorDirection InverseTransformDirection(ParentConnectorDirection parentConnectorDirection)
		{
			if (parentConnectorDirection == ParentConnectorDirection.Any || parentConnectorDirection == ParentConnectorDirection.None)
			{
				return parentConnectorDirection;
			}

			// Same as TransformDirection but through the inverse; with Rotate90, Up comes back as
			// Right.
			var direction = ToVector(parentConnectorDirection).Transform(matrix.GetInverse());
			if (direction.Equals(Vector.Up))
				return ParentConnectorDirection.Up;
			if (direction.Equals(Vector.Right))
				return ParentConnectorDirection.Right;
			if (direction.Equals(Vector.Down))
				return ParentConnectorDirection.Down;
			if (direction.Equals(Vector.Left))
				return ParentConnectorDirection.Left;

			throw new Exception("Should not reach... " + parentConnectorDirection);
		}

		/// <summary>
		/// Stores both mappers and the graph in fields, gives PlaceSubtreeCore the parent direction
		/// in the subclass frame, then calls w0f on the root D0e and returns what its B0F gives.
		/// </summary>
		[NotNull]
		public virtual TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider,
			[NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider,
			[NotNull] LayoutGraph graph,
			[NotNull] Node localRoot,
			ParentConnectorDirection parentConnectorDirection)
		{
			subtreeShapeMapper = subtreeShapeProvider;
			nodeShapeMapper = nodeShapeProvider;
			currentGraph = graph;
			try
			{
				// A fresh list per call, so shapes from an earlier placement never mix into this
				// one.
				createdShapes = new List<D0e>();
				var rootShape = PlaceSubtreeCore(localRoot, InverseTransformDirection(parentConnectorDirection));
				rootShape.w0f();
				return rootShape.B0F();
			}
			finally
			{
				subtreeShapeProvider = null;
				nodeShapeProvider = null;
				graph = null;
			}
		}

		/// <summary>
		/// Setting this changes all later transforms, including the matrix handed to every D0e and
		/// route that is created afterwards.
		/// </summary>
		[NotNull]
		public TransformMatrix ModificationMatrix
		{
			get { return matrix; }
			set { matrix = value; }
		}

		/// <summary>
		/// The base class provides no processor; subclasses may override this.
		/// </summary>
		[CanBeNull]
		public virtual ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot)
		{
			return null;
		}

		/// <summary>
		/// The port location is mapped through the inverse matrix by TransformPoint.
		/// </summary>
		[NotNull]
		protected PointD GetTransformedSourcePortLocation([NotNull] Edge edge)
		{
			return TransformPoint(matrix, edge.SourcePortLocation);
		}

		internal OrthogonalBoundedRoute.ChildEdgeRoute CreateEdgeShape(Edge edge, D0e shape)
		{
			return new OrthogonalBoundedRoute.ChildEdgeRoute(matrix, edge, shape);
		}

		internal OrthogonalBoundedRoute.TwoShapeRoute CreateNodeShapeWrapper(Node node, D0e shape)
		{
			return new OrthogonalBoundedRoute.TwoShapeRoute(CreateNodeShape(node), shape);
		}

		/// <summary>
		/// Unlike CreateSubtreeShape, this shape is not added to createdShapes.
		/// </summary>
		[NotNull]
		protected D0e CreateNodeShape([NotNull] Node node)
		{
			return new D0e(matrix, nodeShapeMapper[node]);
		}

		/// <summary>
		/// Records the shape in createdShapes; calling this outside PlaceSubtree fails because the
		/// mapper and list are only set during that call.
		/// </summary>
		[NotNull]
		protected D0e CreateSubtreeShape([NotNull] Node node)
		{
			var shape = new D0e(matrix, subtreeShapeMapper[node]);
			createdShapes.Add(shape);
			return shape;
		}

		/// <summary>
		/// Transforms a point with the inverse of the modificationMatrix.
		/// </summary>
		public static PointD TransformPoint([NotNull] TransformMatrix modificationMatrix, PointD point)
		{
			// Treats the point as a row vector times the inverse matrix. With Rotate90 the inverse
			// is Rotate270, and (3,4) becomes (-4,3).
			var transformed = Vector.Create(point.X, point.Y).Transform(modificationMatrix.GetInverse());
			return new PointD(transformed.Get(0), transformed.Get(1));
		}

		/// <summary>
		/// Receives the parent direction already in the subclass frame and must return the D0e of
		/// the root.
		/// </summary>
		[NotNull]
		protected abstract D0e PlaceSubtreeCore([NotNull] Node localRoot, ParentConnectorDirection parentConnectorDirection);

		/// <summary>
		/// Answers in the subclass frame; DetermineChildConnectors transforms the result
		/// afterwards.
		/// </summary>
		protected abstract ParentConnectorDirection GetChildConnectorDirection([NotNull] Node child);

		/// <summary>
		/// Builds a z5uw comparer whose flag says whether the matrix swaps the axes, and calls
		/// p5uT(-1) when the relevant axis is flipped.
		/// </summary>
		[NotNull]
		public virtual Comparison<Edge> CreateFromSketchComparison()
		{
			SingleLayerSubtreePlacer.z5uw comparer;
			// A zero at (0,0) occurs only in Rotate90, Rotate270 and the two diagonal mirrors, and
			// each of these swaps x and y.
			if (matrix.Get(0, 0) == 0.0)
			{
				comparer = new SingleLayerSubtreePlacer.z5uw(true);
				// Rotate90 has column 1 equal to (-1,0), with sum -1, so p5uT(-1) is called;
				// Rotate270 has (1,0) and is left alone.
				if (matrix.GetColumn(1).Sum() < 0.0)
					comparer.p5uT(-1);
			}
			else
			{
				comparer = new SingleLayerSubtreePlacer.z5uw(false);
				// Rotate180 and FlipX have column 0 equal to (-1,0) and get p5uT(-1); Identity and
				// FlipY keep the default.
				if (matrix.GetColumn(0).Sum() < 0.0)
					comparer.p5uT(-1);
			}
			return comparer.Compare;
		}

		protected TransformableSubtreePlacerBase([CanBeNull] TransformMatrix modificationMatrix = null)
		{
			matrix = modificationMatrix ?? TransformMatrix.Identity;
		}

		/// <summary>
		/// Holds the transformation matrix for a node and the values required to transform the relevant attributes of the node's shape.
		/// </summary>
		internal sealed class TransformMatrix
		{
			[NotNull]
			public static readonly TransformMatrix Identity;
			[NotNull]
			public static readonly TransformMatrix Rotate90;
			[NotNull]
			public static readonly TransformMatrix Rotate180;
			[NotNull]
			public static readonly TransformMatrix Rotate270;
			[NotNull]
			public static readonly TransformMatrix FlipY;
			[NotNull]
			public static readonly TransformMatrix FlipX;
			[NotNull]
			public static readonly TransformMatrix MirrorAntiDiagonal;
			[NotNull]
			public static readonly TransformMatrix MirrorDiagonal;
			/// <summary>
			/// Read-only list in a fixed order; FromTransform indexes it by the enum value, so the
			/// order matters.
			/// </summary>
			internal static readonly IList<TransformMatrix> All;

			/// <summary>
			/// Inverses are linked only after every instance exists, because Rotate90 and Rotate270
			/// refer to each other; the other six are their own inverse.
			/// </summary>
			static TransformMatrix()
			{
				Identity = new TransformMatrix(1.0, 0, 0, 1.0);
				Rotate90 = new TransformMatrix(0, -1.0, 1.0, 0);
				Rotate180 = new TransformMatrix(-1.0, 0, 0, -1.0);
				Rotate270 = new TransformMatrix(0, 1.0, -1.0, 0);
				FlipY = new TransformMatrix(1.0, 0, 0, -1.0);
				FlipX = new TransformMatrix(-1.0, 0, 0, 1.0);
				MirrorAntiDiagonal = new TransformMatrix(0, -1.0, -1.0, 0);
				MirrorDiagonal = new TransformMatrix(0, 1.0, 1.0, 0);
				var list = new List<TransformMatrix>(10)
				    { Identity, Rotate90, Rotate180, Rotate270, FlipY, FlipX, MirrorAntiDiagonal, MirrorDiagonal };
				All = ListHelpers.AsReadOnly(list);
				Identity.Inverse = Identity;
				Rotate90.Inverse = Rotate270;
				Rotate270.Inverse = Rotate90;
				Rotate180.Inverse = Rotate180;
				FlipY.Inverse = FlipY;
				FlipX.Inverse = FlipX;
				MirrorAntiDiagonal.Inverse = MirrorAntiDiagonal;
				MirrorDiagonal.Inverse = MirrorDiagonal;
			}

			/// <summary>
			/// Linear search over the eight matrices by exact value; entries are exact 0 or ±1, so
			/// comparing with == is reliable.
			/// </summary>
			private static TransformMatrix Find(double a, double b, double c, double d)
			{
				for (var m = 0; m < All.Count; m++)
				{
					var candidate = All[m];
					if (candidate.Get(0, 0) == a && candidate.Get(1, 0) == c && candidate.Get(0, 1) == b && candidate.Get(1, 1) == d)
						return candidate;
				}
				throw new ArgumentException("No matrix found for the values " + a + " " + b + " "
				                                                               + c + " " + d);
			}

			/// <summary>
			/// Depends on SubtreeTransform values matching the positions in All; an out-of-range
			/// value makes the list indexer throw.
			/// </summary>
			public static TransformMatrix FromTransform(SubtreeTransform transform) => All[(sbyte)transform];

			private readonly double[][] values;
			internal TransformMatrix Inverse;

			/// <summary>
			/// Rows and columns are built once here so that Multiply, Transform and HasSameValues
			/// reuse them without allocating.
			/// </summary>
			internal TransformMatrix(double a, double b, double c, double d)
			{
				values = new double[][] { new double[2], new double[2] };
				values[0][0] = a;
				values[0][1] = b;
				values[1][0] = c;
				values[1][1] = d;

				columns = new Vector[2]
				{
					Vector.Create(new[] { values[0][0], values[1][0] }),
					Vector.Create(new[] { values[0][1], values[1][1] })
				};

				rows = new Vector[2]
				{
					Vector.Create(values[0]),
					Vector.Create(values[1])
				};
			}

			private readonly Vector[] columns;
			private readonly Vector[] rows;

			internal double Get(int row, int column)
			{
				return values[row][column];
			}

			internal Vector GetRow(int index)
			{
				return rows[index];
			}

			internal Vector GetColumn(int index)
			{
				return columns[index];
			}

			/// <summary>
			/// Standard row-by-column product. Because the eight matrices are closed under
			/// multiplication, the product of two of them is always found by Find; Rotate90 times
			/// Rotate90 yields Rotate180.
			/// </summary>
			[NotNull]
			public TransformMatrix Multiply([NotNull] TransformMatrix other)
			{
				var a = GetRow(0).Dot(other.GetColumn(0));
				var d = GetRow(0).Dot(other.GetColumn(1));
				var a2 = GetRow(1).Dot(other.GetColumn(0));
				var d2 = GetRow(1).Dot(other.GetColumn(1));
				return Find(a, d, a2, d2);
			}
			public override string ToString()
			{
				var stringBuilder = new StringBuilder("Matrix:\n");
				for (var i = 0; i < values.Length; i++)
				{
					var array = values[i];
					stringBuilder.Append(i).Append(": ");
					for (var j = 0; j < array.Length; j++)
					{
						var d = array[j];
						stringBuilder.Append(d);
						stringBuilder.Append(' ');
					}
					stringBuilder.Append('\n');
				}
				return stringBuilder.ToString();
			}

			/// <summary>
			/// Returns the instance linked in the static constructor, so no inversion is computed.
			/// </summary>
			internal TransformMatrix GetInverse()
			{
				return Inverse;
			}

			/// <summary>
			/// Compares by value rather than by reference.
			/// </summary>
			public bool HasSameValues([NotNull] TransformMatrix other)
			{
				return rows[0].ValueEquals(other.rows[0]) && rows[1].ValueEquals(other.rows[1]);
			}
		}
		/// <summary>
		/// Immutable 2D vector; Create returns shared instances for zero and the four unit
		/// directions, so code can compare them by reference.
		/// </summary>
		internal sealed class Vector
		{
			private readonly double[] values;
			/// <summary>
			/// Sum is cached lazily with NaN as the "not computed" marker; a true sum of NaN is
			/// recomputed on every call.
			/// </summary>
			private double cachedSum = double.NaN;

			/// <summary>
			/// Up has negative y, so y grows downward in these coordinates.
			/// </summary>
			internal static readonly Vector Up = new Vector(0.0, -1.0);
			internal static readonly Vector Right = new Vector(1.0, 0.0);
			internal static readonly Vector Down = new Vector(0.0, 1.0);
			internal static readonly Vector Left = new Vector(-1.0, 0.0);
			internal static readonly Vector Zero = new Vector(0.0, 0.0);

			/// <summary>
			/// Value comparison; Equals is not overridden and stays reference equality.
			/// </summary>
			public bool ValueEquals(object other)
			{
				if (ReferenceEquals(this, other))
					return true;
				if (other == null || GetType() != other.GetType())
					return false;

				var otherVector = (Vector)other;
				return ArrayOps.SequenceEqual(values, otherVector.values);
			}

			private Vector(double[] values)
			{
				this.values = values;
			}

			private Vector(double x, double y)
				: this(new[] { x, y })
			{
			}

			/// <summary>
			/// Iterates over this vector's length, so other must have at least as many entries.
			/// </summary>
			internal double Dot(Vector other)
			{
				var num = 0.0;
				for (var i = 0; i < values.Length; i++)
				{
					var c = values[i];
					var d = other.Get(i);
					num += c * d;
				}
				return num;
			}

			internal double Get(int index)
			{
				return values[index];
			}

			/// <summary>
			/// Multiplies this vector as a row by the matrix: the x result is the dot product with
			/// column 0 and the y result with column 1. Up times FlipY gives (0,1), the shared
			/// Down.
			/// </summary>
			internal Vector Transform(TransformMatrix matrix)
			{
				var c = Dot(matrix.GetColumn(0));
				var b = Dot(matrix.GetColumn(1));
				return Create(c, b);
			}
			public override string ToString()
			{
				var stringBuilder = new StringBuilder("Vector:\n");
				for (var i = 0; i < values.Length; i++)
				{
					var d = values[i];
					stringBuilder.Append(d).Append(' ');
				}
				if (ReferenceEquals(this, Up))
					stringBuilder.Append("\n UP");
				if (ReferenceEquals(this, Right))
					stringBuilder.Append("\n RIGHT");
				if (ReferenceEquals(this, Down))
					stringBuilder.Append("\n DOWN");
				if (ReferenceEquals(this, Left))
					stringBuilder.Append("\n LEFT");
				return stringBuilder.ToString();
			}

			internal Vector Scale(double factor)
			{
				var array = new double[values.Length];
				for (var i = 0; i < values.Length; i++)
				{
					var num = values[i];
					array[i] = num * factor;
				}
				return Create(array);
			}

			internal double Sum()
			{
				if (double.IsNaN(cachedSum))
				{
					cachedSum = 0.0;
					for (var i = 0; i < values.Length; i++)
						cachedSum += values[i];
				}
				return cachedSum;
			}

			/// <summary>
			/// Uses reference identity, so it works only with the shared unit instances that Create
			/// returns; any other vector throws.
			/// </summary>
			internal int DirectionIndex()
			{
				if (ReferenceEquals(this, Up))
					return 0;
				if (ReferenceEquals(this, Right))
					return 1;
				if (ReferenceEquals(this, Down))
					return 2;
				if (ReferenceEquals(this, Left))
					return 3;
				throw new ArgumentException("not a direction " + this);
			}

			/// <summary>
			/// Any and None are not directions here and throw.
			/// </summary>
			internal static Vector FromDirection(ParentConnectorDirection direction)
			{
				if (direction == ParentConnectorDirection.Up)
					return Up;
				if (direction == ParentConnectorDirection.Right)
					return Right;
				if (direction == ParentConnectorDirection.Down)
					return Down;
				if (direction == ParentConnectorDirection.Left)
					return Left;
				throw new ArgumentException("Invalid direction " + direction);
			}

			/// <summary>
			/// Length-2 arrays go through the interning path; other lengths always get a new
			/// vector.
			/// </summary>
			internal static Vector Create(double[] values)
			{
				if (values.Length == 2)
				{
					return Create(values[0], values[1]);
				}
				return new Vector(values);
			}

			/// <summary>
			/// Comparing with == also matches -0.0, so a computed (-0.0,-1) still resolves to the
			/// shared Up.
			/// </summary>
			internal static Vector Create(double x, double y)
			{
				if (Zero.values[0] == x && Zero.values[1] == y)
					return Zero;
				if (Up.values[0] == x && Up.values[1] == y)
					return Up;
				if (Right.values[0] == x && Right.values[1] == y)
					return Right;
				if (Down.values[0] == x && Down.values[1] == y)
					return Down;
				if (Left.values[0] == x && Left.values[1] == y)
					return Left;
				return new Vector(x, y);
			}

			internal static Vector FromPoint(PointD point)
			{
				return Create(point.X, point.Y);
			}
		}

		/// <summary>
		/// Strategies that move a root D0e along one axis relative to its children's shapes, each
		/// by a single call to a0V.
		/// </summary>
		public abstract class RootAlignment
		{
			[NotNull]
			public static readonly RootAlignment Center = new CenterAlignment();
			[NotNull]
			public static readonly RootAlignment Median = new MedianAlignment();
			[NotNull]
			public static readonly RootAlignment CenterOverPorts = new CenterOverPortsAlignment();
			[NotNull]
			public static readonly RootAlignment Leading = new LeadingAlignment();
			[NotNull]
			public static readonly RootAlignment Trailing = new TrailingAlignment();
			[NotNull]
			public static readonly RootAlignment Left = new LeftAlignment();
			[NotNull]
			public static readonly RootAlignment Right = new RightAlignment();
			[NotNull]
			public static readonly RootAlignment CenterOverChildren = new CenterOverChildrenAlignment();
			[NotNull]
			internal static readonly RootAlignment CriticalEdge = new CriticalEdgeAlignment();
			/// <summary>
			/// Indexed by SubtreeRootAlignment in FromAlignment; CriticalEdge is left out, so it is
			/// reachable only through its field.
			/// </summary>
			[NotNull]
			public static readonly RootAlignment[] ByAlignment = { Center, CenterOverChildren, CenterOverPorts, Leading, Left, Median, Right, Trailing };

			protected RootAlignment()
			{
			}
			private sealed class CenterAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					var bounds = GetBounds(shapes);
					var box = rootShape.X0r();
					// The root's center moves onto the value RectangleOps.CenterX derives from the children's
					// combined box.
					rootShape.a0V(-(box.BNeu() + box.iNeR()) * 0.5 + RectangleOps.CenterX(bounds));
				}
				public override String ToString()
				{
					return "CENTER";
				}
			}
			private sealed class MedianAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					double num;
					TreeLayout.SubtreeShape.rNel box;
					if (shapes.Count % 2 == 0)
					{
						// Even count: averages the two middle shapes, so four shapes use indices 1
						// and 2 and five shapes use index 2 alone.
						var d = shapes[shapes.Count / 2];
						var d2 = shapes[shapes.Count / 2 - 1];
						num = (d.I0G() + d2.I0G()) / 2.0;
					}
					else
					{
						num = shapes[shapes.Count / 2].I0G();
					}
					box = rootShape.X0r();
					rootShape.a0V(-box.dNex() + num);
				}
				public override String ToString()
				{
					return "MEDIAN";
				}
			}
			private sealed class CenterOverPortsAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					double num;
					// With one shape its I0G is used; otherwise the first and last I0G are
					// averaged, so any middle shapes have no effect.
					if (shapes.Count == 1)
					{
						num = shapes[0].I0G();
					}
					else
					{
						num = (shapes[0].I0G() + shapes[shapes.Count - 1].I0G()) / 2.0;
					}
					var box = rootShape.X0r();
					rootShape.a0V(-box.dNex() + num);
				}
				public override String ToString()
				{
					return "CENTER_OVER_PORTS";
				}
			}
			private sealed class LeadingAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					var box = rootShape.X0r();
					var bounds = GetBounds(shapes);
					// For example, a BNeu of 10, a root width of 30, bounds.X of 100 and spacing
					// of 20 pass 40 to a0V.
					rootShape.a0V(-box.BNeu() + bounds.X - box.Width - spacing);
				}
				public override String ToString()
				{
					return "LEADING";
				}
			}
			private sealed class TrailingAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					var box = rootShape.X0r();
					var bounds = GetBounds(shapes);
					// The root starts spacing past the value RectangleOps.MaxX gives for the children's box.
					rootShape.a0V(-box.BNeu() + (RectangleOps.MaxX(bounds) + spacing));
				}
				public override String ToString()
				{
					return "TRAILING";
				}
			}
			private sealed class LeftAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					var box = rootShape.X0r();
					var bounds = GetBounds(shapes);
					rootShape.a0V(-box.BNeu() + bounds.X);
				}

				public override String ToString()
				{
					return "LEFT";
				}
			}
			private sealed class RightAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					var box = rootShape.X0r();
					var bounds = GetBounds(shapes);
					// The root's right side lines up with the value RectangleOps.MaxX gives for the
					// children's box.
					rootShape.a0V(-box.BNeu() + RectangleOps.MaxX(bounds) - box.Width);
				}
				public override String ToString()
				{
					return "RIGHT";
				}
			}
			private sealed class CenterOverChildrenAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					// Children are read from the root's outgoing edges, not from shapes, and their
					// layouts are mapped through the inverse of the root shape's matrix.
					var shapeMatrix = rootShape.II8();
					var root = rootShape.B0F().K5Rr();
					var box = rootShape.X0r();
					// When the root has no outgoing edges these seeds stay as they are; since
					// MinValue is -MaxValue their sum is 0, so num3 becomes half the root width,
					// negated.
					var num = double.MaxValue;
					var num2 = double.MinValue;
					for (var edge = root.FirstOutEdge; edge != null; edge = edge.tXXh)
					{
						var child = edge.Target;
						var childBox = new gpy(shapeMatrix.Inverse, child.Layout);
						var x = childBox.Xpe();
						var width = childBox.Width;
						if (x < num)
							num = x;
						if (x + width > num2)
							num2 = x + width;
					}
					var width2 = box.Width;
					// Midpoint of the children's span less half the root width; children spanning
					// 0 to 100 and a root 40 wide give 30.
					var num3 = (num + num2) * 0.5 - width2 * 0.5;
					rootShape.a0V(-box.BNeu() + num3);
				}
				public override String ToString()
				{
					return "CENTER_OVER_CHILDREN";
				}
			}
			private sealed class CriticalEdgeAlignment : RootAlignment
			{
				protected override void Align(D0e rootShape, IList<D0e> shapes, RectD shapeBounds, double spacing)
				{
					var root = rootShape.B0F().K5Rr();
					// The root's center moves to the center of the child chosen by TreeLayout.GetCriticalOutEdge.
					var criticalChild = TreeLayout.GetCriticalOutEdge(root, root.Graph).Target;
					var inverse = rootShape.II8().Inverse;
					var rootBox = new gpy(inverse, root.Layout);
					var childBox = new gpy(inverse, criticalChild.Layout);
					rootShape.a0V(-rootBox.npS() + childBox.npS());
				}
				public override String ToString()
				{
					return "CRITICAL_EDGE";
				}
			}
			public static RootAlignment FromAlignment(SubtreeRootAlignment alignment)
			{
				return ByAlignment[(sbyte)alignment];
			}

			/// <summary>
			/// Box spanning the extremes of BNeu, iNeR, BNee and uNeM over all shapes; with an
			/// empty list the seed values remain.
			/// </summary>
			private static RectD GetBounds(IList<D0e> shapes)
			{
				var num = double.MaxValue;
				var num2 = double.MinValue;
				var num3 = double.MaxValue;
				var num4 = double.MinValue;
				foreach (var d in shapes)
				{
					var box = d.X0r();
					num = Math.Min(num, box.BNeu());
					num2 = Math.Max(num2, box.iNeR());
					num3 = Math.Min(num3, box.BNee());
					num4 = Math.Max(num4, box.uNeM());
				}
				return new RectD(num, num3, num2 - num, num4 - num3);
			}

			protected abstract void Align([NotNull] D0e rootShape, [NotNull] IList<D0e> shapes, [NotNull] RectD shapeBounds,
			                             double spacing);

			/// <summary>
			/// Alignment only, with bounds from CalculateBounds; no port step.
			/// </summary>
			internal void Apply(D0e rootShape, IList<D0e> shapes, double spacing)
			{
				Align(rootShape, shapes, CalculateBounds(shapes), spacing);
			}

			internal void ApplyAndAlignPorts(D0e rootShape, IList<D0e> shapes, double spacing, bool alignPorts, LayoutGraph graph)
			{
				Align(rootShape, shapes, CalculateBounds(shapes), spacing);
				// Port alignment runs after Align and never for Leading or Trailing.
				if (alignPorts && !ReferenceEquals(this, Leading) && !ReferenceEquals(this, Trailing))
				{
					AlignPorts(rootShape, shapes);
				}
			}

			/// <summary>
			/// Picks one child shape and moves the root so the x of that child's incoming source
			/// port, mapped through the inverse matrix, lands on the child's I0G.
			/// </summary>
			private void AlignPorts(D0e rootShape, IList<D0e> shapes)
			{
				// w0f is called before any port position is read.
				rootShape.w0f();
				var root = rootShape.B0F().K5Rr();
				D0e referenceShape = null;
				if (ReferenceEquals(this, Left))
				{
					referenceShape = shapes[0];
				}
				else if (ReferenceEquals(this, Right))
				{
					referenceShape = shapes[shapes.Count - 1];
				}
				else if (ReferenceEquals(this, Median))
				{
					// Parity comes from the root's out-degree, not from shapes.Count.
					if (root.OutDegree % 2 == 1)
					{
						referenceShape = shapes[(int)Math.Floor(shapes.Count / 2.0)];
					}
					else
					{
						// Of the two middle shapes, the one whose I0G is closer to its own port x
						// wins, and ties go to the upper one. Four shapes compare indices 1 and 2.
						var index = (int)Math.Floor(shapes.Count / 2.0) - 1;
						var lowerShape = shapes[index];
						var upperShape = shapes[index + 1];
						var lowerPortX = TransformPoint(rootShape.II8(), lowerShape.B0F().K5Rr().FirstInEdge.SourcePortLocation).X;
						var lowerDistance = Math.Abs(lowerShape.I0G() - lowerPortX);
						var upperPortX = TransformPoint(rootShape.II8(), upperShape.B0F().K5Rr().FirstInEdge.SourcePortLocation).X;
						var upperDistance = Math.Abs(upperShape.I0G() - upperPortX);
						referenceShape = lowerDistance < upperDistance ? lowerShape : upperShape;
					}
				}
				else
				{
					// Any other alignment picks the shape with the smallest distance between I0G
					// and port x; the strict < keeps the earlier shape on ties.
					var minDistance = double.MaxValue;
					foreach (var d in shapes)
					{
						var portX = TransformPoint(rootShape.II8(), d.B0F().K5Rr().FirstInEdge.SourcePortLocation).X;
						var distance = d.I0G() - portX;
						if (Math.Abs(distance) < minDistance)
						{
							minDistance = Math.Abs(distance);
							referenceShape = d;
						}
					}
				}
				// Null only when the last branch had no shapes to scan; then the root is left
				// where Align put it.
				if (referenceShape != null)
				{
					var referenceNode = referenceShape.B0F().K5Rr();
					rootShape.a0V(-TransformPoint(rootShape.II8(), referenceNode.FirstInEdge.SourcePortLocation).X + referenceShape.I0G());
				}
			}

			/// <summary>
			/// Minimum of c0J and d0T as origin, with width and height grown to reach the largest
			/// k0w and s0i. Shapes with c0J 10, k0w 50 and c0J 20, k0w 80 give x 10, width 70. An
			/// empty list gives (MaxValue, MaxValue, 0, 0).
			/// </summary>
			protected static RectD CalculateBounds([NotNull] IList<D0e> shapes)
			{
				double num = double.MaxValue;
				double num2 = double.MaxValue;
				double num3 = 0.0;
				double num4 = 0.0;
				foreach (D0e current in shapes)
				{
					var d2 = current.c0J();
					if (d2 < num)
					{
						num = d2;
					}
					var d3 = current.d0T();
					if (d3 < num2)
					{
						num2 = d3;
					}
					var num5 = current.k0w();
					if (num5 > num + num3)
					{
						num3 = num5 - num;
					}
					var num6 = current.s0i();
					if (num6 > num2 + num4)
					{
						num4 = num6 - num2;
					}
				}
				return new RectD(num, num2, num3, num4);
			}
		}
	}
}
