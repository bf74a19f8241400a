// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.DatabaseServices): a hatch, filled
// inside the closed curves of its loops (a loop is kept as the ids of its boundary objects).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum HatchPatternType { PreDefined = 1 }

    public enum HatchLoopTypes { Outermost = 16 }

    public class Hatch : Entity
    {
        private readonly List<(HatchLoopTypes Type, ObjectId[] Ids)> _loops = new();

        public bool Associative { get; set; }
        public int NumberOfLoops => _loops.Count;

        /// <summary>The pattern only tells how the fill is drawn, and the stand-in draws nothing.</summary>
        public void SetHatchPattern(HatchPatternType patternType, string patternName) { }

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds) => _loops.Add((loopType, dbObjIds.ToArray()));

        /// <summary>Works the fill out from the loops; the stand-in draws nothing, so only checks the loops are closed curves.</summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
            if (Curves().Any(c => !c.Closed)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "hatch loop is not closed");
        }

        /// <summary>The filled area: the outer loops' areas less the inner ones'.</summary>
        public double Area => _loops.Sum(l => (l.Type.HasFlag(HatchLoopTypes.Outermost) || _loops.Count == 1 ? 1 : -1)
                                              * LoopCurves(l.Ids).Sum(c => c.Area));

        private IEnumerable<Curve> Curves() => _loops.SelectMany(l => LoopCurves(l.Ids));

        private static IEnumerable<Curve> LoopCurves(IEnumerable<ObjectId> ids) =>
            ids.Where(id => id.IsValid && !id.IsErased).Select(id => id.Slot.Object).OfType<Curve>();

        internal override IEnumerable<Point3d> ExtentPoints() => Curves().SelectMany(c => c.ExtentPoints());

        internal override void Transform(Matrix3d m) { }
    }
}
