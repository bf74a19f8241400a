/*
 * Bit flags for a wire row that can combine, so LabelOverride | DrawnByYou is 5.
 */
using System;

namespace zalrora.UI;

[Flags]
public enum WireRowKind
{
    None = 0,
    LabelOverride = 1,
    CircuitPair = 2,
    DrawnByYou = 4,
}
