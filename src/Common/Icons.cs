/*
 * Routes every icon accessor through one helper that allocates a new 24-by-24 bitmap on each call,
 * so no two accessors or calls return the same object.
 */
using System.Drawing;

namespace Common
{
    /// <summary>
    /// Component icons. The artwork is not part of the sources: each icon is a blank 24x24 placeholder.
    /// </summary>
    internal static class Icons
    {
        /// <summary>
        /// A Bitmap built from width and height alone uses 32-bit ARGB with every pixel zero, so it
        /// is fully transparent. Nothing is cached: each caller owns the bitmap it receives, and
        /// drawing on it changes no other icon.
        /// </summary>
        private static Bitmap Blank() => new Bitmap(24, 24);

        public static Bitmap Icon01() => Blank();
        public static Bitmap Icon01Alt() => Blank();
        public static Bitmap Icon02() => Blank();
        public static Bitmap Icon02Alt() => Blank();
        public static Bitmap Icon03() => Blank();
        public static Bitmap Icon03Alt() => Blank();
        public static Bitmap Icon04() => Blank();
        public static Bitmap Icon04Alt() => Blank();
        public static Bitmap Icon05() => Blank();
        public static Bitmap Icon05Alt() => Blank();
        public static Bitmap Icon06Alt() => Blank();
        public static Bitmap Icon07() => Blank();
        public static Bitmap Icon07Alt() => Blank();
        public static Bitmap Icon08() => Blank();
        public static Bitmap Icon08Alt() => Blank();
        public static Bitmap Icon09Alt() => Blank();
        public static Bitmap Icon10() => Blank();
        public static Bitmap Icon10Alt() => Blank();
        public static Bitmap Icon11() => Blank();
        public static Bitmap Icon11Alt() => Blank();
        public static Bitmap Icon12() => Blank();
        public static Bitmap Icon12Alt() => Blank();
        public static Bitmap Icon13() => Blank();
        public static Bitmap Icon13Alt() => Blank();
        public static Bitmap Icon14() => Blank();
        public static Bitmap Icon14Alt() => Blank();
    }
}
