/*
 * Entity that pins one address on a circuit. It is keyed by Guid and can point to one circuit
 * device and, through the nullable TypeId, to a limit type.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace jalnenex.workingdb;

public class LockedAddress
{
    public Guid Guid { get; set; }

    public int? Id { get; set; }

    public Guid CircuitId { get; set; }

    public Guid? CircuitDeviceId { get; set; }

    public int Address { get; set; }

    public Guid? TypeId { get; set; }

    public virtual LimitType LimitType { get; set; }

    public virtual CircuitDevice CircuitDevice { get; set; }
}
