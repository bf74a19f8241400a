/*
 * Wraps a single circuit identifier in a settable property.
 */
using System;

namespace jalnenex.workingdb;

public class GetCompatibleCircuitIdResult
{
    public Guid CircuitId { get; set; }
}
