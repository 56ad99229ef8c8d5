// Stand-in for AutoCAD's .NET API: Autodesk.AutoCAD.Colors (true colours; written to drawings as "#RRGGBB").
using System.Globalization;

namespace Autodesk.AutoCAD.Colors
{
    public sealed class Color
    {
        readonly System.Drawing.Color value;

        Color(System.Drawing.Color value, bool byLayer) { this.value = value; IsByLayer = byLayer; }

        /// <summary>The colour an entity has when none was set: it follows its layer.</summary>
        public static Color ByLayer { get; } = new Color(System.Drawing.Color.White, true);

        public static Color FromColor(System.Drawing.Color color) => new Color(System.Drawing.Color.FromArgb(color.R, color.G, color.B), false);
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(System.Drawing.Color.FromArgb(red, green, blue), false);

        public bool IsByLayer { get; }
        public System.Drawing.Color ColorValue => value;
        public byte Red => value.R;
        public byte Green => value.G;
        public byte Blue => value.B;

        public override string ToString() => IsByLayer ? "BYLAYER" : "#" + value.R.ToString("X2") + value.G.ToString("X2") + value.B.ToString("X2");
        public override bool Equals(object obj) => obj is Color c && c.IsByLayer == IsByLayer && c.value.ToArgb() == value.ToArgb();
        public override int GetHashCode() => value.ToArgb();

        /// <summary>Reads "#RRGGBB"; null or empty gives null (by layer).</summary>
        internal static Color Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string h = text.TrimStart('#');
            if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                throw new Runtime.Exception(Runtime.ErrorStatus.BadDwgHeader, "bad colour " + text);
            return FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }
}
