/*
 * Maps integer colour indices to WPF Color values and display labels, using a fixed 256-entry
 * lookup table that is built once when the type is first used. GetColor range-checks the index and
 * reads the table, returning white for 256 and for anything outside 0–255. GetColorName gives
 * special labels to 0, 256 and 7 and otherwise returns the number as text. GetAllColors calls both
 * for every index to build a palette list with the two special indices first. The table is written
 * only during type initialization, so all later calls only read this shared state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace zalrora.Helpers
{
    /// <summary>
    /// AutoCad 颜色索引辅助类 - 提供颜色索引(0-256)到 WPF Color 的转换
    /// </summary>
    public static class AutoCadColorHelper
    {
        /// <summary>
        /// Holds keys 0 through 255, each assigned exactly once by InitializeColorTable. The
        /// readonly modifier only stops the reference from being replaced, not the dictionary from
        /// being changed, so nothing outside the static constructor should write to it, because
        /// every caller shares it.
        /// </summary>
        private static readonly Dictionary<int, Color> colorTable;

        /// <summary>
        /// The runtime runs a static constructor once, before the first access to any member, so
        /// GetColor never sees an empty table. If InitializeColorTable threw here, the type would
        /// fail to initialize and every later use of the class would throw.
        /// </summary>
        static AutoCadColorHelper()
        {
            // The dictionary must exist before InitializeColorTable runs, since that method writes
            // into this field by indexer.
            colorTable = new Dictionary<int, Color>();
            // After this call the table is complete and is never modified again. Concurrent reads
            // from several threads therefore need no locking, because Dictionary supports many
            // readers as long as nothing writes.
            InitializeColorTable();
        }

        /// <summary>
        /// 根据颜色索引获取 WPF Color
        /// </summary>
        /// <param name="colorIndex">颜色索引 (0-256)</param>
        /// <returns>WPF Color</returns>
        public static Color GetColor(int colorIndex)
        {
            // Index 256 is handled before the range check because it is outside 0–255 and has no
            // table entry. It returns white, which differs from index 0, whose table entry is
            // black.
            if (colorIndex == 256)
            {
                return Colors.White;
            }

            // Any other value outside 0–255, such as -1 or 300, also becomes white instead of
            // throwing. As a result, an invalid index cannot be told apart from 7, 255 or 256 by
            // its colour alone.
            if (colorIndex < 0 || colorIndex > 255)
            {
                return Colors.White;
            }

            // Every index from 0 to 255 is present in the table, so in-range input always finds an
            // entry here. For example, 12 gives RGB (189, 0, 0), and 0 gives black.
            return colorTable.TryGetValue(colorIndex, out var color) ? color : Colors.White;
        }

        /// <summary>
        /// 获取颜色的显示名称
        /// </summary>
        public static string GetColorName(int colorIndex)
        {
            // These labels do not depend on GetColor, so indices 0 and 256 get names here even
            // though their colours come from different branches there.
            if (colorIndex == 0) return "ByBlock";
            // Checked by value, not by range, so 256 is named even though GetColor treats it as
            // out of table.
            if (colorIndex == 256) return "ByLayer";
            // Index 7 is the only in-range index with a word label. Index 255 has the same white
            // RGB in the table but is labelled "255".
            if (colorIndex == 7) return "Default";
            // Every other value, including out-of-range ones, is formatted as its decimal number,
            // so 42 gives "42" and -3 gives "-3". No validation happens here.
            return $"{colorIndex}";
        }

        /// <summary>
        /// 获取所有可用颜色
        /// </summary>
        public static List<(int Index, Color Color, string Name)> GetAllColors()
        {
            // A new list is built on every call, so callers may sort or change it without
            // affecting other callers or the shared table.
            var result = new List<(int, Color, string)>();

            // The two special indices are added first, before the numbered run, so a picker bound
            // to this list shows them at the top. Index 0 comes out as (0, black, "ByBlock").
            result.Add((0, GetColor(0), GetColorName(0)));
            // Index 256 comes out as (256, white, "ByLayer") through the early-return branch in
            // GetColor.
            result.Add((256, GetColor(256), GetColorName(256)));

            // The loop starts at 1 because 0 was already added. The finished list therefore holds
            // 257 entries, ordered 0, 256, 1, 2 … 255, with each index appearing exactly once.
            for (int i = 1; i <= 255; i++)
            {
                result.Add((i, GetColor(i), GetColorName(i)));
            }

            // Entry 7 carries the name "Default" from GetColorName. All other numbered entries
            // carry their index as text.
            return result;
        }

        /// <summary>
        /// 初始化 AutoCad 颜色表 (256 种颜色)
        /// </summary>
        private static void InitializeColorTable()
        {
            // Each line writes one key with an opaque colour, because Color.FromRgb sets alpha to
            // 255. Assigning by indexer rather than with Add means that a repeated key would
            // silently overwrite the earlier entry instead of throwing.
            colorTable[0] = Color.FromRgb(0, 0, 0);
            // Entries 1 through 9 are single standalone colours. The ten-entry groups begin at
            // index 10.
            colorTable[1] = Color.FromRgb(255, 0, 0);
            colorTable[2] = Color.FromRgb(255, 255, 0);
            colorTable[3] = Color.FromRgb(0, 255, 0);
            colorTable[4] = Color.FromRgb(0, 255, 255);
            colorTable[5] = Color.FromRgb(0, 0, 255);
            colorTable[6] = Color.FromRgb(255, 0, 255);
            colorTable[7] = Color.FromRgb(255, 255, 255);
            colorTable[8] = Color.FromRgb(65, 65, 65);
            colorTable[9] = Color.FromRgb(128, 128, 128);
            // From 10 to 249 the table runs in blocks of ten. Even entries drop one channel's
            // strength in the steps 255, 189, 129, 104 and 79, and each odd entry is a paler mix
            // of the entry before it. For example, 10 is (255, 0, 0), 11 is (255, 170, 170) and 12
            // is (189, 0, 0).
            colorTable[10] = Color.FromRgb(255, 0, 0);
            colorTable[11] = Color.FromRgb(255, 170, 170);
            colorTable[12] = Color.FromRgb(189, 0, 0);
            colorTable[13] = Color.FromRgb(189, 126, 126);
            colorTable[14] = Color.FromRgb(129, 0, 0);
            colorTable[15] = Color.FromRgb(129, 86, 86);
            colorTable[16] = Color.FromRgb(104, 0, 0);
            colorTable[17] = Color.FromRgb(104, 69, 69);
            colorTable[18] = Color.FromRgb(79, 0, 0);
            colorTable[19] = Color.FromRgb(79, 53, 53);
            // Each new block shifts the mix of channels. For example, 20 is (255, 63, 0), and its
            // darker step 22 is (189, 46, 0), with both non-zero channels scaled down together.
            colorTable[20] = Color.FromRgb(255, 63, 0);
            colorTable[21] = Color.FromRgb(255, 191, 170);
            colorTable[22] = Color.FromRgb(189, 46, 0);
            colorTable[23] = Color.FromRgb(189, 141, 126);
            colorTable[24] = Color.FromRgb(129, 31, 0);
            colorTable[25] = Color.FromRgb(129, 96, 86);
            colorTable[26] = Color.FromRgb(104, 25, 0);
            colorTable[27] = Color.FromRgb(104, 78, 69);
            colorTable[28] = Color.FromRgb(79, 19, 0);
            colorTable[29] = Color.FromRgb(79, 59, 53);
            colorTable[30] = Color.FromRgb(255, 127, 0);
            colorTable[31] = Color.FromRgb(255, 212, 170);
            colorTable[32] = Color.FromRgb(189, 94, 0);
            colorTable[33] = Color.FromRgb(189, 157, 126);
            colorTable[34] = Color.FromRgb(129, 64, 0);
            colorTable[35] = Color.FromRgb(129, 107, 86);
            colorTable[36] = Color.FromRgb(104, 52, 0);
            colorTable[37] = Color.FromRgb(104, 86, 69);
            colorTable[38] = Color.FromRgb(79, 39, 0);
            colorTable[39] = Color.FromRgb(79, 66, 53);
            colorTable[40] = Color.FromRgb(255, 191, 0);
            colorTable[41] = Color.FromRgb(255, 233, 170);
            colorTable[42] = Color.FromRgb(189, 141, 0);
            colorTable[43] = Color.FromRgb(189, 173, 126);
            colorTable[44] = Color.FromRgb(129, 96, 0);
            colorTable[45] = Color.FromRgb(129, 118, 86);
            colorTable[46] = Color.FromRgb(104, 78, 0);
            colorTable[47] = Color.FromRgb(104, 95, 69);
            colorTable[48] = Color.FromRgb(79, 59, 0);
            colorTable[49] = Color.FromRgb(79, 73, 53);
            colorTable[50] = Color.FromRgb(255, 255, 0);
            colorTable[51] = Color.FromRgb(255, 255, 170);
            colorTable[52] = Color.FromRgb(189, 189, 0);
            colorTable[53] = Color.FromRgb(189, 189, 126);
            colorTable[54] = Color.FromRgb(129, 129, 0);
            colorTable[55] = Color.FromRgb(129, 129, 86);
            colorTable[56] = Color.FromRgb(104, 104, 0);
            colorTable[57] = Color.FromRgb(104, 104, 69);
            colorTable[58] = Color.FromRgb(79, 79, 0);
            colorTable[59] = Color.FromRgb(79, 79, 53);
            colorTable[60] = Color.FromRgb(191, 255, 0);
            colorTable[61] = Color.FromRgb(233, 255, 170);
            colorTable[62] = Color.FromRgb(141, 189, 0);
            colorTable[63] = Color.FromRgb(173, 189, 126);
            colorTable[64] = Color.FromRgb(96, 129, 0);
            colorTable[65] = Color.FromRgb(118, 129, 86);
            colorTable[66] = Color.FromRgb(78, 104, 0);
            colorTable[67] = Color.FromRgb(95, 104, 69);
            colorTable[68] = Color.FromRgb(59, 79, 0);
            colorTable[69] = Color.FromRgb(73, 79, 53);
            colorTable[70] = Color.FromRgb(127, 255, 0);
            colorTable[71] = Color.FromRgb(212, 255, 170);
            colorTable[72] = Color.FromRgb(94, 189, 0);
            colorTable[73] = Color.FromRgb(157, 189, 126);
            colorTable[74] = Color.FromRgb(64, 129, 0);
            colorTable[75] = Color.FromRgb(107, 129, 86);
            colorTable[76] = Color.FromRgb(52, 104, 0);
            colorTable[77] = Color.FromRgb(86, 104, 69);
            colorTable[78] = Color.FromRgb(39, 79, 0);
            colorTable[79] = Color.FromRgb(66, 79, 53);
            colorTable[80] = Color.FromRgb(63, 255, 0);
            colorTable[81] = Color.FromRgb(191, 255, 170);
            colorTable[82] = Color.FromRgb(46, 189, 0);
            colorTable[83] = Color.FromRgb(141, 189, 126);
            colorTable[84] = Color.FromRgb(31, 129, 0);
            colorTable[85] = Color.FromRgb(96, 129, 86);
            colorTable[86] = Color.FromRgb(25, 104, 0);
            colorTable[87] = Color.FromRgb(78, 104, 69);
            colorTable[88] = Color.FromRgb(19, 79, 0);
            colorTable[89] = Color.FromRgb(59, 79, 53);
            colorTable[90] = Color.FromRgb(0, 255, 0);
            colorTable[91] = Color.FromRgb(170, 255, 170);
            colorTable[92] = Color.FromRgb(0, 189, 0);
            colorTable[93] = Color.FromRgb(126, 189, 126);
            colorTable[94] = Color.FromRgb(0, 129, 0);
            colorTable[95] = Color.FromRgb(86, 129, 86);
            colorTable[96] = Color.FromRgb(0, 104, 0);
            colorTable[97] = Color.FromRgb(69, 104, 69);
            colorTable[98] = Color.FromRgb(0, 79, 0);
            colorTable[99] = Color.FromRgb(53, 79, 53);
            colorTable[100] = Color.FromRgb(0, 255, 63);
            colorTable[101] = Color.FromRgb(170, 255, 191);
            colorTable[102] = Color.FromRgb(0, 189, 46);
            colorTable[103] = Color.FromRgb(126, 189, 141);
            colorTable[104] = Color.FromRgb(0, 129, 31);
            colorTable[105] = Color.FromRgb(86, 129, 96);
            colorTable[106] = Color.FromRgb(0, 104, 25);
            colorTable[107] = Color.FromRgb(69, 104, 78);
            colorTable[108] = Color.FromRgb(0, 79, 19);
            colorTable[109] = Color.FromRgb(53, 79, 59);
            colorTable[110] = Color.FromRgb(0, 255, 127);
            colorTable[111] = Color.FromRgb(170, 255, 212);
            colorTable[112] = Color.FromRgb(0, 189, 94);
            colorTable[113] = Color.FromRgb(126, 189, 157);
            colorTable[114] = Color.FromRgb(0, 129, 64);
            colorTable[115] = Color.FromRgb(86, 129, 107);
            colorTable[116] = Color.FromRgb(0, 104, 52);
            colorTable[117] = Color.FromRgb(69, 104, 86);
            colorTable[118] = Color.FromRgb(0, 79, 39);
            colorTable[119] = Color.FromRgb(53, 79, 66);
            colorTable[120] = Color.FromRgb(0, 255, 191);
            colorTable[121] = Color.FromRgb(170, 255, 233);
            colorTable[122] = Color.FromRgb(0, 189, 141);
            colorTable[123] = Color.FromRgb(126, 189, 173);
            colorTable[124] = Color.FromRgb(0, 129, 96);
            colorTable[125] = Color.FromRgb(86, 129, 118);
            colorTable[126] = Color.FromRgb(0, 104, 78);
            colorTable[127] = Color.FromRgb(69, 104, 95);
            colorTable[128] = Color.FromRgb(0, 79, 59);
            colorTable[129] = Color.FromRgb(53, 79, 73);
            colorTable[130] = Color.FromRgb(0, 255, 255);
            colorTable[131] = Color.FromRgb(170, 255, 255);
            colorTable[132] = Color.FromRgb(0, 189, 189);
            colorTable[133] = Color.FromRgb(126, 189, 189);
            colorTable[134] = Color.FromRgb(0, 129, 129);
            colorTable[135] = Color.FromRgb(86, 129, 129);
            colorTable[136] = Color.FromRgb(0, 104, 104);
            colorTable[137] = Color.FromRgb(69, 104, 104);
            colorTable[138] = Color.FromRgb(0, 79, 79);
            colorTable[139] = Color.FromRgb(53, 79, 79);
            colorTable[140] = Color.FromRgb(0, 191, 255);
            colorTable[141] = Color.FromRgb(170, 233, 255);
            colorTable[142] = Color.FromRgb(0, 141, 189);
            colorTable[143] = Color.FromRgb(126, 173, 189);
            colorTable[144] = Color.FromRgb(0, 96, 129);
            colorTable[145] = Color.FromRgb(86, 118, 129);
            colorTable[146] = Color.FromRgb(0, 78, 104);
            colorTable[147] = Color.FromRgb(69, 95, 104);
            colorTable[148] = Color.FromRgb(0, 59, 79);
            colorTable[149] = Color.FromRgb(53, 73, 79);
            colorTable[150] = Color.FromRgb(0, 127, 255);
            colorTable[151] = Color.FromRgb(170, 212, 255);
            colorTable[152] = Color.FromRgb(0, 94, 189);
            colorTable[153] = Color.FromRgb(126, 157, 189);
            colorTable[154] = Color.FromRgb(0, 64, 129);
            colorTable[155] = Color.FromRgb(86, 107, 129);
            colorTable[156] = Color.FromRgb(0, 52, 104);
            colorTable[157] = Color.FromRgb(69, 86, 104);
            colorTable[158] = Color.FromRgb(0, 39, 79);
            colorTable[159] = Color.FromRgb(53, 66, 79);
            colorTable[160] = Color.FromRgb(0, 63, 255);
            colorTable[161] = Color.FromRgb(170, 191, 255);
            colorTable[162] = Color.FromRgb(0, 46, 189);
            colorTable[163] = Color.FromRgb(126, 141, 189);
            colorTable[164] = Color.FromRgb(0, 31, 129);
            colorTable[165] = Color.FromRgb(86, 96, 129);
            colorTable[166] = Color.FromRgb(0, 25, 104);
            colorTable[167] = Color.FromRgb(69, 78, 104);
            colorTable[168] = Color.FromRgb(0, 19, 79);
            colorTable[169] = Color.FromRgb(53, 59, 79);
            // Some block leaders repeat earlier single entries. For example, 170 equals 5 and 10
            // equals 1, so looking up RGB values in reverse does not give a unique index.
            colorTable[170] = Color.FromRgb(0, 0, 255);
            colorTable[171] = Color.FromRgb(170, 170, 255);
            colorTable[172] = Color.FromRgb(0, 0, 189);
            colorTable[173] = Color.FromRgb(126, 126, 189);
            colorTable[174] = Color.FromRgb(0, 0, 129);
            colorTable[175] = Color.FromRgb(86, 86, 129);
            colorTable[176] = Color.FromRgb(0, 0, 104);
            colorTable[177] = Color.FromRgb(69, 69, 104);
            colorTable[178] = Color.FromRgb(0, 0, 79);
            colorTable[179] = Color.FromRgb(53, 53, 79);
            colorTable[180] = Color.FromRgb(63, 0, 255);
            colorTable[181] = Color.FromRgb(191, 170, 255);
            colorTable[182] = Color.FromRgb(46, 0, 189);
            colorTable[183] = Color.FromRgb(141, 126, 189);
            colorTable[184] = Color.FromRgb(31, 0, 129);
            colorTable[185] = Color.FromRgb(96, 86, 129);
            colorTable[186] = Color.FromRgb(25, 0, 104);
            colorTable[187] = Color.FromRgb(78, 69, 104);
            colorTable[188] = Color.FromRgb(19, 0, 79);
            colorTable[189] = Color.FromRgb(59, 53, 79);
            colorTable[190] = Color.FromRgb(127, 0, 255);
            colorTable[191] = Color.FromRgb(212, 170, 255);
            colorTable[192] = Color.FromRgb(94, 0, 189);
            colorTable[193] = Color.FromRgb(157, 126, 189);
            colorTable[194] = Color.FromRgb(64, 0, 129);
            colorTable[195] = Color.FromRgb(107, 86, 129);
            colorTable[196] = Color.FromRgb(52, 0, 104);
            colorTable[197] = Color.FromRgb(86, 69, 104);
            colorTable[198] = Color.FromRgb(39, 0, 79);
            colorTable[199] = Color.FromRgb(66, 53, 79);
            colorTable[200] = Color.FromRgb(191, 0, 255);
            colorTable[201] = Color.FromRgb(233, 170, 255);
            colorTable[202] = Color.FromRgb(141, 0, 189);
            colorTable[203] = Color.FromRgb(173, 126, 189);
            colorTable[204] = Color.FromRgb(96, 0, 129);
            colorTable[205] = Color.FromRgb(118, 86, 129);
            colorTable[206] = Color.FromRgb(78, 0, 104);
            colorTable[207] = Color.FromRgb(95, 69, 104);
            colorTable[208] = Color.FromRgb(59, 0, 79);
            colorTable[209] = Color.FromRgb(73, 53, 79);
            colorTable[210] = Color.FromRgb(255, 0, 255);
            colorTable[211] = Color.FromRgb(255, 170, 255);
            colorTable[212] = Color.FromRgb(189, 0, 189);
            colorTable[213] = Color.FromRgb(189, 126, 189);
            colorTable[214] = Color.FromRgb(129, 0, 129);
            colorTable[215] = Color.FromRgb(129, 86, 129);
            colorTable[216] = Color.FromRgb(104, 0, 104);
            colorTable[217] = Color.FromRgb(104, 69, 104);
            colorTable[218] = Color.FromRgb(79, 0, 79);
            colorTable[219] = Color.FromRgb(79, 53, 79);
            colorTable[220] = Color.FromRgb(255, 0, 191);
            colorTable[221] = Color.FromRgb(255, 170, 233);
            colorTable[222] = Color.FromRgb(189, 0, 141);
            colorTable[223] = Color.FromRgb(189, 126, 173);
            colorTable[224] = Color.FromRgb(129, 0, 96);
            colorTable[225] = Color.FromRgb(129, 86, 118);
            colorTable[226] = Color.FromRgb(104, 0, 78);
            colorTable[227] = Color.FromRgb(104, 69, 95);
            colorTable[228] = Color.FromRgb(79, 0, 59);
            colorTable[229] = Color.FromRgb(79, 53, 73);
            colorTable[230] = Color.FromRgb(255, 0, 127);
            colorTable[231] = Color.FromRgb(255, 170, 212);
            colorTable[232] = Color.FromRgb(189, 0, 94);
            colorTable[233] = Color.FromRgb(189, 126, 157);
            colorTable[234] = Color.FromRgb(129, 0, 64);
            colorTable[235] = Color.FromRgb(129, 86, 107);
            colorTable[236] = Color.FromRgb(104, 0, 52);
            colorTable[237] = Color.FromRgb(104, 69, 86);
            colorTable[238] = Color.FromRgb(79, 0, 39);
            colorTable[239] = Color.FromRgb(79, 53, 66);
            colorTable[240] = Color.FromRgb(255, 0, 63);
            colorTable[241] = Color.FromRgb(255, 170, 191);
            colorTable[242] = Color.FromRgb(189, 0, 46);
            colorTable[243] = Color.FromRgb(189, 126, 141);
            colorTable[244] = Color.FromRgb(129, 0, 31);
            colorTable[245] = Color.FromRgb(129, 86, 96);
            colorTable[246] = Color.FromRgb(104, 0, 25);
            colorTable[247] = Color.FromRgb(104, 69, 78);
            colorTable[248] = Color.FromRgb(79, 0, 19);
            colorTable[249] = Color.FromRgb(79, 53, 59);
            // Entries 250 through 255 have equal red, green and blue values, so they form a run of
            // greys that gets lighter with each index.
            colorTable[250] = Color.FromRgb(51, 51, 51);
            colorTable[251] = Color.FromRgb(80, 80, 80);
            colorTable[252] = Color.FromRgb(105, 105, 105);
            colorTable[253] = Color.FromRgb(130, 130, 130);
            colorTable[254] = Color.FromRgb(190, 190, 190);
            // This is the last key. With it, keys 0 through 255 are all present, and that is the
            // range GetColor accepts before its lookup.
            colorTable[255] = Color.FromRgb(255, 255, 255);
        }
    }
}
