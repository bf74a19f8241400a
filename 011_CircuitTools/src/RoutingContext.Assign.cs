using System.Collections.Generic;

internal sealed partial class RoutingContext
{
    /// <summary>Sets the identity list.</summary>
    private void Assign(List<IdentityRecord> identities) => _identities = identities;

    /// <summary>Sets the label-number map.</summary>
    private void Assign(Dictionary<string, int?> labelNumbers) => _labelNumbers = labelNumbers;

    /// <summary>Sets the routing mode.</summary>
    private void Assign(short routingMode) => _routingMode = routingMode;
}
