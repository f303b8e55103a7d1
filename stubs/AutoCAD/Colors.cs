// Stand-in for AutoCAD's managed API: Autodesk.AutoCAD.Colors (ACI and true colours). Written
// from what the plug-ins call; see README.
namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// Three members numbered from 0 here; AutoCAD's ColorMethod also has ByBlock, ByPen,
    /// Foreground, None and others, with values from 192.
    /// </summary>
    public enum ColorMethod
    {
        ByAci,
        ByColor,
        ByLayer
    }

    public sealed class Color
    {
        Color(ColorMethod method, int value) { ColorMethod = method; Value = value; }

        public ColorMethod ColorMethod { get; }

        /// <summary>The ACI number, or 0xRRGGBB for a true colour.</summary>
        internal int Value { get; }

        internal static Color ByLayer { get { return new Color(ColorMethod.ByLayer, 256); } }

        public static Color FromColorIndex(ColorMethod method, short index) { return new Color(method, index); }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(ColorMethod.ByColor, (red << 16) | (green << 8) | blue);
        }

        internal static Color FromTrueColor(int rgb) { return new Color(ColorMethod.ByColor, rgb & 0xFFFFFF); }

        public static bool operator ==(Color a, Color b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return ReferenceEquals(a, b);
            return a.ColorMethod == b.ColorMethod && a.Value == b.Value;
        }

        public static bool operator !=(Color a, Color b) { return !(a == b); }

        public override bool Equals(object obj) { return this == (obj as Color); }

        public override int GetHashCode() { return ((int)ColorMethod << 24) ^ Value; }
    }
}
