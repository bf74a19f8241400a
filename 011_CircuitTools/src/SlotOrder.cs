/*
 * A list of integers prefilled at construction, so each new instance starts with its own copy.
 */
using System.Collections.Generic;

internal sealed class SlotOrder : List<int>
{
    public SlotOrder()
    {
        // Order is kept as written, not sorted: 150 comes before 6.
        AddRange(new[]
        {
            1, 3, 4, 150, 6,
            12, 22, 32, 42, 52, 62, 72, 102, 112, 122, 132, 142, 152, 162, 172, 182, 192, 202, 212, 222, 232, 242,
            14, 24, 34, 44, 54, 64, 74, 104, 114, 124, 134, 144, 154, 164, 174, 184, 194, 204, 214, 224, 234, 244,
            16, 26, 36, 46, 56, 66, 76, 106, 116, 126, 136, 146, 156, 166, 176, 186, 196, 206, 216, 226, 236, 246,
        });
    }
}
