using System;
using System.Collections.Generic;
using System.Linq;

using zaldaNia.Algorithms;
using zaldaNia.Algorithms.Geometry;
using zaldaNia.Layout.Grouping;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using zaldaNia.Geometry;
using zaldaNia.Annotations;
using W3;

namespace zaldaNia.Layout
{
    enum ETransformationMode
    {
        MIRROR_X_AXIS,
        MIRROR_Y_AXIS,
        ROTATE,
        TRANSLATE,
        SCALE
    }

    /// <summary>
    /// Applies one transformation, chosen by TransformationMode, to a finished layout: node
    /// centers, bend locations and, where relevant, port offsets.
    /// </summary>
    sealed class TransformationStage : LayoutStageBase
    {
        private double _scaleFactorX = 1;
        private double _scaleFactorY = 1;
        private SizeD _preferredAspectRatio = new SizeD(1.41, 1);
        private ETransformationMode _transformationMode = ETransformationMode.SCALE;

        public TransformationStage() : base(null)
        {
        }

        #region -- Mirroring --

        public ETransformationMode TransformationMode
        {
            get { return _transformationMode; }
            set { _transformationMode = value; }
        }

        double? _mirrorOffset = null;
        internal double? MirrorOffset
        {
            get { return _mirrorOffset; }
            set { _mirrorOffset = value; }
        }

        #endregion

        #region -- Rotation --

        PointD? _rotationCenter = null;
        internal PointD? RotationCenter
        {
            get { return _rotationCenter; }
            set { _rotationCenter = value; }
        }

        double _rotationAngle = 0;
        public double RotationAngle
        {
            get { return _rotationAngle; }
            set { _rotationAngle = value; }
        }

        bool _bestFitting = false;
        public bool BestFitting
        {
            get { return _bestFitting; }
            set { _bestFitting = value; }
        }

        public SizeD? PreferredAspectRatio
        {
            get { return _preferredAspectRatio; }
            set
            {
                // Null resets the ratio to the default 1.41 : 1 instead of being stored.
                if (value == null)
                    _preferredAspectRatio = SIZE_DEFAULT;
                else
                {
                    // The check looks at the value currently stored, not at the incoming value.
                    if (_preferredAspectRatio.Width < 0 || _preferredAspectRatio.Height < 0)
                        throw new ArgumentException("Preferred aspect ratio must not have negative width or height");
                    _preferredAspectRatio = value.Value;
                }
            }
        }

        #endregion

        #region -- Translation --

        double _translateX = 0;

        public double TranslationX
        {
            get { return _translateX; }
            set { _translateX = value; }
        }

        double _translateY = 0;
        public double TranslationY
        {
            get { return _translateY; }
            set { _translateY = value; }
        }

        /// <summary>
        /// Gets and sets the affected nodes.
        /// This is null if all nodes should be translated.
        /// </summary>
        internal ILinkedItemEnumerable<Node> AffectedNodes
        {
            get;
            set;
        }
        
        #endregion

        #region -- Scaling --

        public double ScaleFactor
        {
            set
            {
                // Zero or negative factors are rejected, which keeps the scale transform
                // invertible and avoids flipping the layout.
                if (value <= 0)
                {
                    throw new ArgumentException();
                }
                _scaleFactorX = _scaleFactorY = value;
            }
        }

        public void ScaleWidthAndHeight(double scaleFactorX, double scaleFactorY)
        {
            if(scaleFactorX <= 0 || scaleFactorY <= 0)
            {
                throw new ArgumentException();
            }
            _scaleFactorX = scaleFactorX;
            _scaleFactorY = scaleFactorY;
        }

        public double ScaleFactorY
        {
            get { return _scaleFactorY; }
            set
            {
                if (value <= 0)
                {
                    throw new System.ArgumentException("Scaling factor should be greater than zero: " + value);
                }
                _scaleFactorY = value;
            }
        }

        public double ScaleFactorX
        {
            get { return _scaleFactorX; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException();
                }
                _scaleFactorX = value;
            }
        }

        PointD? _scalingCenter = null;
        public PointD? ScalingCenter
        {
            get { return _scalingCenter; }
            set { _scalingCenter = value; }
        }

        bool _scaleNodeSize = false;
        public bool ScaleNodeSize
        {
            get { return _scaleNodeSize; }
            set { _scaleNodeSize = value; }
        }

        #endregion

        protected override void ApplyLayoutImpl([NotNull] LayoutGraph graph)
        {
            if(CoreLayout != null)
            {
                CoreLayout.ApplyLayout(graph);
            }

            var bbox = LayoutGeometry.GetGraphBounds(graph, false, false, false);
            // An empty or degenerate layout, with zero width or height, is left unchanged.
            if (bbox.Width <= 0 || bbox.Height <= 0)
            {
                return;
            }

            switch (TransformationMode)
            {
                case ETransformationMode.MIRROR_X_AXIS:
                    // Mirroring across the x-axis flips y values, by default about the vertical
                    // center of the bounding box.
                    MirrorVertical(graph, MirrorOffset ?? bbox.GetCenter().Y);
                    break;
                case ETransformationMode.MIRROR_Y_AXIS:
                    Mirror(graph, MirrorOffset ?? bbox.GetCenter().X);
                    break;
                case ETransformationMode.ROTATE:
                    // With BestFitting the RotationAngle setting is ignored and the angle is
                    // searched for.
                    double angle = BestFitting ? FindBestFittingAngle(graph, _preferredAspectRatio.Width, _preferredAspectRatio.Height)
                                               : RotationAngle;
                    Rotate(graph, RotationCenter ?? bbox.GetCenter(), angle);
                    break;
                case ETransformationMode.SCALE:
                    Scale(graph, ScalingCenter ?? bbox.GetCenter(), ScaleFactorX, ScaleFactorY, ScaleNodeSize);
                    break;
                case ETransformationMode.TRANSLATE:
                    // A null AffectedNodes moves every node.
                    LayoutGeometry.MoveNodes(graph, AffectedNodes ?? graph.Nodes, TranslationX, TranslationY);
                    break;
            }

            // recursively call each group node layout.
            if (LayoutGraphHelper.IsGrouped(graph))
            {
                var groupLayout = new RecursiveGroupLayout(null, null);
                groupLayout.ApplyLayout(graph);
            }
        }

        internal static void Mirror([NotNull] LayoutGraph graph, double mirrorOffsetX)
        {
            foreach (Node node in graph.Nodes)
            {
                node.Layout.Center = MirrorPoint(node.Layout.Center, mirrorOffsetX);
            }

            foreach (Edge edge in graph.Edges)
            {
                PointD off1 = edge.SourcePortOffset;
                // Port offsets are relative to the node center, so mirroring only negates them
                // instead of reflecting them about the mirror line.
                edge.SourcePortOffset = new PointD(-off1.X, off1.Y);
                PointD off2 = edge.TargetPortOffset;
                edge.TargetPortOffset = new PointD(-off2.X, off2.Y);

                foreach (Bend bend in edge.Bends)
                {
                    bend.Location = MirrorPoint(bend.Location, mirrorOffsetX);
                }

            }
        }

        internal static void MirrorVertical([NotNull] LayoutGraph graph, double mirrorOffsetY)
        {
            foreach (Node node in graph.Nodes)
            {
                node.Layout.Center = MirrorPointVertical(node.Layout.Center, mirrorOffsetY);
            }


            foreach (Edge edge in graph.Edges)
            {
                PointD off1 = edge.SourcePortOffset;
                edge.SourcePortOffset = new PointD(off1.X, -off1.Y);
                PointD off2 = edge.TargetPortOffset;
                edge.TargetPortOffset = new PointD(off2.X, -off2.Y);

                foreach (Bend bend in edge.Bends)
                {
                    bend.Location = MirrorPointVertical(bend.Location, mirrorOffsetY);
                }
            }
        }



        internal static PointD MirrorPointVertical(PointD point, double mirrorOffsetY = 0)
        {
            // Reflects y about the line y = mirrorOffsetY; for example, y 30 reflected about 10
            // gives 2*10 - 30 = -10.
            return new PointD(point.X,
                              2 * mirrorOffsetY - point.Y);
        }

        internal static PointD MirrorPoint(PointD point, double mirrorOffsetX = 0)
        {
            // Reflects x about the line x = mirrorOffsetX; for example, x 5 reflected about 0
            // gives -5.
            return new PointD(2 * mirrorOffsetX - point.X,
                              point.Y);
        }

        internal static double FindBestFittingAngle([NotNull] LayoutGraph graph,
                                                    double preferredWidth, double preferredHeight)
        {
            // A layout with zero or one node has no meaningful orientation, so 0 is returned.
            if(graph.Nodes.Count <= 1)
            {
                return 0.0;
            }
            var points = GetNodeAndBendLocations(graph);
            double diff = Double.MaxValue;
            double angle = 0;
            
            // Tests the 36 angles 0, 10, ..., 350 and keeps the first angle with the smallest
            // mismatch; ties keep the earlier angle.
            for (double rotationAngle = 0; rotationAngle < 360; rotationAngle += ANGLE_TEST_STEP_WIDTH) 
            {
                //transform the hull
                SizeD newSize = GetRotatedBoundingBox(points, rotationAngle);
                //calculate the aspect of original Rectangle
                double rot_diff = Math.Abs(newSize.Width * preferredHeight - preferredWidth * newSize.Height);
                // if the difference is smaller than the difference in the 
                // last loop, then remeber this size and angle as pretty good
                if (rot_diff < diff) 
                {
                    diff = rot_diff;
                    angle = rotationAngle;
                }
            }
            return angle;
        }
        
        internal static IEnumerable<PointD> GetNodeAndBendLocations([NotNull] LayoutGraph graph)
        {
            var points = new List<PointD>();
            foreach (var node in graph.Nodes) {
                points.Add(node.Layout.Center);
            }
            foreach (var bend in graph.Bends) {
                points.Add(bend.Location);
            }
            // Only hull points can be extreme after rotation, so the hull alone gives the same
            // bounding box with fewer points.
            return GeometryUtilities.GetConvexHull(points);
        }

        internal static SizeD GetRotatedBoundingBox(IEnumerable<PointD> points, double angle)
        {
            angle = GeometryUtilities.ToRadians(angle);
            // rotate the list of points
            double left = Double.MaxValue;
            double right = Double.MinValue;
            double up = Double.MaxValue;
            double bottom = Double.MinValue;
            // The variable names are swapped relative to their values; the formulas below use them
            // as they are.
            double sin = Math.Cos(angle);
            double cos = Math.Sin(angle);
            // search for the maximum extend of the convex hull
            foreach (PointD p in points) 
            {
                // use the formula for turning a point around the origin
                double testX = p.X * sin - p.Y * cos;
                double testY = p.X * cos + p.Y * sin;
                if (testX < left) left = testX;
                if (testY < up) up = testY;
                if (testX > right) right = testX;
                if (testY > bottom) bottom = testY;
            }

            // Only the size matters for the aspect test, so the rotated box position is dropped.
            return new SizeD(right - left, bottom - up);
        }

        internal static void Scale([NotNull] LayoutGraph graph, PointD center, double scaleFactorX, 
                                   double scaleFactorY, bool scaleNodeSize = false)
        {
            AffineTransform tx = new AffineTransform();
            MutablePoint temp = new MutablePoint();

            // Translate, scale, then translate back, so that the center point stays fixed; for
            // example, with center (10,0) and factor 2, x 15 maps to 20.
            tx.Translate(center.X, center.Y);
            tx.Scale(scaleFactorX, scaleFactorY);
            tx.Translate(-center.X, -center.Y);

            foreach (Node node in graph.Nodes)
            {
                temp.SetLocation(node.Layout.CenterX, node.Layout.CenterY);
                tx.Transform(temp, temp);
                if (scaleNodeSize)
                {
                    // Port offsets scale together with the node size so that ports keep the same
                    // relative position on the node.
                    double height = node.Layout.Height*scaleFactorY;
                    node.Layout.SetSize(node.Layout.Width*scaleFactorX, height);
                    foreach (Edge edge in node.Edges)
                    {
                        if (edge.Source == node)
                        {
                            PointD off = edge.SourcePortOffset;
                            edge.SourcePortOffset = new PointD(off.X*scaleFactorX, off.Y*scaleFactorY);
                        }
                        if (edge.Target == node)
                        {
                            PointD off = edge.TargetPortOffset;
                            edge.TargetPortOffset = new PointD(off.X*scaleFactorX, off.Y*scaleFactorY);
                        }
                    }
                }
                node.Layout.SetCenter(temp.X, temp.Y);
            }

            foreach (Edge edge in graph.Edges)
            {
                foreach (Bend bend in edge.Bends)
                {
                    temp.SetLocation(bend.X, bend.Y);
                    tx.Transform(temp, temp);
                    bend.X = temp.X;
                    bend.Y = temp.Y;
                }
            }
        }

        internal static void Rotate([NotNull] LayoutGraph graph, PointD center, double angle)
        {
            AffineTransform tx = new AffineTransform();
            MutablePoint temp = new MutablePoint();
            // Rotates about the center by composing it from two translations; the angle is given
            // in degrees.
            tx.Translate(center.X, center.Y);
            tx.Rotate(GeometryUtilities.ToRadians(angle));
            tx.Translate(-center.X, -center.Y);
            AffineTransform rot = new AffineTransform();
            rot.Rotate(GeometryUtilities.ToRadians(angle));

            foreach (Node node in graph.Nodes)
            {
                temp.SetLocation(node.Layout.CenterX, node.Layout.CenterY);
                tx.Transform(temp, temp);
                node.Layout.SetCenter(temp.X, temp.Y);
            }

            foreach (Edge edge in graph.Edges)
            {
                temp.SetLocation(edge.SourcePortOffset.X, edge.SourcePortOffset.Y);
                rot.Transform(temp, temp);
                edge.SourcePortOffset = new PointD(temp.X, temp.Y);
                temp.SetLocation(edge.TargetPortOffset.X, edge.TargetPortOffset.Y);
                rot.Transform(temp, temp);
                edge.TargetPortOffset = new PointD(temp.X, temp.Y);
                foreach (Bend bend in edge.Bends)
                {
                    temp.SetLocation(bend.X, bend.Y);
                    tx.Transform(temp, temp);
                    bend.X = temp.X;
                    bend.Y = temp.Y;
                }
            }
        }

        private const double ANGLE_TEST_STEP_WIDTH = 10;

        private static readonly SizeD SIZE_DEFAULT = new SizeD(1.41, 1);
    }
    
    /// <summary>
    /// Creates layout stages that transform the positions of the nodes and the bends
    /// of the edges in a graph.
    /// </summary>
    public static class LayoutTransformations
    {
        /// <summary>
        /// Creates an ILayoutStage that mirrors the layout of a coregraph on the
        /// horizontal or vertical axis given by mirrorOffset.
        /// </summary>
        /// <param name="xAxis">If <c>true</c> it is mirrored across the x-axis, otherwise across the y-axis</param>
        /// <param name="offset">The offset for mirroring.</param>
        /// <returns> An ILayoutStage that mirrors the layout of a coregraph on the horizontal or vertical axis given by mirrorOffset.</returns>
        [NotNull]
        public static ILayoutStage CreateMirroringStage(bool xAxis, double? offset = null)
        {
            ETransformationMode mode = xAxis ? ETransformationMode.MIRROR_X_AXIS : ETransformationMode.MIRROR_Y_AXIS;

            var stage = new TransformationStage();
            stage.TransformationMode = mode;
            stage.MirrorOffset = offset;
            return stage;
        }

        /// <summary>
        /// Creates an ILayoutStage that rotates a coregraph around its center the
        /// given angle by a specific rotationCenter.
        /// </summary>
        /// <param name="rotationAngle">The rotation angle </param>
        /// <param name="rotationCenter"> The rotation center</param>
        /// <returns>An ILayoutStage that rotates the layout of a coregraph by a specified angle</returns>
        [NotNull]
        public static ILayoutStage CreateRotationStage(double rotationAngle, PointD? rotationCenter = null)
        {
            var stage = new TransformationStage();
            stage.TransformationMode = ETransformationMode.ROTATE;
            stage.RotationAngle = rotationAngle;
            stage.RotationCenter = rotationCenter;
            return stage;
        }


        /// <summary>
        /// Creates an ILayoutStage that rotates a graph around its center according to
        /// its preferredAspectRatio.
        /// </summary>
        /// <param name="preferredAspectRatio">The preferred aspect ratio.</param>
        /// <returns>An ILayoutStage that rotates a graph around its center according to its preferredAspectRatio</returns>
        [NotNull]
        public static ILayoutStage CreateBestFitRotationStage(SizeD? preferredAspectRatio = null)
        {
            var stage = new TransformationStage();
            stage.TransformationMode = ETransformationMode.ROTATE;
            stage.BestFitting = true;
            stage.PreferredAspectRatio = preferredAspectRatio;
            return stage;
        }

        /// <summary>
        /// Creates a <see cref="ILayoutStage"/> that transforms graphs by applying the specified translation
        /// to all node centers and all edge bend coordinates.
        /// </summary>
        /// <param name="translateX">The offet of the layout header's x coordinate before transformation.</param>
        /// <param name="translateY">The offet of the layout header's y coordinate before transformation.</param>
        /// <param name="affectedNodes">The affected nodes' centers</param>
        /// <returns>A <see cref="ILayoutStage"/> that moves graphs by specified offsets.</returns>
        [NotNull]
        public static ILayoutStage CreateTranslationStage(double translateX = 0, 
                                                          double translateY = 0, 
                                                          ILinkedItemEnumerable<Node> affectedNodes = null)
        {
            var stage = new TransformationStage();
            stage.TransformationMode = ETransformationMode.TRANSLATE;
            stage.TranslationX = translateX;
            stage.TranslationY = translateY;
            stage.AffectedNodes = affectedNodes;
            return stage;
        }

        /// <summary>
        /// Creates a <see cref="ILayoutStage"/> that transforms graphs by scaling them by the given factors
        /// in horizontal and vertical direction.
        /// </summary>
        /// <param name="scaleFactorX">The factor to apply on node and bend locations and node sizes to perform the transformation for horizontal coordinates.</param>
        /// <param name="scaleFactorY">The factor to apply on node and bend locations and node sizes to perform the transformation for vertical coordinates.</param>
        /// <param name="scaleNodeSize">Whether node size should be scaled</param>
        /// <param name="scalingCenter">The center of the scaling operation. If <code>null</code> (the default), the center of the graphs bounding box will be used.</param>
        /// <returns> A <see cref="ILayoutStage"/> that transforms graphs by scaling them by the given factors
        /// in horizontal and vertical direction.
        /// </returns>
        [NotNull]
        public static ILayoutStage CreateScalingStage(double scaleFactorX = 1, double scaleFactorY = 1, bool scaleNodeSize = false, PointD? scalingCenter = null)
        {
            var stage = new TransformationStage();
            stage.TransformationMode = ETransformationMode.SCALE;

            stage.ScaleFactorX = scaleFactorX;
            stage.ScaleFactorY = scaleFactorY;
            stage.ScalingCenter = scalingCenter;
            stage.ScaleNodeSize = scaleNodeSize;
            return stage;
        }

    }
}
