using zaldaNia.Annotations;

namespace zaldaNia.Layout.Graph
{
    /// <summary>
    /// Represents a point in the path of an edge.
    /// </summary>
    /// <remarks>Edge path points are obtained via the <see cref="Edge"/> path.</remarks>
    public sealed class EdgePathPoint
    {
        /// <summary>
        /// The bend this point represents. Null if this is the first or last point
        /// </summary>
        internal readonly Bend bend;

        /// <summary>
        /// Is set to whether this position is the first one.
        /// </summary>
        private readonly bool first;

        /// <summary>
        /// Remember which Edge has this point.
        /// </summary>
        private readonly Edge owner;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="edge">The edge this point belongs to.</param>
        /// <param name="bend">The bend this point represents.</param>
        internal EdgePathPoint([NotNull] Edge edge, [NotNull] Bend bend)
        {
            //must not be created with null bend
            this.owner = edge;
            // The bend must not be null. A null bend marks a source or target point, and IsLast
            // depends on that.
            this.bend = bend;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="edge">The edge this point belongs to.</param>
        /// <param name="source"><c>true</c> if the source point is represented by this instance; <c>false</c> if the target point is represented.</param>
        internal EdgePathPoint([NotNull] Edge edge, bool source)
        {
            this.owner = edge;
            this.first = source;
            this.bend = null;
        }

        /// <summary>
        /// Gets whether this instance represents the last point of its edge.
        /// </summary>
        /// <value>
        /// Indicates whether this instance represents the last point.
        /// </value>
        public bool IsLast => bend == null && !IsFirst;

        /// <summary>
        /// Gets whether this instance represents the
        /// first point of its edge.
        /// </summary>
        /// <value>
        /// Indicates whether this instance represents the first position.
        /// </value>
        public bool IsFirst => first;

        /// <summary>
        /// Gets the owning <see cref="Edge"/> of this instance.
        /// </summary>
        [NotNull]
        public Edge Owner => owner;

        /// <summary>
        /// Gets or sets the X coordinate of this position.
        /// </summary>
        /// <value>
        /// The X coordinate of this instance.
        /// </value>
        public double X
        {
            get
            {
                if (bend != null)
                {
                    return bend.X;
                }
                else
                {
                    zaldaNia.Geometry.PointD offset;
                    Node node;
                    if (IsFirst)
                    {
                        // End points are not stored as absolute coordinates. They are kept as
                        // offsets from a node's center, so they move along with that node.
                        offset = owner.auxData.sourcePortOffset;
                        node = owner.source;
                    }
                    else
                    {
                        offset = owner.auxData.targetPortOffset;
                        node = owner.target;
                    }

                    return node.Layout.CenterX + offset.X;
                }
            }
            set
            {
                if (bend != null)
                {
                    bend.X = value;
                }
                else
                {
                    if (IsFirst)
                    {
                        // Only the node-relative offset is stored, and the Y part of the offset is
                        // kept as it was.
                        owner.auxData.sourcePortOffset = new zaldaNia.Geometry.PointD(value - owner.source.Layout.CenterX, owner.auxData.sourcePortOffset.Y);
                    }
                    else
                    {
                        owner.auxData.targetPortOffset = new zaldaNia.Geometry.PointD(value - owner.target.Layout.CenterX, owner.auxData.targetPortOffset.Y);
                    }
                }
            }
        }


        /// <summary>
        /// Gets or sets the Y coordinate of this position.
        /// </summary>
        /// <value>
        /// The Y coordinate of this instance.
        /// </value>
        public double Y
        {
            get
            {
                if (bend != null)
                {
                    return bend.Y;
                }
                else
                {
                    zaldaNia.Geometry.PointD offset;
                    Node node;
                    if (IsFirst)
                    {
                        offset = owner.auxData.sourcePortOffset;
                        node = owner.source;
                    }
                    else
                    {
                        offset = owner.auxData.targetPortOffset;
                        node = owner.target;
                    }

                    return node.Layout.CenterY + offset.Y;
                }
            }
            set
            {
                if (bend != null)
                {
                    bend.Y = value;
                }
                else
                {
                    if (IsFirst)
                    {
                        owner.auxData.sourcePortOffset = new zaldaNia.Geometry.PointD(owner.auxData.sourcePortOffset.X, value - owner.source.Layout.CenterY);
                    }
                    else
                    {
                        owner.auxData.targetPortOffset = new zaldaNia.Geometry.PointD(owner.auxData.targetPortOffset.X, value - owner.target.Layout.CenterY);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the index of this instance within the edge's path.
        /// </summary>
        /// <value>
        /// The 0 based index of this point within the edge's path.
        /// </value>
        public int Index
        {
            get
            {
                if (bend != null)
                {
                    // Index 0 belongs to the source point, so each bend is shifted by one.
                    return bend.Index + 1;
                }
                else
                {
                    // The last point's index, Count + 1, matches the index PathPointCollection uses
                    // for Last, which is Count - 1.
                    return IsFirst ? 0 : owner.auxData.bends.Count + 1;
                }
            }
        }

        /// <summary>
        /// Gets the location of this instance.
        /// </summary>
        /// <value>
        /// The coordinates of this instance.
        /// </value>
        public zaldaNia.Geometry.PointD Location => new zaldaNia.Geometry.PointD(X, Y);


        private bool EqualsCore(EdgePathPoint other)
        {
            // Equality compares values, not references. The collections create a new instance on
            // every access, and two instances for the same point still compare equal.
            return Equals(bend, other.bend) && IsFirst == other.IsFirst && Equals(owner, other.owner);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is EdgePathPoint other && EqualsCore(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // The hash uses the same fields as EqualsCore, so equal instances always produce equal
            // hashes.
            return System.HashCode.Combine(bend, IsFirst, owner);
        }

        /// <inheritdoc />
        public override string ToString() => Location.ToString();
    }
}
