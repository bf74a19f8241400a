// Data keys that W3/PortCandidateAssignment.cs takes from the library's key registry.
using System.Collections.Generic;
using System.Linq;
using System;
using zaldaNia.Layout.Graph;

namespace W3
{
  internal static partial class bXdP
  {
    /// <summary>The key behind DataKey.</summary>
    internal static readonly ValueDataKey<PortCandidateAssignment> lX7M = new ValueDataKey<PortCandidateAssignment>("bXdP.lX7M");
  }
}
