/*
 * Ties a circuit template id to a point type and a function type by their int ids, under its own
 * Guid key.
 */
using System;

namespace jalnenex.serverdb.Models;

public class PnlCircuitFunction
{
    public Guid Id { get; set; }

    public Guid CircuitTemplateId { get; set; }

    public int PointTypeId { get; set; }

    public int FunctionTypeId { get; set; }
}
