/*
 * Defines the shape restrictions an organic layout core can be given. A private constructor lets
 * only the nested classes derive from it, and the factories validate sizes before building one of
 * them. Each Configure finds or adds a ShapeRestriction force on the core and passes it the
 * shape's numbers. The rectangular, circular and elliptical constraints also register stages as
 * start and finish handlers in PreProcess and remove the same instances in PostProcess, so the two
 * calls belong around one run.
 */
using System;
using W3;
using zaldaNia.Algorithms;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;
using OBNOTO;

namespace zaldaNia.Layout.Organic
{
    public abstract class ShapeConstraint
    {
        [NotNullAttribute]
        public static readonly ShapeConstraint None = new NoConstraint();

        internal abstract void Configure(ForceDirectedLayoutCore gol);

        internal virtual void PreProcess(W3.ForceDirectedLayoutCore context, zaldaNia.Layout.Graph.LayoutGraph graph)
        {
        }

        internal virtual void PostProcess(W3.ForceDirectedLayoutCore context, zaldaNia.Layout.Graph.LayoutGraph graph)
        {
        }

        /// <summary>
        /// Returns the first ShapeRestriction among the core's forces, so repeated Configure calls
        /// share one force instead of adding another each time.
        /// </summary>
        internal ShapeRestriction GetOrCreateRestriction(ForceDirectedLayoutCore context)
        {
            foreach (INodeForce item in context.Forces)
            {
                if (item is ShapeRestriction)
                {
                    return (ShapeRestriction) item;
                }
            }

            ShapeRestriction restriction = new ShapeRestriction();
            context.AddForce(restriction);
            return restriction;
        }

        private ShapeConstraint()
        {
        }

        [NotNullAttribute]
        public static ShapeConstraint CreateRectangularConstraint(double x, double y, double w, double h)
        {
            if (w <= 0.0 || h <= 0.0)
            {
                throw new System.ArgumentException("Width and height of the restriction rectangle need to be > 0.");
            }

            return new RectangularConstraint(x, y, w, h);
        }

        [NotNullAttribute]
        public static ShapeConstraint CreateCircularConstraint(double x, double y, double radius)
        {
            if (radius <= 0.0)
            {
                throw new System.ArgumentException("Radius of restriction circle needs to be > 0.");
            }

            // The argument order (x, radius, y) matches CircularConstraint's constructor, which
            // takes the radius second.
            return new CircularConstraint(x, radius, y);
        }

        [NotNullAttribute]
        public static ShapeConstraint CreateEllipticalConstraint(double x, double y, double w, double h)
        {
            if (w <= 0.0 || h <= 0.0)
            {
                throw new System.ArgumentException("Width and height of the restriction ellipse need to be > 0.");
            }

            return new EllipticalConstraint(x, y, w, h);
        }

        [NotNullAttribute]
        public static ShapeConstraint CreateAspectRatioConstraint(double ratio)
        {
            // Unlike Containment.CreateUnconstrained, a ratio of zero is rejected here as well.
            if (ratio <= 0.0)
            {
                throw new System.ArgumentException("Aspect ratio needs to be > 0.");
            }

            return new AspectRatioConstraint(ratio);
        }

        internal sealed class NoConstraint : ShapeConstraint
        {
            internal override void Configure(ForceDirectedLayoutCore context)
            {
                // Even with no shape, the restriction force is created or reused, and CgDF is
                // called on it.
                GetOrCreateRestriction(context).CgDF();
            }

            public override string ToString()
            {
                return "ShapeConstraint.NONE";
            }
        }

        internal sealed class RectangularConstraint : ShapeConstraint
        {
            private readonly IOrganicStage cage;

            private readonly double x;

            private readonly double y;

            internal readonly double width;

            internal readonly double height;

            public RectangularConstraint(double x, double y, double w, double h)
            {
                this.x = x;
                this.y = y;
                width = w;
                height = h;
                // A single stage built from RectD(x, y, w, h) serves as both start and finish
                // handler, so PostProcess removes that same instance from both lists.
                cage = new BoundsFitStage(new RectD(x, y, w, h));
            }

            internal override void Configure(ForceDirectedLayoutCore context)
            {
                GetOrCreateRestriction(context).YgDV(x, y, width, height);
            }

            internal override void PreProcess(W3.ForceDirectedLayoutCore context, zaldaNia.Layout.Graph.LayoutGraph graph)
            {
                context.AddStartHandler(cage);
                context.AddFinishHandler(cage);
            }

            internal override void PostProcess(W3.ForceDirectedLayoutCore context, zaldaNia.Layout.Graph.LayoutGraph graph)
            {
                context.RemoveStartHandler(cage);
                context.RemoveFinishHandler(cage);
            }

            public override string ToString()
            {
                return "Rectangular Cage ShapeConstraint x:" + x + " y:" + y + " w:" + width + " h:" + height;
            }
        }

        internal sealed class CircularConstraint : ShapeConstraint
        {
            private readonly IOrganicStage boundsCage;

            private readonly IOrganicStage circleCage;

            private readonly double centerX;

            private readonly double radius;

            private readonly double centerY;

            public CircularConstraint(double x, double r, double y)
            {
                centerX = x;
                radius = r;
                centerY = y;
                // The start stage uses the circle's bounding square and the finish stage the
                // circle itself: centre (0, 0) with radius 5 gives RectD(−5, −5, 10, 10) and radii
                // 5 and 5.
                boundsCage = new BoundsFitStage(new RectD(x - r, y - r, r * 2.0, r * 2.0));
                circleCage = new EllipseConfinementStage(x, y, r, r);
            }

            internal override void Configure(ForceDirectedLayoutCore context)
            {
                // Here the order is centre x, centre y, radius, unlike the constructor's order.
                GetOrCreateRestriction(context).wgDp(centerX, centerY, radius);
            }

            internal override void PreProcess(W3.ForceDirectedLayoutCore context, zaldaNia.Layout.Graph.LayoutGraph graph)
            {
                context.AddStartHandler(boundsCage);
                context.AddFinishHandler(circleCage);
            }

            internal override void PostProcess(W3.ForceDirectedLayoutCore context, zaldaNia.Layout.Graph.LayoutGraph graph)
            {
                context.RemoveStartHandler(boundsCage);
                context.RemoveFinishHandler(circleCage);
            }

            public override string ToString()
            {
                return
                    "Circular Cage ShapeConstraint center x:" + centerX + " center y:" + centerY +
                    " radius:" + radius;
            }
        }

        internal sealed class EllipticalConstraint : ShapeConstraint
        {
            private readonly IOrganicStage boundsCage;

            private readonly IOrganicStage ellipseCage;

            private readonly double x;

            private readonly double y;

            internal readonly double width;

            internal readonly double height;

            public EllipticalConstraint(double x, double y, double w, double h)
            {
                this.x = x;
                this.y = y;
                width = w;
                height = h;
                boundsCage = new BoundsFitStage(new RectD(x, y, w, h));
                // Here x and y are the box position, so the ellipse centre is offset by half the
                // size: (0, 0, 20, 10) gives centre (10, 5) and radii 10 and 5, while the start
                // stage uses the whole box.
                ellipseCage = new EllipseConfinementStage(x + w * 0.5, y + h * 0.5, w * 0.5, h * 0.5);
            }

            internal override void Configure(ForceDirectedLayoutCore context)
            {
                GetOrCreateRestriction(context).OgDf(x, y, width, height);
            }

            internal override void PreProcess(W3.ForceDirectedLayoutCore context, zaldaNia.Layout.Graph.LayoutGraph graph)
            {
                context.AddStartHandler(boundsCage);
                context.AddFinishHandler(ellipseCage);
            }

            internal override void PostProcess(W3.ForceDirectedLayoutCore context, zaldaNia.Layout.Graph.LayoutGraph graph)
            {
                context.RemoveStartHandler(boundsCage);
                context.RemoveFinishHandler(ellipseCage);
            }

            public override string ToString()
            {
                return
                    "Elliptical Cage ShapeConstraint x:" + x + " y:" + y + " width:" +
                    width + " height:" + height;
            }
        }

        internal sealed class AspectRatioConstraint : ShapeConstraint
        {
            internal readonly double ratio;

            public AspectRatioConstraint(double value)
            {
                ratio = value;
            }

            /// <summary>
            /// No PreProcess or PostProcess override exists here, so this constraint registers no
            /// stages and acts only through HgD0 on the restriction force.
            /// </summary>
            internal override void Configure(ForceDirectedLayoutCore context)
            {
                GetOrCreateRestriction(context).HgD0(ratio);
            }

            public override string ToString()
            {
                return "Aspect Ratio ShapeConstraint " + ratio;
            }
        }
    }
}
