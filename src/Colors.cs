/*
 * Builds colors from packed integers: Argb keeps all 32 bits, reinterpreted as a signed int, while
 * Rgb ORs in 0xFF alpha so the result is always opaque.
 */
using System.Diagnostics.Contracts;
using System.Drawing;

namespace DaxscillaEditor
{
    public static class Colors
    {
        [Pure]
        public static Color Argb(uint argb)
        {
            return Color.FromArgb(unchecked((int)argb));
        }

        [Pure]
        public static Color Rgb(int rgb)
        {
            return Color.FromArgb(unchecked((int)(0xFF000000 | rgb)));
        }
    }
}
