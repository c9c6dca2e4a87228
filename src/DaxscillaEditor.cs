/*
 * Describes an editor color theme as nullable settings plus per-style and per-indicator
 * dictionaries, provides two built-in themes, and converts themes to and from JSON.
 * ScintillaStyler applies only non-null values, so a theme can hold just the settings it overrides
 * and be layered over a base theme with ApplyCustom. Serialize drops nulls, so saved JSON keeps
 * only what was set. Deserialize leaves members missing from the JSON as null, or, for the two
 * dictionaries, as the empty instances from their initializers. The built-in themes key ItemStyles
 * by ScintillaNET style numbers and by DaxStyle values cast to int.
 */
using Newtonsoft.Json;
using ScintillaNET;
using System.Collections.Generic;
using System.Drawing;
using Color = System.Drawing.Color;

namespace DaxscillaEditor
{
    public class ScintillaTheme
    {
        #region Margins and Folding
        /// <summary>
        /// Applied as the back color, through SetBackColor, of each marker from Marker.FolderEnd
        /// through Marker.FolderOpen; null leaves those markers unchanged.
        /// </summary>
        public Color? FoldingMarkerForeColor { get; set; }
        /// <summary>
        /// Written to the same fold markers' fore color through SetForeColor, so this value and
        /// FoldingMarkerForeColor land on opposite marker properties from their names.
        /// </summary>
        public Color? FoldingMarkerBackColor { get; set; }

        /// <summary>
        /// Line-number colors are written to the Style.LineNumber style after StyleClearAll, so
        /// they survive it; an ItemStyles entry for Style.LineNumber is applied later still and
        /// takes precedence.
        /// </summary>
        public Color? LineNumbersBackColor { get; set; }
        public Color? LineNumbersForeColor { get; set; }

        /// <summary>
        /// Passed as both the fold margin color and its highlight color, so the margin shows one
        /// flat color rather than two alternating ones.
        /// </summary>
        public Color? FoldMarginBackColor { get; set; }
        #endregion

        #region Calltip
        /// <summary>
        /// Calltip colors reach only a Daxscilla control whose CalltipManager has a non-null popup;
        /// on any other ScintillaBase they are ignored.
        /// </summary>
        public Color? CalltipBackColor { get; set; }
        public Color? CalltipForeColor { get; set; }
        /// <summary>
        /// Assigned to the calltip popup's HighlightColor.
        /// </summary>
        public Color? CalltipHighlightColor { get; set; }
        /// <summary>
        /// Mapped to the popup's UrlColor, while CalltipDescriptionColor goes to its
        /// DescriptionTextColor.
        /// </summary>
        public Color? CalltipUrlColor { get; set; }
        public Color? CalltipDescriptionColor { get; set; }

        /// <summary>
        /// Tooltip colors are set directly on the ScintillaBase, so unlike the calltip and
        /// autocomplete colors they take effect on any control, not only on a Daxscilla.
        /// </summary>
        public Color? TooltipBackColor { get; set; }
        public Color? TooltipErrorBackColor { get; set; }
        public Color? TooltipTitleColor { get; set; }
        public Color? TooltipForeColor { get; set; }
        #endregion

        #region AutoComplete
        /// <summary>
        /// Autocomplete colors apply only when the control is a Daxscilla whose autocomplete popup
        /// is a PopupControl.AutoCompletePopup; any other popup type keeps its own colors.
        /// </summary>
        public Color? AutoCompleteBackColor { get; set; }
        public Color? AutoCompleteForeColor { get; set; }
        /// <summary>
        /// Mapped to the popup's HighlightColor and HighlightTextColor respectively, the colors of
        /// the selected row.
        /// </summary>
        public Color? AutoCompleteHighlightColor { get; set; }
        public Color? AutoCompleteHighlightTextColor { get; set; }
        #endregion

        #region Misc
        /// <summary>
        /// Assigned to the control's CaretForeColor; null leaves the current caret color.
        /// </summary>
        public Color? CaretForeColor { get; set; }
        /// <summary>
        /// Applied through SetSelectionBackColor with the flag true, which turns the custom
        /// selection color on.
        /// </summary>
        public Color? SelectionBackColor { get; set; }
        #endregion

        /// <summary>
        /// Keyed by Scintilla style number. The Style.Default entry is applied before
        /// StyleClearAll, so it seeds every other style. All other entries are applied afterwards
        /// over that copy, each changing only its non-null members.
        /// </summary>
        public Dictionary<int, TextItemStyle> ItemStyles { get; set; } = new Dictionary<int, TextItemStyle>();

        /// <summary>
        /// Each key is cast to int and used as the Scintilla indicator number; an indicator not
        /// listed here keeps its current settings.
        /// </summary>
        public Dictionary<TextIndicator, TextIndicatorStyle> IndicatorStyles { get; set; } = new Dictionary<TextIndicator, TextIndicatorStyle>();

        /// <summary>
        /// Built once and returned as the same instance on every access, so changes to it or to its
        /// dictionaries are seen by every later user of DefaultLight. Its Default entry fixes font
        /// and size, and the other entries mostly set fore colors over that. Bracket and the
        /// column, table and measure reference entries reuse the Default fore color, so they show
        /// like plain text.
        /// </summary>
        public static ScintillaTheme DefaultLight { get; } = new ScintillaTheme()
        {
            FoldingMarkerForeColor = SystemColors.ControlDark,
            FoldingMarkerBackColor = SystemColors.ControlLightLight,

            FoldMarginBackColor = Colors.Rgb(15790320),
            LineNumbersBackColor = Colors.Rgb(14737632),
            LineNumbersForeColor = Colors.Rgb(6307984),

            CalltipBackColor = SystemColors.Info,
            CalltipForeColor = SystemColors.InfoText,
            CalltipHighlightColor = Color.Black,
            CalltipUrlColor = Colors.Rgb(255),
            CalltipDescriptionColor = Colors.Rgb(4608100),

            TooltipBackColor = Color.FromArgb(248, 243, 253),
            TooltipForeColor = Color.FromArgb(70, 80, 100),
            TooltipTitleColor = Color.Black,
            TooltipErrorBackColor = Color.FromArgb(255, 220, 226),

            AutoCompleteBackColor = Colors.Rgb(16777215),
            AutoCompleteForeColor = SystemColors.ControlText,
            AutoCompleteHighlightColor = SystemColors.Highlight,
            AutoCompleteHighlightTextColor = SystemColors.HighlightText,

            CaretForeColor = Colors.Rgb(0),
            SelectionBackColor = Colors.Rgb(12632256),

            ItemStyles = new Dictionary<int, TextItemStyle>
            {
                {
                    Style.Default, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(3355443),
                        BackColor = Colors.Rgb(16777215),
                        Font = "Consolas",
                        Size = 10
                    }
                },

                {
                    (int)DaxStyle.Keyword, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(219850)
                    }
                },

                {
                    (int)DaxStyle.Function, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(219850)
                    }
                },

                {
                    (int)DaxStyle.Variable, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(4829359)
                    }
                },

                {
                    (int)DaxStyle.Bracket, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(3355443)
                    }
                },

                {
                    (int)DaxStyle.ColumnRef, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(3355443)
                    }
                },

                {
                    (int)DaxStyle.TableRef, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(3355443)
                    }
                },

                {
                    (int)DaxStyle.MeasureRef, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(3355443)
                    }
                },

                {
                    (int)DaxStyle.Comment, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(3776571)
                    }
                },

                {
                    (int)DaxStyle.String, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(14233892)
                    }
                },

                {
                    (int)DaxStyle.Property, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(15630104)
                    }
                },

                {
                    (int)DaxStyle.Literal, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(9781256)
                    }
                },

                {
                   (int)DaxStyle.Watermark, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(8421504)
                    }
                },

                {
                  (int)DaxStyle.Url, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(255),
                        Underline = true
                    }
                },

                {
                   Style.BraceLight, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(0),
                        Bold = true
                    }
                },

                {
                    Style.BraceBad, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(16711680),
                        Bold = true
                    }
                }
            },

            IndicatorStyles = new Dictionary<TextIndicator, TextIndicatorStyle>
            {
                {
                    TextIndicator.Error, new TextIndicatorStyle
                    {
                        Style = IndicatorStyle.Squiggle,
                        ForeColor = Colors.Rgb(16711680)
                    }
                },

                {
                    TextIndicator.Warning, new TextIndicatorStyle
                    {
                        Style = IndicatorStyle.Squiggle,
                        ForeColor = Colors.Rgb(16753920)
                    }
                },

                {
                    TextIndicator.Refactor, new TextIndicatorStyle
                    {
                        Style = IndicatorStyle.RoundBox,
                        ForeColor = Colors.Rgb(10824234)
                    }
                },

                {
                    TextIndicator.Highlight, new TextIndicatorStyle
                    {
                        Style = IndicatorStyle.StraightBox,
                        ForeColor = Colors.Rgb(16776960)
                    }
                }
            }
        };

        /// <summary>
        /// Same layout as DefaultLight and likewise a single shared instance, but every color comes
        /// from Colors.Rgb rather than SystemColors. Bracket and the column, table and measure
        /// reference entries share one fore color that differs from the Default fore color.
        /// </summary>
        public static ScintillaTheme DefaultDark { get; } = new ScintillaTheme()
        {
            FoldingMarkerForeColor = Colors.Rgb(14474460),
            FoldingMarkerBackColor = Colors.Rgb(2500134),

            FoldMarginBackColor = Colors.Rgb(2500134),
            LineNumbersBackColor = Colors.Rgb(3158064),
            LineNumbersForeColor = Colors.Rgb(2855087),

            CalltipBackColor = Colors.Rgb(4342341),
            CalltipForeColor = Colors.Rgb(14474460),
            CalltipHighlightColor = Colors.Rgb(15461355),
            CalltipUrlColor = Colors.Rgb(5676246),
            CalltipDescriptionColor = Colors.Rgb(12629153),

            TooltipBackColor = Colors.Rgb(4342341),
            TooltipForeColor = Colors.Rgb(11908533),
            TooltipTitleColor = Colors.Rgb(15461355),
            TooltipErrorBackColor = Colors.Rgb(5256501),

            AutoCompleteBackColor = Colors.Rgb(2500134),
            AutoCompleteForeColor = Colors.Rgb(14474460),
            AutoCompleteHighlightColor = Colors.Rgb(31436),
            AutoCompleteHighlightTextColor = Colors.Rgb(16777215),

            CaretForeColor = Colors.Rgb(16777215),
            SelectionBackColor = Colors.Rgb(2510712),

            ItemStyles = new Dictionary<int, TextItemStyle>
            {
                {
                    Style.Default, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(16777215),
                        BackColor = Colors.Rgb(1973790),
                        Font = "Consolas",
                        Size = 10
                    }
                },

                {
                    (int)DaxStyle.Keyword, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(38399)
                    }
                },

                {
                    (int)DaxStyle.Function, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(38399)
                    }
                },

                {
                    (int)DaxStyle.Variable, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(4516071)
                    }
                },

                {
                    (int)DaxStyle.Bracket, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(11579568)
                    }
                },

                {
                    (int)DaxStyle.ColumnRef, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(11579568)
                    }
                },

                {
                    (int)DaxStyle.TableRef, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(11579568)
                    }
                },

                {
                    (int)DaxStyle.MeasureRef, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(11579568)
                    }
                },

                {
                    (int)DaxStyle.Comment, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(8832371)
                    }
                },

                {
                    (int)DaxStyle.String, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(14962244)
                    }
                },

                {
                    (int)DaxStyle.Property, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(15630104)
                    }
                },

                {
                    (int)DaxStyle.Literal, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(11894792)
                    }
                },

                {
                   (int)DaxStyle.Watermark, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(6513507)
                    }
                },

                {
                  (int)DaxStyle.Url, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(5676246),
                        Underline = true
                    }
                },

                {
                   Style.BraceLight, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(16777215),
                        Bold = true
                    }
                },

                {
                    Style.BraceBad, new TextItemStyle
                    {
                        ForeColor = Colors.Rgb(16744576),
                        Bold = true
                    }
                }
            },

            IndicatorStyles = new Dictionary<TextIndicator, TextIndicatorStyle>
            {
                {
                    TextIndicator.Error, new TextIndicatorStyle
                    {
                        Style = IndicatorStyle.Squiggle,
                        ForeColor = Colors.Rgb(16711680)
                    }
                },

                {
                    TextIndicator.Warning, new TextIndicatorStyle
                    {
                        Style = IndicatorStyle.Squiggle,
                        ForeColor = Colors.Rgb(16753920)
                    }
                },

                {
                    TextIndicator.Refactor, new TextIndicatorStyle
                    {
                        Style = IndicatorStyle.RoundBox,
                        ForeColor = Colors.Rgb(10824234)
                    }
                },

                {
                    TextIndicator.Highlight, new TextIndicatorStyle
                    {
                        Style = IndicatorStyle.StraightBox,
                        ForeColor = Colors.Rgb(10824234)
                    }
                }
            }
        };
    }

    /// <summary>
    /// JSON conversion for themes, built on Newtonsoft.Json defaults except for null handling on
    /// output.
    /// </summary>
    public static class ScintillaThemeSerializer
    {
        public static string Serialize(this ScintillaTheme theme)
        {
            // Indented output with null members omitted, so unset colors and style members leave
            // no key; a theme read back gets null for them, which ScintillaStyler treats as
            // unchanged.
            return JsonConvert.SerializeObject(theme, Formatting.Indented, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Not an extension method, unlike Serialize; call it as
        /// ScintillaThemeSerializer.Deserialize(json).
        /// </summary>
        public static ScintillaTheme Deserialize(string json)
        {
            // Dictionaries absent from the JSON stay as the initializer's empty instances, so
            // ApplyStyle's lookups and loops still have a collection to read.
            return JsonConvert.DeserializeObject<ScintillaTheme>(json);
        }
    }
}
