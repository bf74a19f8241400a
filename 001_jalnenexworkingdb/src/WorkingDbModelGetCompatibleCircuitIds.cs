namespace jalnenex.workingdb;

using Microsoft.EntityFrameworkCore;

public partial class WorkingDbModel : DbContext {

	/// <summary>
	/// Retrieves IDs of circuits, other than the specified one, that have at least one CircuitLimit whose TypeId
	/// matches a LimitType reached through the specified circuit's devices and their DeviceTypes,
	/// skipping LimitTypes that are flagged to ignore the compatibility check.
	/// </summary>
	public List<Guid> GetCompatibleCircuitIds(Guid? circuitId) {
		// A null circuit has no devices, so no circuit can be compatible with it.
		if (!circuitId.HasValue) {
			return [];
		}

		HashSet<Guid>? decoratedDeviceTypeIds =
			[.. this.CircuitDevices
				.Where(cd => cd.CircuitId == circuitId.Value)
				.Join(
					this.DeviceTypes,
					cd => new { cd.DeviceId, cd.TypeId },
					dt => new { dt.DeviceId, dt.TypeId },
					(cd, dt) => dt
				)
				.Join(
					this.LimitTypes,
					dt => dt.TypeId,
					lt => lt.TypeId,
					(dt, lt) => lt
				)
				.Where(lt => lt.IgnoreCompatibilityCheck == false || lt.IgnoreCompatibilityCheck == null)
				.Select(lt => lt.TypeId)
				.Distinct()];

		// Returning here avoids a query against the circuit limits when there are no types to
		// match.
		if (!decoratedDeviceTypeIds.Any()) { // If there are no values then return an empty list.
			return [];
		}
		// Copied into a local so the query captures a plain Guid instead of the nullable wrapper.
		Guid excludedCircuitId = circuitId.Value;

		// Limits with a null TypeId never match; Distinct stops a circuit appearing once for each
		// matching limit.
		List<Guid> result = [
			.. CircuitLimits
				.Where(cl => cl.TypeId.HasValue &&
							decoratedDeviceTypeIds.Contains(cl.TypeId.Value) &&
							cl.CircuitId != excludedCircuitId)
				.Select(cl => cl.CircuitId)
				.Distinct()
		];
		return result;
	}
}
