using System;

namespace CircuitTools.Graphing.Flowchart;

/// <summary>Tells the kinds of layer keys the riser groups its nodes by.</summary>
internal static class KeyClassifier
{
    /// <summary>
    /// A key that the program made for a vertical run is a Guid's text; keys that users type are
    /// free text.
    /// </summary>
    internal static bool IsVerticalGroupKey(string key) => Guid.TryParse(key, out _);
}
