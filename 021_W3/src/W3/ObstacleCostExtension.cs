/*
 * Prices the step from one partition cell into the next by the routing obstacles the new cell
 * adds. CalculateAllCosts asks GetObstacleCost for a single figure and, when it is positive,
 * writes it into every slot of costs, leaving otherCosts as it is. GetObstacleCost returns zero
 * early when the new cell has no obstacles, has the same obstacles as the entrance cell, holds
 * obstacles that the pre-routing result accepts through xWhx, or holds obstacles that
 * TouchesSourceOrTarget links to the current request's source or target.
 */
namespace W3 {
    internal class ObstacleCostExtension : zaldaNia.Layout.Router.PathSearchExtension {
        internal override void CalculateAllCosts(zaldaNia.Layout.Router.CellEntrance entrance, zaldaNia.Layout.Router.PartitionCell cell, zaldaNia.Layout.Router.OrthogonalInterval[] intervals, zaldaNia.Layout.Router.EdgeCellInfo[] edgeCellInfos, double[] costs, double[] otherCosts) {
            double cost = GetObstacleCost(entrance, cell);
            // A zero cost leaves costs untouched, so whatever values it already holds stay.
            if (cost > 0d) {
                ArrayOps.SetAll(costs, cost);
            }
        }
        private double GetObstacleCost(zaldaNia.Layout.Router.CellEntrance entrance, zaldaNia.Layout.Router.PartitionCell cell) {
            var partition = Configuration.Partition;
            var obstacles2 = partition.GetObstacles(cell);
            var obstacles1 = partition.GetObstacles(entrance.Cell);
			if(CollectionUtil.IsNullOrEmpty<zaldaNia.Layout.Router.RoutingObstacle>(obstacles2) || CollectionUtil.SequenceEquals<zaldaNia.Layout.Router.RoutingObstacle>(obstacles2, obstacles1)) return 0;
			if(Context.GetPreRoutingResult().xWhx<zaldaNia.Layout.Router.RoutingObstacle>(obstacles2)) return 0;
			if(TouchesSourceOrTarget(obstacles2)) return 0;

			// Only obstacles new to this cell add cost: if the cell holds A (Cost 2) and B (Cost
			// 3) and the entrance cell holds A, the result is 3.
			double num = 0;
			foreach(var obstacle in obstacles2) {
				if(obstacles1.Contains(obstacle)) continue;
				num += obstacle.Cost;
			}
            return num;
        }
        private bool TouchesSourceOrTarget(System.Collections.Generic.IList<zaldaNia.Layout.Router.RoutingObstacle> obstacles) {
            zaldaNia.Layout.Router.RoutingObstacle source = Context.CurrentRequest.Source;
            zaldaNia.Layout.Router.RoutingObstacle target = Context.CurrentRequest.Target;
            if (obstacles.Contains(source) || obstacles.Contains(target)) {
                return true;
            }
            // A negative amount shrinks each side by 0.09, so a 10 by 4 source becomes 9.82 by
            // 3.82, and obstacles that stop within 0.09 of its border fall outside the shrunk
            // rectangle.
            zaldaNia.Geometry.RectD sourceBounds = GetEnlargedBounds(source, -0.09);
            zaldaNia.Geometry.RectD targetBounds = GetEnlargedBounds(target, -0.09);
            for (int index = 0; index < obstacles.Count; index++) {
                zaldaNia.Geometry.RectD bounds = obstacles[index].Bounds;
                if (RectangleOps.Overlaps(bounds, sourceBounds) || RectangleOps.Overlaps(bounds, targetBounds)) {
                    return true;
                }
            }
            return false;
        }
        private static zaldaNia.Geometry.RectD GetEnlargedBounds(zaldaNia.Layout.Router.RoutingObstacle obstacle, double amount) {
            zaldaNia.Geometry.RectD bounds = obstacle.Bounds;
            zaldaNia.Geometry.PointD topLeft = bounds.GetTopLeft();
            return new zaldaNia.Geometry.RectD(topLeft.X - amount, topLeft.Y - amount, bounds.Width + 2d * amount, bounds.Height + 2d * amount);
        }
    }
}
