using System.Drawing;
using System.Windows.Forms;

namespace DaxscillaEditor.PopupControl
{
    /// <summary>
    /// Scale of a surface relative to 96 DPI, per axis: 1.0 at 96 DPI, 1.5 at 144 DPI.
    /// </summary>
    public static class DpiHelper
    {
        public static SizeF GetDpiScaleFactor(Graphics g)
        {
            return new SizeF(g.DpiX / 96f, g.DpiY / 96f);
        }

        public static SizeF GetDpiScaleFactor(Control c)
        {
            using (var g = c.CreateGraphics())
            {
                return GetDpiScaleFactor(g);
            }
        }
    }
}
