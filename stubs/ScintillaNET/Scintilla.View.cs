// Stand-in for the ScintillaNET editor control (the real one needs a Windows-only native DLL),
// written from its callers: layout, painting (GDI+ only), folding, scrolling and the mouse.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace ScintillaNET
{
    public partial class Scintilla
    {
        private static readonly Graphics measure = CreateMeasure();
        private static readonly StringFormat format = CreateFormat();
        private readonly Dictionary<int, float> widths = new Dictionary<int, float>();
        private readonly Dictionary<int, float[]> xCache = new Dictionary<int, float[]>();
        private List<int> visible;
        private int firstVisible, xOffset, lineHeight, desiredX = -1, braceA = -1, braceB = -1;
        private bool braceBad, dragging;
        private Color selBack = Color.FromArgb(192, 192, 192);
        private Color? foldBack, foldHighlight;
        private FoldDisplayText foldDisplay;

        public Color CaretForeColor { get; set; } = Color.Black;
        /// <summary>Stored; the guide is not drawn.</summary>
        public int HighlightGuide { get; set; }

        public void SetSelectionBackColor(bool use, Color color) => selBack = use ? color : Color.FromArgb(192, 192, 192);
        public void SetFoldMarginColor(bool use, Color color) => foldBack = use ? color : (Color?)null;
        public void SetFoldMarginHighlightColor(bool use, Color color) => foldHighlight = use ? color : (Color?)null;
        public void FoldDisplayTextSetStyle(FoldDisplayText style) => foldDisplay = style;

        private static Graphics CreateMeasure()
        {
            var g = Graphics.FromImage(new Bitmap(1, 1));
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            return g;
        }

        private static StringFormat CreateFormat()
        {
            var f = (StringFormat)StringFormat.GenericTypographic.Clone();
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            return f;
        }

        internal void StylesChanged()
        {
            widths.Clear();
            xCache.Clear();
            lineHeight = 0;
            Invalidate();
        }

        // ---- folding

        /// <summary>Indexes of the lines not hidden in a collapsed fold, in order.</summary>
        internal List<int> VisibleLines
        {
            get
            {
                if (visible != null)
                    return visible;
                visible = new List<int>();
                for (int i = 0; i < LineInfos.Count; i++)
                {
                    visible.Add(i);
                    int level = LineInfos[i].Level;
                    if ((level & 0x2000) != 0 && !LineInfos[i].Expanded)
                        while (i + 1 < LineInfos.Count && (LineInfos[i + 1].Level & 0xFFF) > (level & 0xFFF))
                            i++;
                }
                firstVisible = Math.Min(firstVisible, visible.Count - 1);
                return visible;
            }
        }

        internal void FoldChanged()
        {
            visible = null;
            Invalidate();
        }

        internal void ToggleFold(int line, string text)
        {
            if ((LineInfos[line].Level & 0x2000) == 0 && (line = FoldParent(line)) < 0)
                return;
            LineInfos[line].Expanded = !LineInfos[line].Expanded;
            LineInfos[line].FoldText = text;
            FoldChanged();
            if (VisibleLines.BinarySearch(CurrentLine) < 0)
                GotoPosition(LineEnd(line));
        }

        private int FoldParent(int line)
        {
            int level = LineInfos[line].Level & 0xFFF;
            for (int i = line - 1; i >= 0; i--)
                if ((LineInfos[i].Level & 0x2000) != 0 && (LineInfos[i].Level & 0xFFF) < level)
                    return i;
            return -1;
        }

        /// <summary>Expands the collapsed folds hiding the line.</summary>
        private void EnsureVisible(int line)
        {
            while (VisibleLines.BinarySearch(line) < 0)
            {
                int p = line;
                do
                    p = FoldParent(p);
                while (p >= 0 && LineInfos[p].Expanded);
                if (p < 0)
                    return;
                LineInfos[p].Expanded = true;
                visible = null;
            }
        }

        // ---- layout

        private int LineHeight => lineHeight > 0 ? lineHeight : (lineHeight = Styles.Take(40).Max(s => s.GetFont().Height) + 1);

        public int LinesOnScreen => Math.Max(1, ClientSize.Height / LineHeight);

        /// <summary>
        /// Gets and takes a document line index, while Scintilla's first visible line counts
        /// display lines, which differ from document lines once folds are collapsed; a hidden line
        /// given here scrolls to the visible line above it.
        /// </summary>
        public int FirstVisibleLine
        {
            get => VisibleLines[firstVisible];
            set
            {
                int i = VisibleLines.BinarySearch(value);
                ScrollTo(i >= 0 ? i : ~i - 1);
            }
        }

        private float CharWidth(char c, int style)
        {
            int key = style << 16 | c;
            if (!widths.TryGetValue(key, out var w))
                widths[key] = w = measure.MeasureString(c.ToString(), Styles[style].GetFont(), PointF.Empty, format).Width;
            return w;
        }

        private float TextWidth(string s, int style) => s.Sum(c => CharWidth(c, style));

        /// <summary>The style a character is drawn in: its own, or a brace highlight style.</summary>
        public int DrawStyle(int pos) => pos == braceA ? (braceBad ? Style.BraceBad : Style.BraceLight) : pos == braceB ? Style.BraceLight : styles[pos];

        /// <summary>X of each character boundary of the line (without its "\n"), from the text's left edge.</summary>
        private float[] Xs(int line)
        {
            if (xCache.TryGetValue(line, out var xs))
                return xs;
            int start = LineStart(line), n = LineEnd(line) - start;
            float tab = tabWidth * CharWidth(' ', Style.Default);
            xs = new float[n + 1];
            for (int i = 0; i < n; i++)
            {
                char c = doc[start + i];
                xs[i + 1] = c == '\t' ? (float)(Math.Floor(xs[i] / tab + 0.001) + 1) * tab : xs[i] + CharWidth(c, DrawStyle(start + i));
            }
            return xCache[line] = xs;
        }

        private float XOf(int pos)
        {
            pos = Clamp(pos);
            int line = LineFromPosition(pos);
            var xs = Xs(line);
            return xs[Math.Min(pos - LineStart(line), xs.Length - 1)];
        }

        private int MarginWidth(int i)
        {
            var m = Margins[i];
            // A Number margin of width zero is sized here to fit the largest line number plus
            // padding, unlike Scintilla, where a margin of width zero is hidden.
            if (m.Type == MarginType.Number && m.Width == 0)
                return (int)Math.Ceiling(TextWidth(LineInfos.Count.ToString(), Style.LineNumber)) + 10;
            return Math.Max(0, m.Width);
        }

        private int MarginsWidth => Enumerable.Range(0, Margins.Count).Sum(MarginWidth);

        private int TextLeft => MarginsWidth + 4;

        public int PointXFromPosition(int pos) => (int)(TextLeft - xOffset + XOf(pos));

        /// <summary>Top of the character's line in client coordinates (a hidden line gives its fold header's).</summary>
        public int PointYFromPosition(int pos)
        {
            int i = VisibleLines.BinarySearch(LineFromPosition(pos));
            return ((i >= 0 ? i : ~i - 1) - firstVisible) * LineHeight;
        }

        /// <summary>The character under the point, -1 when the point is not on text.</summary>
        public int CharPositionFromPointClose(int x, int y) => PositionFromPoint(x, y, true, true);

        private int PositionFromPoint(int x, int y, bool character, bool close)
        {
            var vis = VisibleLines;
            int vi = firstVisible + (int)Math.Floor(y / (double)LineHeight);
            if (close && (vi < 0 || vi >= vis.Count || x < TextLeft))
                return -1;
            int line = vis[Math.Max(0, Math.Min(vi, vis.Count - 1))];
            var xs = Xs(line);
            float fx = x - TextLeft + xOffset;
            if (close && fx >= xs[xs.Length - 1])
                return -1;
            int i = 0;
            while (i < xs.Length - 1 && fx >= (character ? xs[i + 1] : (xs[i] + xs[i + 1]) / 2))
                i++;
            return LineStart(line) + i;
        }

        // ---- scrolling

        private void ScrollTo(int vi)
        {
            vi = Math.Max(0, Math.Min(vi, VisibleLines.Count - 1));
            if (vi != firstVisible)
            {
                firstVisible = vi;
                NeedUpdate(UpdateChange.VScroll);
            }
        }

        /// <summary>Scrolls the main caret into view, expanding folds that hide it.</summary>
        public void ScrollCaret()
        {
            int line = CurrentLine, n = LinesOnScreen;
            EnsureVisible(line);
            int vi = VisibleLines.BinarySearch(line);
            if (vi < firstVisible)
                ScrollTo(vi);
            else if (vi >= firstVisible + n)
                ScrollTo(vi - n + 1);
            int x = (int)XOf(CurrentPosition), w = ClientSize.Width - TextLeft;
            int xo = x < xOffset ? Math.Max(0, x - w / 3) : x > xOffset + w - 8 && w > 16 ? x - w * 2 / 3 : xOffset;
            if (xo != xOffset)
            {
                xOffset = xo;
                NeedUpdate(UpdateChange.HScroll);
            }
        }

        /// <summary>Moves the caret by visible lines, keeping its x (desiredX across moves).</summary>
        private void MoveVertical(int lines, bool extend, int keepX)
        {
            var vis = VisibleLines;
            int vi = vis.BinarySearch(CurrentLine), x = keepX >= 0 ? keepX : (int)XOf(CurrentPosition);
            int target = vis[Math.Max(0, Math.Min(vis.Count - 1, (vi >= 0 ? vi : ~vi - 1) + lines))];
            if (Math.Abs(lines) > 1)
                ScrollTo(firstVisible + lines);
            var xs = Xs(target);
            int i = 0;
            while (i < xs.Length - 1 && x >= (xs[i] + xs[i + 1]) / 2)
                i++;
            MoveCaret(LineStart(target) + i, extend);
            desiredX = x;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Scrolls a fixed three lines per standard wheel notch of 120, ignoring the system's
            // lines-per-notch setting, which Scintilla follows.
            ScrollTo(firstVisible - e.Delta / 40);
        }

        // ---- painting

        protected override void OnPaint(PaintEventArgs e)
        {
            EnsureStyled();
            var g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            int lh = LineHeight, left = TextLeft, x0 = left - xOffset, height = ClientSize.Height;
            g.Clear(Styles[Style.Default].BackColor);
            var vis = VisibleLines;
            g.SetClip(new Rectangle(MarginsWidth, 0, ClientSize.Width, height));
            for (int vi = firstVisible, y = 0; vi < vis.Count && y < height; vi++, y += lh)
                PaintLine(g, vis[vi], x0, y, lh);
            // The caret is a steady one-pixel line drawn only while the control has focus; unlike
            // Scintilla's caret, it does not blink.
            if (Focused)
            {
                using (var pen = new Pen(CaretForeColor))
                    foreach (var s in sels)
                    {
                        int x = PointXFromPosition(s.Caret), y = PointYFromPosition(s.Caret);
                        g.DrawLine(pen, x, y, x, y + lh - 1);
                    }
            }
            g.ResetClip();
            PaintMargins(g, vis, lh);
            base.OnPaint(e);
        }

        private void PaintLine(Graphics g, int line, int x0, int y, int lh)
        {
            int start = LineStart(line);
            var xs = Xs(line);
            int n = xs.Length - 1;
            var back = Styles[Style.Default].BackColor;
            var eol = Styles[GetStyleAt(start + n)];
            if (eol.FillLine && start + n < doc.Length)
                Fill(g, eol.BackColor, x0 + xs[n], y, ClientSize.Width, lh);
            for (int i = 0, j; i < n; i = j)
            {
                for (j = i + 1; j < n && DrawStyle(start + j) == DrawStyle(start + i);)
                    j++;
                var bc = Styles[DrawStyle(start + i)].BackColor;
                if (bc != back)
                    Fill(g, bc, x0 + xs[i], y, xs[j] - xs[i], lh);
            }
            foreach (var s in sels.Where(s => !s.IsEmpty && s.Start <= start + n && s.End >= start))
            {
                int a = Math.Max(s.Start, start) - start, b = Math.Min(s.End, start + n) - start;
                Fill(g, selBack, x0 + xs[a], y, xs[b] - xs[a] + (s.End > start + n ? CharWidth(' ', Style.Default) : 0), lh);
            }
            PaintIndicators(g, start, n, xs, x0, y, lh, true);
            for (int i = 0, j; i < n; i = j)
            {
                int st = DrawStyle(start + i);
                for (j = i + 1; j < n && DrawStyle(start + j) == st && doc[start + j] != '\t';)
                    j++;
                if (doc[start + i] == '\t')
                    continue;
                var style = Styles[st];
                var font = style.GetFont();
                using (var brush = new SolidBrush(style.ForeColor))
                    g.DrawString(doc.Substring(start + i, j - i), font, brush, x0 + xs[i], y + (lh - font.Height) / 2, format);
            }
            PaintIndicators(g, start, n, xs, x0, y, lh, false);
            var info = LineInfos[line];
            if ((info.Level & 0x2000) != 0 && !info.Expanded && foldDisplay != FoldDisplayText.Hidden)
            {
                var style = Styles[Style.FoldDisplayText];
                string text = info.FoldText ?? "...";
                float x = x0 + xs[n] + 8, w = TextWidth(text, Style.FoldDisplayText) + 4;
                using (var brush = new SolidBrush(style.ForeColor))
                {
                    g.DrawString(text, style.GetFont(), brush, x + 2, y + (lh - style.GetFont().Height) / 2, format);
                    if (foldDisplay == FoldDisplayText.Boxed)
                        using (var pen = new Pen(brush))
                            g.DrawRectangle(pen, x, y, w, lh - 1);
                }
            }
        }

        private static void Fill(Graphics g, Color c, float x, float y, float w, float h)
        {
            using (var brush = new SolidBrush(c))
                g.FillRectangle(brush, x, y, w, h);
        }

        /// <summary>Draws each run of non-zero indicator values on the line, the Under ones before the text.</summary>
        private void PaintIndicators(Graphics g, int start, int n, float[] xs, int x0, int y, int lh, bool under)
        {
            for (int k = 0; k < indicators.Length; k++)
            {
                var list = indicators[k];
                var ind = Indicators[k];
                if (list == null || ind.Under != under || ind.Style == IndicatorStyle.Hidden)
                    continue;
                for (int i = 0, j; i < n; i = j)
                {
                    for (j = i + 1; j < n && list[start + j] == list[start + i];)
                        j++;
                    if (list[start + i] != 0)
                        PaintIndicator(g, ind, x0 + xs[i], x0 + xs[j], y, lh);
                }
            }
        }

        private static void PaintIndicator(Graphics g, Indicator ind, float a, float b, int y, int lh)
        {
            int bottom = y + lh - 2;
            using (var pen = new Pen(ind.ForeColor))
                switch (ind.Style)
                {
                    // Both squiggle styles draw the same zigzag along the bottom. Box and DotBox
                    // below draw the same solid outline, whereas Scintilla draws DotBox as a
                    // dotted, translucent rectangle.
                    case IndicatorStyle.Squiggle:
                    case IndicatorStyle.SquiggleLow:
                        var points = new List<PointF>();
                        for (int k = 0; a + 2 * k <= b; k++)
                            points.Add(new PointF(a + 2 * k, bottom - (k % 2) * 2));
                        if (points.Count > 1)
                            g.DrawLines(pen, points.ToArray());
                        break;
                    case IndicatorStyle.Box:
                    case IndicatorStyle.DotBox:
                        g.DrawRectangle(pen, a, y, b - a - 1, lh - 1);
                        break;
                    // RoundBox is drawn with square corners, the same as StraightBox, unlike
                    // Scintilla, which rounds its corners.
                    case IndicatorStyle.RoundBox:
                    case IndicatorStyle.StraightBox:
                    case IndicatorStyle.FullBox:
                        Fill(g, Color.FromArgb(Math.Max(0, Math.Min(255, ind.Alpha)), ind.ForeColor), a, y, b - a, lh);
                        using (var outline = new Pen(Color.FromArgb(Math.Max(0, Math.Min(255, ind.OutlineAlpha)), ind.ForeColor)))
                            g.DrawRectangle(outline, a, y, b - a - 1, lh - 1);
                        break;
                    case IndicatorStyle.Strike:
                        g.DrawLine(pen, a, y + lh / 2, b, y + lh / 2);
                        break;
                    // Plain, TT, Diagonal, Dash and Dots all fall through to a straight underline
                    // here, unlike Scintilla, which gives each its own shape.
                    default:
                        g.DrawLine(pen, a, bottom, b, bottom);
                        break;
                }
        }

        /// <summary>Line numbers in a Number margin; fold boxes in a symbol margin masked for the folder markers.</summary>
        private void PaintMargins(Graphics g, List<int> vis, int lh)
        {
            var numbers = Styles[Style.LineNumber];
            int mx = 0, height = ClientSize.Height;
            for (int i = 0; i < Margins.Count; i++)
            {
                int w = MarginWidth(i);
                if (w <= 0)
                    continue;
                var m = Margins[i];
                bool fold = m.Type == MarginType.Symbol && (m.Mask & Marker.MaskFolders) != 0;
                using (Brush brush = fold && foldHighlight.HasValue && foldHighlight != foldBack
                    ? new HatchBrush(HatchStyle.Percent50, foldHighlight.Value, foldBack ?? SystemColors.Control)
                    : (Brush)new SolidBrush(fold ? foldBack ?? SystemColors.Control : numbers.BackColor))
                    g.FillRectangle(brush, mx, 0, w, height);
                for (int vi = firstVisible, y = 0; vi < vis.Count && y < height; vi++, y += lh)
                {
                    int line = vis[vi];
                    if (m.Type == MarginType.Number)
                    {
                        string s = (line + 1).ToString();
                        using (var brush = new SolidBrush(numbers.ForeColor))
                            g.DrawString(s, numbers.GetFont(), brush, mx + w - 5 - TextWidth(s, Style.LineNumber), y + (lh - numbers.GetFont().Height) / 2, format);
                    }
                    else if (fold && (LineInfos[line].Level & 0x2000) != 0)
                    {
                        // Every fold header gets a plus/minus box coloured from the Folder and
                        // FolderOpen markers, whatever symbol those markers are set to. The other
                        // folder markers and the lines joining folds are not drawn, unlike in
                        // Scintilla.
                        bool expanded = LineInfos[line].Expanded;
                        var marker = Markers[expanded ? Marker.FolderOpen : Marker.Folder];
                        int size = Math.Max(5, Math.Min(w, lh) - 6) | 1, bx = mx + (w - size) / 2, by = y + (lh - size) / 2, c = size / 2;
                        Fill(g, marker.Back, bx, by, size, size);
                        using (var pen = new Pen(marker.Fore))
                        {
                            g.DrawRectangle(pen, bx, by, size - 1, size - 1);
                            g.DrawLine(pen, bx + 2, by + c, bx + size - 3, by + c);
                            if (!expanded)
                                g.DrawLine(pen, bx + c, by + 2, bx + c, by + size - 3);
                        }
                    }
                }
                mx += w;
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        // ---- mouse

        /// <summary>
        /// A click in a sensitive margin raises MarginClick; on hotspot text it raises HotspotClick and
        /// places the caret; Shift extends, Ctrl adds a selection (MultipleSelection), a double
        /// click selects the word.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (CanFocus)
                Focus();
            if (e.Button != MouseButtons.Left)
                return;
            desiredX = -1;
            var vis = VisibleLines;
            int line = vis[Math.Max(0, Math.Min(vis.Count - 1, firstVisible + e.Y / LineHeight))];
            for (int i = 0, mx = 0; i < Margins.Count; mx += MarginWidth(i++))
            {
                if (e.X < mx || e.X >= mx + MarginWidth(i))
                    continue;
                if (Margins[i].Sensitive)
                    OnMarginClick(new MarginClickEventArgs(ModifierKeys, LineStart(line), i));
                else
                    SetSelection(LineStart(line + 1), LineStart(line));
                return;
            }
            int p = PositionFromPoint(e.X, e.Y, false, false), c = CharPositionFromPointClose(e.X, e.Y);
            if (c >= 0 && Styles[GetStyleAt(c)].Hotspot)
                OnHotspotClick(new HotspotClickEventArgs(ModifierKeys, c));
            if (e.Clicks == 2)
            {
                int cls = CharClass(p < doc.Length && CharClass(p) != 3 ? p : p - 1), a = p, b = p;
                while (a > 0 && CharClass(a - 1) == cls)
                    a--;
                while (b < doc.Length && CharClass(b) == cls)
                    b++;
                SetSelection(b, a);
                return;
            }
            if ((ModifierKeys & Keys.Shift) != 0)
                SetSelection(p, Main.Anchor);
            else if ((ModifierKeys & Keys.Control) != 0 && MultipleSelection)
                AddSelection(p, p);
            else
                SetSelection(p, p);
            dragging = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging && e.Button == MouseButtons.Left)
            {
                CurrentPosition = PositionFromPoint(e.X, e.Y, false, false);
                ScrollCaret();
                return;
            }
            int c = CharPositionFromPointClose(e.X, e.Y);
            var cursor = c >= 0 && Styles[GetStyleAt(c)].Hotspot ? Cursors.Hand : e.X < MarginsWidth ? Cursors.Arrow : Cursors.IBeam;
            if (Cursor != cursor)
                Cursor = cursor;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
        }

        private Timer hoverTimer;

        /// <summary>
        /// Re-arms hover tracking: MouseHover is raised again once the pointer rests over the control for
        /// the hover time. (Windows Forms under Mono raises it only once per entry and leaves this empty.)
        /// </summary>
        protected new void ResetMouseEventArgs()
        {
            if (hoverTimer == null)
            {
                hoverTimer = new Timer { Interval = SystemInformation.MouseHoverTime };
                hoverTimer.Tick += (s, e) =>
                {
                    hoverTimer.Stop();
                    if (!IsDisposed && ClientRectangle.Contains(PointToClient(MousePosition)))
                        OnMouseHover(EventArgs.Empty);
                };
            }
            hoverTimer.Stop();
            hoverTimer.Start();
        }
    }
}
