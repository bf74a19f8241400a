using System;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout.Labeling;
using zaldaNia.Utils;
using W3;

namespace zaldaNia.Layout.Graph {
  /// <summary>
  /// A label that belongs to an <see cref="Edge"/> of a <see cref="LayoutGraph"/>.
  /// </summary>
  /// <see cref="Edge.Labels" />
  public sealed class EdgeLabel : LayoutGraphItemBase
  {
        /// <summary>
        /// Gets or sets the layout of this label.
        /// </summary>
        [NotNull]
        public IOrientedRectangle Layout {
            // Relative placement is resolved against the owning edge, so the rectangle follows the
            // edge's current path.
            get {
                if (!AbsolutePlacement) {
                    return Position.GetLabelBox(Owner, (ISize)Size);
                }

                return Position.GetLabelBox(Size.Width, Size.Height);
            }
            set {
                // The stored position's kind depends on the current AbsolutePlacement; only the
                // size is kept unchanged from the rectangle.
                IOrientedRectangle rect = OrientedRectangleExtensions.IXwg(value);
                Position = AbsolutePlacement ? EdgeLabelPosition.CreateAbsolute(rect) : EdgeLabelPosition.FromRectangle(Owner, rect);
                Size = new SizeD(rect.Width, rect.Height);
            }
        }

        SizeD size;

        internal double Height => Size.Height;

        internal double Width => Size.Width;

        internal SizeD Size {
            get { return size; }
            private set { size = value; }
        }


        internal double Angle {
            get {
                IOrientedRectangle rect = Layout;
                // Angle is derived from the up vector; an up vector of (0, -1), pointing up on
                // screen, gives -atan2(0, 1) = 0.
                var angle = -Math.Atan2(-rect.UpX, -rect.UpY);
                return angle;
            }
            set {
                // The angle and center setters take the current layout, change one part, then
                // write it back through Layout.
                var rect = new OrientedRectangle(Layout) { Angle = value };
                Layout = rect;
            }
        }

        internal PointD Center {
            get {
                return OrientedRectangleExtensions.GetCenter(Layout);
            }
            set {
                var rect = new OrientedRectangle(Layout) { Center = value };
                Layout = rect;
            }
        }

        bool absolutePlacement;

        /// <summary>
        /// Gets or sets whether the label's layout is determined as absolute coordinates in the graph.
        /// </summary>
        /// <value>default: <see langword="false" /></value>
        public bool AbsolutePlacement {
            get { return absolutePlacement; }
            set {
                // The layout is read under the old mode and written back under the new one, so the
                // label keeps its geometry and only its stored position changes kind.
                if (absolutePlacement != value) {
                    IOrientedRectangle orientedRectangle = Layout;
                    absolutePlacement = value;
                    Layout = orientedRectangle;
                }
            }
        }

        EdgeLabelCandidates candidates;

        internal EdgeLabelCandidates Candidates {
            get { return candidates; }
            set { candidates = value; }
        }

        /// <summary>
        /// Gets the index of the label in its owning edge's label container.
        /// </summary>
        public int Index => Owner.auxData.labels.IndexOf(this);


        [CanBeNull] Edge owner;

        /// <summary>
        /// Gets the layout graph edge that holds this label instance.
        /// </summary>
        /// <value>the owner or <code>null</code></value>
        /// <see cref="Edge.Labels" />
        [CanBeNull]
        public Edge Owner {
            get { return owner; }
            internal set { owner = value; }
        }

        /// <summary>
        /// Gets a data instance from an edge label map registered in this label's owner edge's <see cref="LayoutGraph" />.
        /// </summary>
        /// <typeparam name="TData">the type of the data</typeparam>
        /// <param name="dataKey">
        /// the <see cref="DataKey{T}" /> that is used to find the <see cref="IMapper{TKey,TValue}" /> instance in
        /// the current <see cref="LayoutGraph.Context" />
        /// </param>
        /// <returns>the edge label data or the fallback value</returns>
        /// <exception cref="System.ArgumentException">
        /// if this label's owner edge is not part of a <see cref="LayoutGraph" /> or does
        /// not have an owner
        /// </exception>
        [CanBeNull]
        public TData GetData<TData>([NotNull]EdgeLabelDataKey<TData> dataKey) {
            // Needs both an owner edge and a graph on that edge; a missing owner and a missing
            // graph give the same exception.
            if (Owner?.Graph == null) {
                throw new ArgumentException(
                  "Cannot get data of an EdgeLabel when it has no owning Edge or the owning Edge is not in a LayoutGraph.");
            }
            IMapper<EdgeLabel, TData> mapper = Owner.Graph.Context.GetItemData<TData>(dataKey);
            if (mapper == null) {
                return dataKey.FallbackValue;
            }
            return mapper[this];
        }

        /// <summary>
        /// Labels made this way always have relative placement and an owner.
        /// </summary>
        internal EdgeLabel([NotNull]Edge owner, [NotNull] EdgeLabelPosition position, SizeD size) {
            if (owner == null) {
                throw new InvalidOperationException("Owner must not be null.");
            }
            Owner = owner;
            Position = position;
            Size = size;
        }

        /// <summary>
        /// A null owner makes the label absolute, since there is no edge to position it against.
        /// </summary>
        internal EdgeLabel(Edge owner, IOrientedRectangle layout) {
            if (owner == null) {
                absolutePlacement = true;
                Position = EdgeLabelPosition.CreateAbsolute(layout);
            }
            else {
                Owner = owner;
                Position = EdgeLabelPosition.FromRectangle(owner, layout);
            }
            Size = OrientedRectangleExtensions.GetSize(layout);
        }

        internal void CopyPositionFrom(EdgeLabel from) {
            EdgeLabelPosition position = from.Position.WX5C();
            // A position copied between relative and absolute labels is converted with CXyN or
            // ToRelative against the relative label's owner and this label's size.
            if (!from.AbsolutePlacement && AbsolutePlacement) {
                position = position.CXyN(from.Owner, (ISize)OrientedRectangleExtensions.GetSize(Layout));
            }
            else if (from.AbsolutePlacement && !AbsolutePlacement) {
                position = position.ToRelative(Owner, (ISize)OrientedRectangleExtensions.GetSize(Layout));
            }
            Position = position;
        }

        EdgeLabelPosition position;

        internal EdgeLabelPosition Position {
            get { return position; }
            private set { position = value; }
        }


        internal void SetPosition([NotNull] EdgeLabelPosition @from) {
            Position = from;
        }


        /// <summary>
        /// Gets whether the given rectangles have the same orientation and position in absolute coordinates.
        /// </summary>
        /// <param name="rect1">the 1st instance to test</param>
        /// <param name="rect2">the 2nd instance to test</param>
        /// <param name="epsilon">(Optional) double value to be treated as zero, default is 0.0001d.</param>
        /// <returns>
        /// whether the given oriented rectangles have the same orientation and position in absolute coordinates or not.
        /// </returns>
        internal static bool HaveSameGeometry(IOrientedRectangle rect1, IOrientedRectangle rect2, double epsilon = 0.0001d) {
          // All six values must differ by less than epsilon; a width of 10.00005 against 10 still
          // counts as the same.
          return Math.Abs(rect1.AnchorX - rect2.AnchorX) < epsilon
              && Math.Abs(rect1.AnchorY - rect2.AnchorY) < epsilon
              && Math.Abs(rect1.Width - rect2.Width) < epsilon
              && Math.Abs(rect1.Height - rect2.Height) < epsilon
              && Math.Abs(rect1.UpX - rect2.UpX) < epsilon
              && Math.Abs(rect1.UpY - rect2.UpY) < epsilon;
        }

        /// <summary>
        /// Returns the EdgeLabelPreferredPlacement for this Label or the default value.
        /// </summary>
        internal EdgeLabelPreferredPlacement PreferredPlacement =>
            GetData(EdgeLabelPreferredPlacement.EdgeLabelPreferredPlacementDataKey)
                 ?? EdgeLabelPreferredPlacement.AnywherePlacement;
    }

    /// <summary>
    /// Defines a data key class suited for use with <see cref="EdgeLabel"/> properties in a <see cref="LayoutGraph"/>.
    /// </summary>
    /// <typeparamref name="TValue"></typeparamref>
    public sealed class EdgeLabelDataKey<TValue> : DataKey<TValue>
    {
        /// <summary>
        /// Creates a new instance of this class with a unique <paramref name="id"/>.
        /// </summary>
        /// <param name="id">A unique identifier for this key instance, or null to denote a unique id. If <paramref name="id"/>
        /// is not unique within the <see cref="LayoutGraph"/> of the <see cref="LayoutGraph.Context"/> when this key is
        /// being registered, an exception will be thrown.</param>
        /// <param name="fallbackValue">an (optional) fallback value that will be returned when using this dataKey to access
        /// data that has no value stored for a certain item (default is the value that
        /// this DataKeys's type is initialized by default, i.e. <code>null</code> for reference types and the equivalent
        /// of <code>0</code> for value types like <code>double</code>).</param>
        public EdgeLabelDataKey([CanBeNull] string id = null, [CanBeNull]TValue fallbackValue = default(TValue))
            : base(id, fallbackValue)
        {
        }
    }
}
