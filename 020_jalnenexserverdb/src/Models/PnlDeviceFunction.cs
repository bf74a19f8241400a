/*
 * Ties a device id to a function type and an optional point type, under its own Guid key.
 */
using System;

namespace jalnenex.serverdb.Models;

public class PnlDeviceFunction
{
    public Guid Id { get; set; }

    public Guid DeviceId { get; set; }

    public int FunctionTypeId { get; set; }

    public int? PointTypeId { get; set; }
}
