/*
 * Plain data row linking a device to a function type, with an optional point type.
 */
using System;

namespace jalnenex.workingdb
{
	public class PnlDeviceFunction
	{
		public Guid Id { get; set; }
		public Guid DeviceId { get; set; }
		public int FunctionTypeId { get; set; }
		public int? PointTypeId { get; set; }
	}
}
