/*
 * Fixed palette of RGB colours: general UI colours for text, surfaces and ok, warning and bad
 * states, followed by colours named after chart measurements.
 */
using System.Drawing;

namespace Prideto.Diagnostics
{
    /// <summary>Colour palette shared by the UI.</summary>
    internal static class Theme
    {
        public static readonly Color Brand = Color.FromArgb(15, 151, 155);
        /// <summary>
        /// Chart draws its gridlines in this colour at alpha 24, which gives a faint line.
        /// </summary>
        public static readonly Color Text = Color.FromArgb(7, 39, 45);
        public static readonly Color Muted = Color.FromArgb(83, 117, 123);
        /// <summary>
        /// Chart uses Surface as its background colour.
        /// </summary>
        public static readonly Color Surface = Color.FromArgb(248, 255, 254);
        public static readonly Color Background = Color.FromArgb(238, 248, 247);
        public static readonly Color Ok = Color.FromArgb(19, 128, 74);
        public static readonly Color Warn = Color.FromArgb(165, 101, 10);
        public static readonly Color Bad = Color.FromArgb(176, 50, 42);

        public static readonly Color CpuTemp = Color.FromArgb(228, 87, 46);
        public static readonly Color GpuTemp = Color.FromArgb(123, 97, 255);
        public static readonly Color Load = Color.FromArgb(22, 200, 186);
        public static readonly Color Clock = Color.FromArgb(15, 111, 209);
        public static readonly Color Score = Color.FromArgb(230, 150, 20);
    }
}
