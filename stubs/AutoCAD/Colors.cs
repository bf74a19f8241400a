// Stands in for the CAD host's .NET API (Autodesk.AutoCAD.Colors): entity colours by index, layer,
// block or true colour, and transparency.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByBlock = 0xC0, ByLayer = 0xC1, ByColor = 0xC2, ByAci = 0xC3, Foreground = 0xC5, None = 0xC8 }

    public sealed class Color
    {
        private Color(ColorMethod method, short index, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        /// <summary>
        /// Every index-based colour here reports Red, Green and Blue of 255 whatever the index,
        /// while the host's Color gives the palette colour of an ACI index.
        /// </summary>
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => colorMethod switch
        {
            ColorMethod.ByLayer => new Color(colorMethod, 256, 255, 255, 255),
            ColorMethod.ByBlock => new Color(colorMethod, 0, 255, 255, 255),
            _ => new Color(colorMethod, colorIndex, 255, 255, 255),
        };

        public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, 0, red, green, blue);
        public static Color FromColor(System.Drawing.Color color) => FromRgb(color.R, color.G, color.B);

        /// <summary>Any colour value with R, G and B bytes (the callers pass WPF colours too).</summary>
        public static Color FromColor<T>(T color) where T : struct
        {
            byte Part(string name) => (byte)typeof(T).GetProperty(name).GetValue(color);
            return FromRgb(Part("R"), Part("G"), Part("B"));
        }
        public override string ToString() => ColorMethod switch
        {
            ColorMethod.ByLayer => "ByLayer", ColorMethod.ByBlock => "ByBlock", ColorMethod.ByColor => $"{Red},{Green},{Blue}", _ => ColorIndex.ToString(),
        };
        public override bool Equals(object obj) => obj is Color c && c.ColorMethod == ColorMethod && c.ColorIndex == ColorIndex && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, Red, Green, Blue);
    }

    public struct Transparency
    {
        private readonly byte _alpha;
        public Transparency(byte alpha) { _alpha = alpha; }
        public byte Alpha => _alpha;
    }
}
