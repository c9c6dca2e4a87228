// Stand-in for the ScintillaNET editor control (the real one needs a Windows-only native DLL),
// written from its callers: lines, styles, indicators, markers, margins, selections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GdiFont = System.Drawing.Font;

namespace ScintillaNET
{
    /// <summary>A fixed set of numbered items (styles, indicators, markers, margins).</summary>
    public class ItemCollection<T> : IReadOnlyList<T>
    {
        private readonly T[] items;

        internal ItemCollection(int count, Func<int, T> create)
        {
            items = Enumerable.Range(0, count).Select(create).ToArray();
        }

        public T this[int index] => items[index];
        public int Count => items.Length;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Fold state of one line, kept by the control and shifted with line inserts and deletes.</summary>
    internal class LineInfo
    {
        public int Level = 0x400;
        public bool Expanded = true;
        public string FoldText;
    }

    public class Line
    {
        private readonly Scintilla owner;

        internal Line(Scintilla owner, int index)
        {
            this.owner = owner;
            Index = index;
        }

        private LineInfo Info => owner.LineInfos[Index];

        public int Index { get; }
        public int Position => owner.LineStart(Index);
        /// <summary>Start of the next line: includes the line end.</summary>
        public int EndPosition => owner.LineStart(Index + 1);
        public int Length => EndPosition - Position;
        public string Text => owner.GetTextRange(Position, Length);

        /// <summary>In columns: tabs count up to the next multiple of TabWidth.</summary>
        public int Indentation
        {
            get => owner.GetColumn(Position + owner.LeadingBlanks(Index));
            set => owner.SetIndentation(Index, value);
        }

        /// <summary>The level number; setting it keeps the flags.</summary>
        public int FoldLevel
        {
            get => Info.Level & 0xFFF;
            set => SetLevel((Info.Level & ~0xFFF) | (value & 0xFFF));
        }

        /// <summary>Setting the flags keeps the level number.</summary>
        public FoldLevelFlags FoldLevelFlags
        {
            get => (FoldLevelFlags)(Info.Level & ~0xFFF);
            set => SetLevel((Info.Level & 0xFFF) | (int)value);
        }

        public bool Expanded
        {
            get => Info.Expanded;
            set
            {
                Info.Expanded = value;
                owner.FoldChanged();
            }
        }

        public bool Visible => owner.VisibleLines.BinarySearch(Index) >= 0;

        /// <summary>
        /// Collapses or expands the fold headed by this line (or by its fold parent), showing the
        /// text after a collapsed header.
        /// </summary>
        public void ToggleFoldShowText(string text) => owner.ToggleFold(Index, text);

        private void SetLevel(int level)
        {
            Info.Level = level;
            owner.FoldChanged();
        }
    }

    public class LineCollection : IEnumerable<Line>
    {
        private readonly Scintilla owner;

        internal LineCollection(Scintilla owner)
        {
            this.owner = owner;
        }

        public int Count => owner.LineInfos.Count;

        /// <summary>The index is clamped to the lines there are.</summary>
        public Line this[int index] => new Line(owner, Math.Max(0, Math.Min(index, Count - 1)));

        public IEnumerator<Line> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Style
    {
        public const int Default = 32;
        public const int LineNumber = 33;
        public const int BraceLight = 34;
        public const int BraceBad = 35;
        public const int FoldDisplayText = 39;

        private readonly Scintilla owner;
        private GdiFont font;
        private Color fore, back;
        private string fontName;
        private float size;
        private int weight;
        private bool italic, underline, fillLine, hotspot;

        internal Style(Scintilla owner, int index)
        {
            this.owner = owner;
            Index = index;
            Reset();
        }

        public int Index { get; }
        public Color ForeColor { get => fore; set => Set(ref fore, value); }
        public Color BackColor { get => back; set => Set(ref back, value); }
        public string Font { get => fontName; set => Set(ref fontName, value); }
        public float SizeF { get => size; set => Set(ref size, value); }
        public int Size { get => (int)size; set => Set(ref size, value); }
        public int Weight { get => weight; set => Set(ref weight, value); }
        public bool Bold { get => weight > 400; set => Set(ref weight, value ? 700 : 400); }
        public bool Italic { get => italic; set => Set(ref italic, value); }
        public bool Underline { get => underline; set => Set(ref underline, value); }
        /// <summary>The back colour fills the rest of a line that ends in this style.</summary>
        public bool FillLine { get => fillLine; set => Set(ref fillLine, value); }
        /// <summary>A click on text in this style raises HotspotClick.</summary>
        public bool Hotspot { get => hotspot; set => Set(ref hotspot, value); }

        internal GdiFont GetFont()
        {
            var st = (weight > 500 ? FontStyle.Bold : 0) | (italic ? FontStyle.Italic : 0) | (underline ? FontStyle.Underline : 0);
            return font ?? (font = new GdiFont(string.IsNullOrEmpty(fontName) ? "Verdana" : fontName, Math.Max(1f, size), st));
        }

        internal void Reset()
        {
            fore = Color.Black;
            back = Color.White;
            fontName = "Verdana";
            size = 8;
            weight = 400;
            italic = underline = fillLine = hotspot = false;
            Changed();
        }

        internal void CopyFrom(Style s)
        {
            fore = s.fore;
            back = s.back;
            fontName = s.fontName;
            size = s.size;
            weight = s.weight;
            italic = s.italic;
            underline = s.underline;
            fillLine = s.fillLine;
            hotspot = s.hotspot;
            Changed();
        }

        private void Set<T>(ref T field, T value)
        {
            field = value;
            Changed();
        }

        private void Changed()
        {
            font?.Dispose();
            font = null;
            owner.StylesChanged();
        }
    }

    public class Indicator
    {
        private readonly Scintilla owner;
        private IndicatorStyle style;
        private Color fore;
        private Color? hoverFore;
        private int alpha = 30, outlineAlpha = 50;
        private bool under;

        internal Indicator(Scintilla owner, int index)
        {
            this.owner = owner;
            Index = index;
            style = index == 0 ? IndicatorStyle.Squiggle : index == 1 ? IndicatorStyle.TT : IndicatorStyle.Plain;
            fore = index == 0 ? Color.FromArgb(0, 127, 0) : index == 1 ? Color.Blue : index == 2 ? Color.Red : Color.Black;
        }

        public int Index { get; }
        public IndicatorStyle Style { get => style; set => Set(ref style, value); }
        public Color ForeColor { get => fore; set => Set(ref fore, value); }
        public Color HoverForeColor { get => hoverFore ?? fore; set => Set(ref hoverFore, value); }
        /// <summary>Fill alpha (0-255) of the box styles.</summary>
        public int Alpha { get => alpha; set => Set(ref alpha, value); }
        public int OutlineAlpha { get => outlineAlpha; set => Set(ref outlineAlpha, value); }
        public bool Under { get => under; set => Set(ref under, value); }

        /// <summary>The value filled at the position, 0 where the indicator is not set.</summary>
        public int ValueAt(int position) => owner.IndicatorValueAt(Index, position);

        private void Set<T>(ref T field, T value)
        {
            field = value;
            owner.Invalidate();
        }
    }

    public class Marker
    {
        public const int FolderEnd = 25;
        public const int FolderOpenMid = 26;
        public const int FolderMidTail = 27;
        public const int FolderTail = 28;
        public const int FolderSub = 29;
        public const int Folder = 30;
        public const int FolderOpen = 31;
        public const uint MaskFolders = 0xFE000000;

        internal Marker(int index)
        {
            Index = index;
        }

        public int Index { get; }
        internal Color Fore { get; private set; } = Color.Black;
        internal Color Back { get; private set; } = Color.White;

        public void SetForeColor(Color color) => Fore = color;
        public void SetBackColor(Color color) => Back = color;
    }

    public class Margin
    {
        private readonly Scintilla owner;
        private int width;
        private MarginType type;

        internal Margin(Scintilla owner, int index)
        {
            this.owner = owner;
            Index = index;
            // Scintilla's own defaults differ from these. Its margin 1 is 16 pixels wide with a
            // mask of every marker except the fold markers. Its margin 2 has a mask of 0. Here
            // margin 1 starts at width 0 with mask 0, and only margin 2 takes the fold markers.
            type = index == 0 ? MarginType.Number : MarginType.Symbol;
            Mask = index == 2 ? Marker.MaskFolders : 0;
        }

        public int Index { get; }

        /// <summary>Pixels; a Number margin of width 0 sizes itself to the line numbers.</summary>
        public int Width
        {
            // In Scintilla itself a margin of width 0 is not shown at all, a Number margin
            // included, since Scintilla does not size margins to their content.
            get => width;
            set
            {
                width = value;
                owner.Invalidate();
            }
        }

        public MarginType Type
        {
            get => type;
            set
            {
                type = value;
                owner.Invalidate();
            }
        }

        /// <summary>A click raises MarginClick instead of placing the caret.</summary>
        public bool Sensitive { get; set; }
        /// <summary>A symbol margin whose mask includes <see cref="Marker.MaskFolders"/> shows the fold boxes.</summary>
        public uint Mask { get; set; }
    }

    public class Selection
    {
        internal Selection(int caret, int anchor)
        {
            Caret = caret;
            Anchor = anchor;
        }

        public int Caret { get; internal set; }
        public int Anchor { get; internal set; }
        public int Start => Math.Min(Caret, Anchor);
        public int End => Math.Max(Caret, Anchor);
        public bool IsEmpty => Caret == Anchor;
    }

    public class SelectionCollection : IEnumerable<Selection>
    {
        private readonly List<Selection> items;

        internal SelectionCollection(List<Selection> items)
        {
            this.items = items;
        }

        public int Count => items.Count;
        public Selection this[int index] => items[index];
        /// <summary>True when every selection is empty.</summary>
        public bool IsEmpty => items.All(s => s.IsEmpty);
        public IEnumerator<Selection> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
