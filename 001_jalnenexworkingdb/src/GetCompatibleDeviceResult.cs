/*
 * Pairs a drawing id with an entity handle string.
 */
using System;

namespace jalnenex.workingdb;

public class GetCompatibleDeviceResult
{
    public Guid DrawingId { get; set; }

    public string EntityHandle { get; set; } = null!;
}
