/*
 * Groups the labels of one edge at one of its end nodes and works out where each label goes
 * relative to that node's center. Each label is sorted into a centered, left or right list. The
 * sort depends on the label's preferred placement, the group's direction and upward flag, whether
 * sides are fixed, and a per-label opposite flag. For the current side, an arrangement computes
 * label positions inside a bounding box; it is computed lazily and cached, and the cache is
 * cleared whenever labels, direction or flip state change. Call SetSide before reading Width,
 * Height or the extents, because the side picks the arrangement; Place then passes each label's
 * center-relative position to mQv.
 */
namespace W3
{
    /// <summary>
    /// Arranges the labels of a single edge next to one of its end nodes.
    /// </summary>
    internal sealed class EdgeLabelGroup
    {
        /// <summary>
        /// The order matters here. The direction must exist before the LabelSet, whose upward flag
        /// comes from it. The labelSupport, the cache and the oppositeDirection mapper must all
        /// exist before AddLabel, because AddLabel calls MemorizeLabel, invalidates the cache and
        /// writes the mapper.
        /// </summary>
        internal EdgeLabelGroup( EQJ label, zaldaNia.Layout.Graph.Node node, zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Graph.LayoutGraph graph, zaldaNia.Layout.Hierarchical.HierarchicalLayoutContext context, bool selfLoopSource )
        {
            this.graph = graph;
            this.edge = edge;
            this.node = node;
            atSource = selfLoopSource;
            labelSupport = HierarchicalEdgeLabelHandler.GetParentFilter( graph );
            zaldaNia.Layout.Hierarchical.HierarchicalLayoutEdgeContext edgeContext = context.GetEdgeContext( @edge );
            direction = GetDirection( @edge, edgeContext, selfLoopSource );
            labelSet = new EdgeLabelGroup.LabelSet( this, direction == zaldaNia.Layout.Direction.Up );
            arrangementCache = new EdgeLabelGroup.ArrangementCache( this, edgeContext );
            oppositeDirection = zaldaNia.Utils.Mappers.CreateMapper<EQJ, bool>( );
            if( label != null )
            {
                AddLabel( label );
            }
        }

        /// <summary>
        /// Self-loops take their direction from the selected port candidate at the end given by
        /// selfLoopSource: a candidate on the top side gives Up, and any other side or a missing
        /// candidate gives Down. Other edges are Down unless the edge context marks them reversed.
        /// </summary>
        private static zaldaNia.Layout.Direction GetDirection( zaldaNia.Layout.Graph.Edge edge, zaldaNia.Layout.Hierarchical.HierarchicalLayoutEdgeContext context, bool selfLoopSource )
        {
            if( edge.SelfLoop )
            {
                if( selfLoopSource )
                {
                    zaldaNia.Layout.LayoutPortCandidate sourceCandidate = context.SelectedSourcePortCandidate;
                    if( sourceCandidate != null && sourceCandidate.IsOnTopSide )
                    {
                        return zaldaNia.Layout.Direction.Up;
                    }
                    return zaldaNia.Layout.Direction.Down;
                }
                zaldaNia.Layout.LayoutPortCandidate targetCandidate = context.SelectedTargetPortCandidate;
                if( targetCandidate != null && targetCandidate.IsOnTopSide )
                {
                    return zaldaNia.Layout.Direction.Up;
                }
                return zaldaNia.Layout.Direction.Down;
            }
            if( !context.Reversed )
            {
                return zaldaNia.Layout.Direction.Down;
            }
            return zaldaNia.Layout.Direction.Up;
        }

        /// <summary>
        /// This reads the label set's flag, not the direction, so after Flip it can differ from
        /// what GetDirection returned.
        /// </summary>
        public bool IsUpward( )
        {
            return labelSet.upward;
        }

        public bool IsAtSource( )
        {
            return atSource;
        }

        public zaldaNia.Layout.Graph.Edge GetEdge( )
        {
            return edge;
        }

        public zaldaNia.Layout.Graph.Node GetNode( )
        {
            return node;
        }

        /// <summary>
        /// All four margins are zero, but both arrangements add them into their bounds; nonzero
        /// values would enlarge each box and shift every label by the left and top margins.
        /// </summary>
        private static readonly zaldaNia.Geometry.InsetsD Margins = new zaldaNia.Geometry.InsetsD(
            0, 0, 0, 0
        );

        /// <summary>
        /// Keeps one arrangement for Top/Bottom and one each for Left and Right, each with its own
        /// valid flag. An arrangement is recomputed only when its flag is cleared, so switching
        /// sides back and forth does not redo any work.
        /// </summary>
        private sealed class ArrangementCache
        {
            private readonly EdgeLabelGroup.LabelArrangement topBottomArrangement;
            private readonly EdgeLabelGroup.LabelArrangement leftArrangement;
            private readonly EdgeLabelGroup.LabelArrangement rightArrangement;
            private bool topBottomValid;
            private bool leftValid;
            private bool rightValid;
            private readonly EdgeLabelGroup owner;
            public ArrangementCache( EdgeLabelGroup owner, zaldaNia.Layout.Hierarchical.HierarchicalLayoutEdgeContext edgeContext )
            {
                this.owner = owner;
                double thickness = edgeContext.Thickness;
                topBottomArrangement = new EdgeLabelGroup.TopBottomArrangement( thickness );
                // The left and right arrangements get the owner's atSource value, which decides
                // whether they swap which labels go above or below the edge.
                leftArrangement = new EdgeLabelGroup.LeftRightArrangement( thickness, true, this.owner.IsAtSource( ) );
                rightArrangement = new EdgeLabelGroup.LeftRightArrangement( thickness, false, this.owner.IsAtSource( ) );
            }

            /// <summary>
            /// The arrangement is chosen by the owner's current side: Top and Bottom share one,
            /// Left has its own, and every other side value falls through to the right arrangement.
            /// </summary>
            public EdgeLabelGroup.LabelArrangement GetArrangement( )
            {
                if( owner.GetSide( ) == zaldaNia.Layout.Side.Top || owner.GetSide( ) == zaldaNia.Layout.Side.Bottom )
                {
                    if( !( topBottomValid ) )
                    {
                        topBottomArrangement.Arrange( owner.labelSet );
                        topBottomValid = true;
                    }
                    return topBottomArrangement;
                }
                if( owner.GetSide( ) == zaldaNia.Layout.Side.Left )
                {
                    if( !( leftValid ) )
                    {
                        leftArrangement.Arrange( owner.labelSet );
                        leftValid = true;
                    }
                    return leftArrangement;
                }
                if( !( rightValid ) )
                {
                    rightArrangement.Arrange( owner.labelSet );
                    rightValid = true;
                }
                return rightArrangement;
            }

            /// <summary>
            /// Clears all three flags at once, because any change to the label set makes every
            /// side's positions stale.
            /// </summary>
            public void Invalidate( )
            {
                topBottomValid = false;
                leftValid = false;
                rightValid = false;
            }
        }

        /// <summary>
        /// Base for side-specific layouts. Arrange fills positions and bounds. Afterwards each
        /// position is relative to the top-left of bounds, and the two extents give how far the box
        /// reaches on either side of the edge line, which sits at coordinate 0 locally.
        /// </summary>
        private abstract class LabelArrangement
        {
            protected zaldaNia.Geometry.RectD bounds;
            protected readonly zaldaNia.Utils.IMapper<EQJ, zaldaNia.Geometry.PointD> positions;
            protected double extentBefore;
            protected double extentAfter;
            protected readonly double edgeThickness;
            internal abstract void Arrange( EdgeLabelGroup.LabelSet labelSet );

            public LabelArrangement( double edgeThickness )
            {
                positions = zaldaNia.Utils.Mappers.CreateMapper<EQJ, zaldaNia.Geometry.PointD>( );
                this.edgeThickness = edgeThickness;
            }

            public zaldaNia.Geometry.SizeD GetSize( )
            {
                return bounds.GetSize( );
            }

            /// <summary>
            /// Only labels handled by the last Arrange call have entries here.
            /// </summary>
            public zaldaNia.Geometry.PointD GetPosition( EQJ label )
            {
                return positions[label];
            }

            public double GetExtentBefore( )
            {
                return extentBefore;
            }

            public double GetExtentAfter( )
            {
                return extentAfter;
            }
        }

        /// <summary>
        /// Lays labels out in a row along x, with the edge running horizontally at local y = 0 and
        /// a gap of 3 between neighbors. Centered labels come first, straddling the edge. The
        /// below-edge labels continue the row from there, and the above-edge labels start again
        /// from the same x.
        /// </summary>
        private class LeftRightArrangement : EdgeLabelGroup.LabelArrangement
        {
            private readonly bool leftSide;
            private readonly bool atSource;
            public LeftRightArrangement( double edgeThickness, bool leftSide, bool atSource )
                : base( edgeThickness )
            {
                this.leftSide = leftSide;
                this.atSource = atSource;
            }
            private bool IsSwapped( )
            {
                // True when leftSide and atSource differ, for example a left arrangement at the
                // target end; the left and right lists then trade places above and below the edge.
                return !( leftSide == atSource );
            }

            /// <summary>
            /// Worked example: thickness 2, one centered label 10x4, one below label 8x6 at
            /// distance 5. The centered label sits at (0,-2) and the below label at (13,6), giving
            /// bounds (0,-2,21,14), extentBefore 2 and extentAfter 12. After the shift, the
            /// positions become (0,0) and (13,8).
            /// </summary>
            internal override void Arrange( EdgeLabelGroup.LabelSet labelSet )
            {
                // Even with no labels, the box spans the edge's thickness on both sides of the
                // line.
                double halfThickness = edgeThickness * 0.5;
                double minY = -halfThickness;
                double maxY = halfThickness;
                double x = 0;
                double edgeY = 0;
                foreach( EQJ label in labelSet.GetCenteredLabels( ) )
                {
                    double y = edgeY - label.Height * 0.5;
                    zaldaNia.Geometry.PointD position = new zaldaNia.Geometry.PointD( x, y );
                    minY = System.Math.Min( minY, y );
                    maxY = System.Math.Max( maxY, y + label.Height );
                    positions[label] = position;
                    x += label.Width + 3;
                }
                zaldaNia.Utils.YList<EQJ> aboveLabels = IsSwapped( ) ? labelSet.GetRightLabels( ) : labelSet.GetLeftLabels( );
                zaldaNia.Utils.YList<EQJ> belowLabels = IsSwapped( ) ? labelSet.GetLeftLabels( ) : labelSet.GetRightLabels( );
                double aboveX = x;
                foreach( EQJ label in belowLabels )
                {
                    // Below-edge labels start past half the edge thickness plus their own distance
                    // to the edge.
                    double y = edgeY + EdgeLabelGroup.GetDistanceToEdge( label ) + halfThickness;
                    zaldaNia.Geometry.PointD position = new zaldaNia.Geometry.PointD( x, y );
                    maxY = System.Math.Max( maxY, y + label.Height );
                    positions[label] = position;
                    x += label.Width + 3;
                }
                foreach( EQJ label in aboveLabels )
                {
                    double y = edgeY - label.Height - EdgeLabelGroup.GetDistanceToEdge( label ) - halfThickness;
                    zaldaNia.Geometry.PointD position = new zaldaNia.Geometry.PointD( aboveX, y );
                    minY = System.Math.Min( minY, y );
                    positions[label] = position;
                    aboveX += label.Width + 3;
                }
                // The last label added a trailing gap of 3, so it is taken back off; the wider of
                // the two rows sets the width.
                double width = System.Math.Max( x, aboveX ) - 3 + EdgeLabelGroup.Margins.Right;
                bounds = new zaldaNia.Geometry.RectD( -EdgeLabelGroup.Margins.Left, minY - EdgeLabelGroup.Margins.Top, width, maxY - minY + EdgeLabelGroup.Margins.Top + EdgeLabelGroup.Margins.Bottom );
                // bounds.Y is at most -halfThickness, so its absolute value is the reach above the
                // edge line, and Y plus Height is the reach below it.
                extentBefore = System.Math.Abs( bounds.Y );
                extentAfter = bounds.Y + bounds.Height;
                double originX = bounds.X;
                double originY = bounds.Y;
                // Moves every position from edge-relative coordinates to coordinates relative to
                // the box's top-left corner, which is what Place and GetPosition expect.
                foreach( EQJ label in labelSet )
                {
                    zaldaNia.Geometry.PointD oldPosition = positions[label];
                    zaldaNia.Geometry.PointD newPosition = new zaldaNia.Geometry.PointD( oldPosition.X - originX, oldPosition.Y - originY );
                    positions[label] = newPosition;
                }
            }
        }

        /// <summary>
        /// The vertical counterpart of the left/right arrangement. Labels are stacked downward in y
        /// with gaps of 3, and the edge runs vertically at local x = 0. Centered labels are
        /// centered on it, left labels continue the stack to the left, and right labels start a
        /// second stack at the same y. Nothing is swapped here.
        /// </summary>
        private class TopBottomArrangement : EdgeLabelGroup.LabelArrangement
        {
            public TopBottomArrangement( double edgeThickness )
                : base( edgeThickness )
            {
            }
            internal override void Arrange( EdgeLabelGroup.LabelSet labelSet )
            {
                double halfThickness = edgeThickness * 0.5;
                double minX = -halfThickness;
                double maxX = halfThickness;
                double y = 0;
                double edgeX = 0;
                foreach( EQJ label in labelSet.GetCenteredLabels( ) )
                {
                    double x = edgeX - label.Width * 0.5;
                    zaldaNia.Geometry.PointD position = new zaldaNia.Geometry.PointD( x, y );
                    minX = System.Math.Min( minX, x );
                    maxX = System.Math.Max( maxX, x + label.Width );
                    positions[label] = position;
                    y += label.Height + 3;
                }
                double rightY = y;
                foreach( EQJ label in labelSet.GetLeftLabels( ) )
                {
                    // A left label's right edge lies its distance-to-edge plus half the edge
                    // thickness to the left of the line.
                    double x = edgeX - label.Width - EdgeLabelGroup.GetDistanceToEdge( label ) - halfThickness;
                    zaldaNia.Geometry.PointD position = new zaldaNia.Geometry.PointD( x, y );
                    minX = System.Math.Min( minX, x );
                    positions[label] = position;
                    y += label.Height + 3;
                }
                foreach( EQJ label in labelSet.GetRightLabels( ) )
                {
                    double x = edgeX + EdgeLabelGroup.GetDistanceToEdge( label ) + halfThickness;
                    zaldaNia.Geometry.PointD position = new zaldaNia.Geometry.PointD( x, rightY );
                    maxX = System.Math.Max( maxX, x + label.Width );
                    positions[label] = position;
                    rightY += label.Height + 3;
                }
                // Drops the trailing gap of 3; the taller of the two stacks sets the height.
                double height = System.Math.Max( y, rightY ) - 3 + EdgeLabelGroup.Margins.Bottom;
                bounds = new zaldaNia.Geometry.RectD( minX - EdgeLabelGroup.Margins.Left, -EdgeLabelGroup.Margins.Top, maxX - minX + EdgeLabelGroup.Margins.Left + EdgeLabelGroup.Margins.Right, height );
                // bounds.X is at most -halfThickness, so its absolute value is the reach left of
                // the edge line, and X plus Width is the reach to the right.
                extentBefore = System.Math.Abs( bounds.X );
                extentAfter = bounds.X + bounds.Width;
                double originX = bounds.X;
                double originY = bounds.Y;
                foreach( EQJ label in labelSet )
                {
                    zaldaNia.Geometry.PointD oldPosition = positions[label];
                    zaldaNia.Geometry.PointD newPosition = new zaldaNia.Geometry.PointD( oldPosition.X - originX, oldPosition.Y - originY );
                    positions[label] = newPosition;
                }
            }
        }

        /// <summary>
        /// allLabels keeps insertion order and is what enumeration returns. Add also puts each
        /// label into exactly one of the centered, right or left lists, which the arrangements
        /// read.
        /// </summary>
        private sealed class LabelSet : System.Collections.Generic.IEnumerable<EQJ>
        {
            /// <summary>
            /// Fixed when the set is built; Flip changes it only by building a new set.
            /// </summary>
            internal readonly bool upward;
            internal readonly zaldaNia.Utils.YList<EQJ> allLabels;
            private readonly zaldaNia.Utils.YList<EQJ> centeredLabels;
            private readonly zaldaNia.Utils.YList<EQJ> rightLabels;
            private readonly zaldaNia.Utils.YList<EQJ> leftLabels;
            private readonly EdgeLabelGroup owner;
            internal LabelSet( EdgeLabelGroup owner, bool upward )
            {
                this.owner = owner;
                this.upward = upward;
                centeredLabels = new zaldaNia.Utils.YList<EQJ>( );
                rightLabels = new zaldaNia.Utils.YList<EQJ>( );
                leftLabels = new zaldaNia.Utils.YList<EQJ>( );
                allLabels = new zaldaNia.Utils.YList<EQJ>( );
            }

            public zaldaNia.Utils.YList<EQJ> GetCenteredLabels( )
            {
                return centeredLabels;
            }

            public zaldaNia.Utils.YList<EQJ> GetRightLabels( )
            {
                return rightLabels;
            }
            public zaldaNia.Utils.YList<EQJ> GetLeftLabels( )
            {
                return leftLabels;
            }

            public System.Collections.Generic.IEnumerator<EQJ> GetEnumerator( )
            {
                return allLabels.GetEnumerator( );
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator( )
            {
                return GetEnumerator( );
            }

            /// <summary>
            /// A label that allows on-edge placement is always centered. Otherwise, the opposite
            /// flag is read from the owner, so AddLabel must store it first. The label then goes
            /// left or right by one of two rules, and a true opposite flag swaps the result of
            /// either rule.
            /// </summary>
            public void Add( EQJ label )
            {
                allLabels.Add( label );
                zaldaNia.Layout.EdgeLabelPreferredPlacement placement = label.pQF;

                if( placement.AllowsOnEdge( ) )
                {
                    GetCenteredLabels( ).Add( label );
                    return;
                }
                bool opposite = owner.oppositeDirection[label];
                // When sides are fixed and KPz.wO7 is false for the direction, a label that allows
                // left-of-edge goes to the left list, and any other label goes to the right list.
                if( owner.sidesFixed && !KPz.wO7( owner.direction ) )
                {
                    if( placement.AllowsLeftOfEdge( ) )
                    {
                        ( opposite ? GetLeftLabels( ) : GetRightLabels( ) ).Add( label );
                    }
                    else
                    {
                        ( opposite ? GetRightLabels( ) : GetLeftLabels( ) ).Add( label );
                    }
                    return;
                }

                // Otherwise the upward flag turns the choice around. A left-allowing label goes
                // right when downward and left when upward; a label that does not allow left goes
                // left when downward and right when upward.
                if( placement.AllowsLeftOfEdge( ) ^ upward )
                {
                    ( opposite ? GetLeftLabels( ) : GetRightLabels( ) ).Add( label );
                }
                else
                {
                    ( opposite ? GetRightLabels( ) : GetLeftLabels( ) ).Add( label );
                }
            }

            public int GetCount( )
            {
                return allLabels.Count;
            }
        }

        /// <summary>
        /// Stored relative to the node's center, as set by SetAnchor.
        /// </summary>
        private zaldaNia.Geometry.PointD anchorOffset;
        private zaldaNia.Layout.Direction direction;
        private zaldaNia.Layout.Side side;
        /// <summary>
        /// The group's placed position relative to the node's center, written by Place.
        /// </summary>
        private double offsetX;
        private double offsetY;
        private bool registered;
        private readonly EdgeLabelOrientationSupport labelSupport;
        private readonly EdgeLabelGroup.ArrangementCache arrangementCache;
        /// <summary>
        /// Once set, LabelSet.Add may use the fixed-side rule instead of the upward-based one.
        /// </summary>
        private bool sidesFixed;
        /// <summary>
        /// Per-label flag recorded by AddLabel and read again by LabelSet.Add and SetDirection.
        /// </summary>
        private readonly zaldaNia.Utils.IMapper<EQJ, bool> oppositeDirection;
        private readonly bool atSource;
        private readonly zaldaNia.Layout.Graph.LayoutGraph graph;
        private readonly zaldaNia.Layout.Graph.Edge edge;
        private readonly zaldaNia.Layout.Graph.Node node;
        /// <summary>
        /// Cleared by Discard; nothing in this class sets it back.
        /// </summary>
        private bool alive = true;

        public int GetLabelCount( )
        {
            return labelSet.GetCount( );
        }

        public System.Collections.Generic.IEnumerable<EQJ> GetLabels( )
        {
            return labelSet;
        }

        public void AddLabel( EQJ label )
        {
            AddLabel( label, false );
        }

        /// <summary>
        /// The opposite flag is recorded before labelSet.Add, because Add reads it to choose a
        /// list. Opposite labels are memorized under KPz.MO2 of the direction instead of the
        /// direction itself. The cache is cleared so the next size or position query re-arranges.
        /// </summary>
        public void AddLabel( EQJ label, bool opposite )
        {
            oppositeDirection[label] = opposite;
            labelSupport.MemorizeLabel( graph, label, opposite ? KPz.MO2( direction ) : direction );
            arrangementCache.Invalidate( );
            labelSet.Add( label );
        }

        /// <summary>
        /// Builds a new set with the upward flag inverted and re-adds the old labels in their
        /// original order, so each one is sorted again under the new flag.
        /// </summary>
        private void Flip( )
        {
            zaldaNia.Utils.YList<EQJ> oldLabels = labelSet.allLabels;
            labelSet = new EdgeLabelGroup.LabelSet( this, !labelSet.upward );
            for( zaldaNia.Utils.ListCell<EQJ> cell = oldLabels.FirstCell; cell != null; cell = cell.Next )
            {
                EQJ label = cell.Info;
                labelSet.Add( label );
            }
            arrangementCache.Invalidate( );
        }

        /// <summary>
        /// Replaced wholesale by Flip and SetDirection rather than edited in place.
        /// </summary>
        private EdgeLabelGroup.LabelSet labelSet;

        /// <summary>
        /// x and y give where the arrangement's top-left corner goes, and each label gets that
        /// point plus its position, minus the node's center. Example: center (100,50),
        /// Place(120,40) and a label at (13,8) give mQv(33,-2). The arrangement used is the one for
        /// the current side.
        /// </summary>
        public void Place( double x, double y )
        {
            zaldaNia.Geometry.PointD center = GetNode( ).Layout.Center;
            SetOffsetX( x - center.X );
            SetOffsetY( y - center.Y );
            EdgeLabelGroup.LabelArrangement arrangement = arrangementCache.GetArrangement( );
            foreach( EQJ label in labelSet )
            {
                zaldaNia.Geometry.PointD position = arrangement.GetPosition( label );
                label.mQv( x + position.X - center.X, y + position.Y - center.Y );
            }
        }

        /// <summary>
        /// Reading this can run Arrange if the current side's arrangement is stale.
        /// </summary>
        public double Width
        {
            get
            {
                return arrangementCache.GetArrangement( ).GetSize( ).Width;
            }
        }

        /// <summary>
        /// Reach of the labels on the before side of the edge line: above it for left/right sides,
        /// left of it for top/bottom.
        /// </summary>
        public double GetExtentBefore( )
        {
            return arrangementCache.GetArrangement( ).GetExtentBefore( );
        }

        public double GetExtentAfter( )
        {
            return arrangementCache.GetArrangement( ).GetExtentAfter( );
        }

        public double Height
        {
            get
            {
                return arrangementCache.GetArrangement( ).GetSize( ).Height;
            }
        }

        public zaldaNia.Layout.Side GetSide( )
        {
            return side;
        }

        /// <summary>
        /// This does not clear the cache; each side keeps its own arrangement, and label changes
        /// already clear all of them.
        /// </summary>
        public void SetSide( zaldaNia.Layout.Side value )
        {
            side = value;
        }

        private void SetOffsetX( double value )
        {
            offsetX = value;
        }

        private void SetOffsetY( double value )
        {
            offsetY = value;
        }

        public zaldaNia.Geometry.PointD GetAnchorOffset( )
        {
            return anchorOffset;
        }

        /// <summary>
        /// Stored relative to the node's center at the time of the call.
        /// </summary>
        public void SetAnchor( zaldaNia.Geometry.PointD anchor )
        {
            zaldaNia.Geometry.PointD center = GetNode( ).Layout.Center;
            anchorOffset = new zaldaNia.Geometry.PointD( anchor.X - center.X, anchor.Y - center.Y );
        }

        /// <summary>
        /// Labels that allow neither left nor right placement sit at distance 0. Otherwise the
        /// preferred distance is used, with negatives clamped, so -4 becomes 0.
        /// </summary>
        internal static double GetDistanceToEdge( EQJ label )
        {
            zaldaNia.Layout.EdgeLabelPreferredPlacement placement = label.pQF;
            if( !placement.AllowsLeftOfEdge( ) && !placement.AllowsRightOfEdge( ) )
            {
                return 0;
            }
            return System.Math.Max( 0, placement.DistanceToEdge );
        }

        public double GetOffsetX( )
        {
            return offsetX;
        }

        public double GetOffsetY( )
        {
            return offsetY;
        }

        /// <summary>
        /// Hands this group to the registry's R7LU together with its node, then marks it
        /// registered.
        /// </summary>
        public void Register( HierarchicalEdgeLabelHandler registry )
        {
            registry.R7LU( GetNode( ), this );
            SetRegistered( true );
        }

        public bool IsRegistered( )
        {
            return registered;
        }

        private void SetRegistered( bool value )
        {
            registered = value;
        }

        /// <summary>
        /// Placement data memorized under the old direction is restored first, then every label is
        /// memorized again under the new direction. The set is rebuilt because Add's fixed-side
        /// rule depends on the direction; the upward flag is kept as it is.
        /// </summary>
        public void SetDirection( zaldaNia.Layout.Direction newDirection )
        {
            RemoveLabelData( );
            direction = newDirection;
            foreach( EQJ label in labelSet )
            {
                bool opposite = oppositeDirection[label];
                labelSupport.MemorizeLabel( graph, label, opposite ? KPz.MO2( newDirection ) : newDirection );
            }

            zaldaNia.Utils.YList<EQJ> oldLabels = labelSet.allLabels;
            labelSet = new EdgeLabelGroup.LabelSet( this, labelSet.upward );
            for( zaldaNia.Utils.ListCell<EQJ> cell = oldLabels.FirstCell; cell != null; cell = cell.Next )
            {
                EQJ label = cell.Info;
                labelSet.Add( label );
            }
            arrangementCache.Invalidate( );
        }

        /// <summary>
        /// Restores each label's placement through labelSupport; the labels themselves stay in the
        /// group.
        /// </summary>
        public void RemoveLabelData( )
        {
            foreach( EQJ label in labelSet )
            {
                labelSupport.RestoreLabelPlacement( graph, label );
            }
        }

        /// <summary>
        /// sidesFixed is set before Flip, so a flip re-sorts every label under the fixed-side rule.
        /// Without a flip, existing labels keep their current lists, and only later additions use
        /// the new rule.
        /// </summary>
        public void FixSides( bool flip )
        {
            sidesFixed = true;
            if( flip )
            {
                Flip( );
            }
        }

        /// <summary>
        /// Calls AdjustPortLabelPlacement on each label and marks the group dead; the labels stay
        /// in the set.
        /// </summary>
        public void Discard( )
        {
            foreach( EQJ label in labelSet )
            {
                labelSupport.AdjustPortLabelPlacement( label );
            }
            alive = false;
        }

        public bool IsAlive( )
        {
            return alive;
        }
    }
}
