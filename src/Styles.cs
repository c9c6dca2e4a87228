using ScintillaNET;
using System.Drawing;

namespace DaxscillaEditor
{
    /// <summary>
    /// Look of one style number in a theme. A null member leaves the editor's value unchanged, so a
    /// theme can override single attributes.
    /// </summary>
    public class TextItemStyle
    {
        public Color? ForeColor { get; set; }
        public Color? BackColor { get; set; }
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public bool? Underline { get; set; }
        public bool? FillLine { get; set; }
        public string Font { get; set; }
        public int? Size { get; set; }
        /// <summary>
        /// Applied after Size, so it wins when both are set.
        /// </summary>
        public float? SizeF { get; set; }
        public int? Weight { get; set; }
    }

    /// <summary>
    /// Look of one indicator in a theme; null members are left unchanged.
    /// </summary>
    public class TextIndicatorStyle
    {
        public IndicatorStyle? Style { get; set; }
        public Color? ForeColor { get; set; }
        public Color? HoverForeColor { get; set; }
        public int? Alpha { get; set; }
        public int? OutlineAlpha { get; set; }
        public bool? Under { get; set; }
    }
}
