// Stand-in for WPF's System.Windows.Media (PresentationCore, which does not run here): the
// Color struct and the one named color this project uses.
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color Gray => Color.FromArgb(0xFF, 0x80, 0x80, 0x80);
    }
}
