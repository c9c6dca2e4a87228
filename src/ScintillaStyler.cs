/*
 * Pushes a ScintillaTheme onto a Scintilla control. Both public methods set the Default style
 * first, call StyleClearAll so every style starts as a copy of it, then layer the remaining theme
 * settings. ApplyCustom does that layering twice, base then custom, so a non-null custom value
 * wins and a null one falls back to the base. Popup colors and the URL hotspot are handled only
 * when the control is a Daxscilla.
 */
using ScintillaNET;
using System.Drawing;
using System.Windows.Forms;

namespace DaxscillaEditor
{
    public static class ScintillaStyler
    {
        /// <summary>
        /// Layers custom on top of baseTheme. The Default style that seeds StyleClearAll is the
        /// base theme's with the custom Default's non-null members on top, since the per-item loop
        /// skips Style.Default.
        /// </summary>
        public static void ApplyCustom(this ScintillaBase scintilla, ScintillaTheme baseTheme, ScintillaTheme custom)
        {
            // Paired with UnlockRefresh at the end; every style change in between happens while
            // refresh is locked.
            scintilla.LockRefresh();
            // With no base Default, StyleResetDefault returns Default to Scintilla's built-in
            // values, so a previous theme's Default does not carry over.
            if (baseTheme.ItemStyles.TryGetValue(Style.Default, out var baseStyle))
                InternalApplyStyle(scintilla, Style.Default, baseStyle);
            else
                scintilla.StyleResetDefault();
            // Custom Default members are written over the base Default before StyleClearAll, so
            // the merged Default is what gets copied.
            if (custom.ItemStyles.TryGetValue(Style.Default, out var customStyle))
                InternalApplyStyle(scintilla, Style.Default, customStyle);

            // Copies Default into every style; it must follow the final Default and precede all
            // other style writes, which it would otherwise overwrite.
            scintilla.StyleClearAll();

            // Base first, custom second: only non-null members are written, so the later call
            // overrides just what the custom theme sets.
            InternalApplyStyle(scintilla, baseTheme);
            InternalApplyStyle(scintilla, custom);
            scintilla.UnlockRefresh();
        }

        /// <summary>
        /// Copies one TextItemStyle onto one Scintilla style member by member; null members, and an
        /// empty or null Font, leave the current value in place.
        /// </summary>
        private static void InternalApplyStyle(ScintillaBase scintilla, int item, TextItemStyle style)
        {
            if (style.BackColor != null)
                scintilla.Styles[item].BackColor = style.BackColor.Value;
            if (style.Bold != null)
                scintilla.Styles[item].Bold = style.Bold.Value;
            if (style.FillLine != null)
                scintilla.Styles[item].FillLine = style.FillLine.Value;
            if (!string.IsNullOrEmpty(style.Font))
                scintilla.Styles[item].Font = style.Font; //Will not work if it is null or empty
            if (style.ForeColor != null)
                scintilla.Styles[item].ForeColor = style.ForeColor.Value;
            if (style.Italic != null)
                scintilla.Styles[item].Italic = style.Italic.Value;
            // If both Size and SizeF are set, SizeF is written second and is the size that
            // remains.
            if (style.Size != null)
                scintilla.Styles[item].Size = style.Size.Value;
            if (style.SizeF != null)
                scintilla.Styles[item].SizeF = style.SizeF.Value;
            if (style.Underline != null)
                scintilla.Styles[item].Underline = style.Underline.Value;
            // Weight is written after Bold, so when both are set Weight decides the final weight.
            if (style.Weight != null)
                scintilla.Styles[item].Weight = style.Weight.Value;
        }

        /// <summary>
        /// Applies everything in a theme except the Default style, which callers handle before
        /// StyleClearAll.
        /// </summary>
        private static void InternalApplyStyle(ScintillaBase scintilla, ScintillaTheme theme)
        {
            if (scintilla is Daxscilla dscintilla)
            {
                // StyleClearAll copied Default's hotspot flag over the URL style set in Initialize;
                // Ctrl+click on a URL needs it back.
                dscintilla.Styles[(int)DaxStyle.Url].Hotspot = true;

                // Pattern match: with any other popup type the autocomplete colors are skipped.
                if (dscintilla.AutoCompleteManager.Popup is PopupControl.AutoCompletePopup popup)
                {
                    if (theme.AutoCompleteBackColor != null)
                        popup.BackColor = theme.AutoCompleteBackColor.Value;

                    if (theme.AutoCompleteForeColor != null)
                        popup.ForeColor = theme.AutoCompleteForeColor.Value;

                    if (theme.AutoCompleteHighlightColor != null)
                        popup.HighlightColor = theme.AutoCompleteHighlightColor.Value;

                    if (theme.AutoCompleteHighlightTextColor != null)
                        popup.HighlightTextColor = theme.AutoCompleteHighlightTextColor.Value;
                }

                // No calltip popup yet means the calltip colors are skipped for this call.
                var calltipPopup = dscintilla.CalltipManager.Popup;
                if (calltipPopup != null)
                {
                    if (theme.CalltipBackColor != null)
                        calltipPopup.BackColor = theme.CalltipBackColor.Value;

                    if (theme.CalltipForeColor != null)
                        calltipPopup.ForeColor = theme.CalltipForeColor.Value;

                    if (theme.CalltipUrlColor != null)
                        calltipPopup.UrlColor = theme.CalltipUrlColor.Value;

                    if (theme.CalltipDescriptionColor != null)
                        calltipPopup.DescriptionTextColor = theme.CalltipDescriptionColor.Value;

                    if (theme.CalltipHighlightColor != null)
                        calltipPopup.HighlightColor = theme.CalltipHighlightColor.Value;
                }
            }

            if (theme.CaretForeColor != null)
                scintilla.CaretForeColor = theme.CaretForeColor.Value;

            // The true flag enables the custom selection background.
            if (theme.SelectionBackColor != null)
                scintilla.SetSelectionBackColor(true, theme.SelectionBackColor.Value);

            if (theme.TooltipBackColor != null)
                scintilla.TooltipBackColor = theme.TooltipBackColor.Value;

            if (theme.TooltipErrorBackColor != null)
                scintilla.TooltipErrorBackColor = theme.TooltipErrorBackColor.Value;

            if (theme.TooltipForeColor != null)
                scintilla.TooltipForeColor = theme.TooltipForeColor.Value;

            if (theme.TooltipTitleColor != null)
                scintilla.TooltipTitleColor = theme.TooltipTitleColor.Value;

            // Written after StyleClearAll so the line-number margin keeps these colors; the
            // ItemStyles loop below can still override Style.LineNumber.
            if (theme.LineNumbersBackColor != null)
                scintilla.Styles[Style.LineNumber].BackColor = theme.LineNumbersBackColor.Value;

            if (theme.LineNumbersForeColor != null)
                scintilla.Styles[Style.LineNumber].ForeColor = theme.LineNumbersForeColor.Value;

            if (theme.FoldMarginBackColor != null)
            {
                // The same color for margin and highlight gives one flat margin color.
                scintilla.SetFoldMarginColor(true, theme.FoldMarginBackColor.Value);
                scintilla.SetFoldMarginHighlightColor(true, theme.FoldMarginBackColor.Value);
            }

            // Inclusive range over the fold marker numbers from Marker.FolderEnd to
            // Marker.FolderOpen; the theme's fore color goes to each marker's back color and its
            // back color to the fore color.
            for (int i = Marker.FolderEnd; i <= Marker.FolderOpen; i++)
            {
                if (theme.FoldingMarkerForeColor.HasValue)
                    scintilla.Markers[i].SetBackColor(theme.FoldingMarkerForeColor.Value);

                if (theme.FoldingMarkerBackColor.HasValue)
                    scintilla.Markers[i].SetForeColor(theme.FoldingMarkerBackColor.Value);
            }

            // Default is skipped here because it was already applied before StyleClearAll.
            foreach (var item in theme.ItemStyles)
            {
                if (item.Key != Style.Default)
                    InternalApplyStyle(scintilla, item.Key, item.Value);

            }

            // The TextIndicator key cast to int is the Scintilla indicator number; each member is
            // optional.
            foreach (var item in theme.IndicatorStyles)
            {
                int indi = (int)item.Key;
                var style = item.Value;

                if (style.Alpha != null)
                    scintilla.Indicators[indi].Alpha = style.Alpha.Value;

                if (style.ForeColor != null)
                    scintilla.Indicators[indi].ForeColor = style.ForeColor.Value;

                if (style.HoverForeColor != null)
                    scintilla.Indicators[indi].HoverForeColor = style.HoverForeColor.Value;

                if (style.OutlineAlpha != null)
                    scintilla.Indicators[indi].OutlineAlpha = style.OutlineAlpha.Value;

                if (style.Style != null)
                    scintilla.Indicators[indi].Style = style.Style.Value;

                if (style.Under != null)
                    scintilla.Indicators[indi].Under = style.Under.Value;
            }

        }

        /// <summary>
        /// Single-theme version of ApplyCustom: a missing Default resets to built-in values, then
        /// StyleClearAll, then the rest.
        /// </summary>
        public static void ApplyStyle(this ScintillaBase scintilla, ScintillaTheme theme)
        {
            scintilla.LockRefresh();
            if (theme.ItemStyles.TryGetValue(Style.Default, out var baseStyle))
                InternalApplyStyle(scintilla, Style.Default, baseStyle);
            else
                scintilla.StyleResetDefault();

            scintilla.StyleClearAll();

            InternalApplyStyle(scintilla, theme);
            scintilla.UnlockRefresh();
        }
    }
}
