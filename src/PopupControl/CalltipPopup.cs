/*
 * Draws a function calltip inside a Popup window that is anchored to a parent control. The calltip
 * has a syntax row split into text before, inside and after a highlighted span, optional colored
 * tags, and a word-wrapped description. Show stores the CalltipInfo, selects its default
 * alternative, and either moves the visible popup or opens it; OnPaint then renders everything
 * from currentCalltipInfo and currentAlternative. DetermineSize measures an alternative with the
 * same widths OnPaint lays out, and the flip labels cycle alternatives and resize the popup.
 * Hovering a hotspot turns the function name into a link, and clicking it raises
 * FunctionNameClick.
 */
using DaxscillaEditor.Contracts;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DaxscillaEditor.PopupControl
{
    /// <summary>
    /// The control is the content of the Popup built in the constructor, so visibility and screen
    /// placement go through popup while drawing happens in this control's OnPaint.
    /// </summary>
    public class CalltipPopup : UserControl, ICalltipPopup
    {
        /// <summary>
        /// Fonts are static and shared by every instance, so Dispose leaves them alone.
        /// </summary>
        private static readonly Font tooltipFont = new Font("Segoe UI", 8.25f);
        /// <summary>
        /// The underlined variants are used only while functionLinkShown is true.
        /// </summary>
        private static readonly Font tooltipFontUl = new Font(new Font("Segoe UI", 8.25f), FontStyle.Underline);
        private static readonly Font tooltipFontBold = new Font(new Font("Segoe UI", 8.25f), FontStyle.Bold);
        private static readonly Font tooltipFontBoldUl = new Font(new Font("Segoe UI", 8.25f), FontStyle.Bold | FontStyle.Underline);
        private static readonly Font tagFont = new Font(new Font("Segoe UI", 6.5f), FontStyle.Bold);
        /// <summary>
        /// Cap in unscaled pixels, multiplied by the DPI scale before use; at scale 1.5 the
        /// description may be 975 px wide, less the flip panel and tags.
        /// </summary>
        private const int MAX_WIDTH = 650;
        /// <summary>
        /// Tag widths are unscaled and are scaled identically in OnPaint and DetermineSize; an
        /// iterator plus a row context tag at scale 1.0 reserve 126 px.
        /// </summary>
        private const int ITERATOR_TAG_WIDTH = 52;
        private const int ROW_CONTEXT_TAG_WIDTH = 74;
        private const int CONTEXT_TRANSITION_TAG_WIDTH = 107;
        /// <summary>
        /// The solid arrows show at rest, and the outlined ones show while a flip label is pressed.
        /// </summary>
        private const string UP_SOLID = "▲";
        private const string UP_WHITE = "△";
        private const string DOWN_SOLID = "▼";
        private const string DOWN_WHITE = "▽";

        /// <summary>
        /// Index into SyntaxAlternatives; Show resets it to DefaultAlternative and
        /// FlipButton_MouseUp wraps it within the count.
        /// </summary>
        private int currentAlternative = 0;
        private Features.Calltips.CalltipInfo currentCalltipInfo;
        private Brush contextTransitionTagBrush = new SolidBrush(ColorTranslator.FromHtml("#42B273"));
        /// <summary>
        /// Height is fixed in the constructor, while X and Width are recomputed on each paint, so
        /// mouse hit tests use the geometry of the last paint.
        /// </summary>
        private Rectangle functionLinkHotspot;
        /// <summary>
        /// Set while the pointer is over the hotspot; it switches OnPaint to link styling and lets
        /// a click raise FunctionNameClick.
        /// </summary>
        private bool functionLinkShown = false;
        private Brush iteratorTagBrush = new SolidBrush(ColorTranslator.FromHtml("#B24281"));
        private Color notRecommendedForeground = ColorTranslator.FromHtml("red");
        private Brush notRecommendedTagBrush = new SolidBrush(ColorTranslator.FromHtml("#fcc"));
        private Brush rowContextTagBrush = new SolidBrush(ColorTranslator.FromHtml("#42B273"));
        /// <summary>
        /// Show converts client coordinates through this control, owns the popup by its form, and
        /// flipping returns focus to it.
        /// </summary>
        private readonly Control parent;
        private readonly Popup popup;

        private System.ComponentModel.IContainer components;
        private Panel pnlFlipButtons;
        private Label lblUp;
        private Label lblPage;
        private Label lblDown;

        public Color DescriptionTextColor { get; set; } = Color.FromArgb(70, 80, 100);
        public Color UrlColor { get; set; } = Color.Blue;
        /// <summary>
        /// Colors the highlighted span, except when that span is itself the hovered link, which
        /// then uses UrlColor.
        /// </summary>
        public Color HighlightColor { get; set; } = SystemColors.InfoText;

        public CalltipPopup(Control parent)
        {
            InitializeComponent();
            this.parent = parent;
            popup = new Popup(this);
            // Only the height is known here; OnPaint fills in X and Width once text has been
            // measured.
            functionLinkHotspot = new Rectangle(0, 0, 0, tooltipFont.Height + 2);
        }

        /// <summary>
        /// Reports the popup window's visibility, not this control's Visible property.
        /// </summary>
        public Boolean IsVisible => popup.Visible;

        public event EventHandler<CalltipEventArgs> FunctionNameClick;

        //---------------------------------------------------------------------
        // Helpers
        //---------------------------------------------------------------------
        public void Show(Point location, Size size, Features.Calltips.CalltipInfo calltipInfo)
        {
            // Stored first because OnPaint and the flip handlers read it, and painting can follow
            // immediately.
            currentCalltipInfo = calltipInfo;

            // Only X is clamped, so the popup cannot start left of the parent's client area; Y is
            // used as given.
            if (location.X < 0)
                location.X = 0;

            var screenLocation = new Rectangle(parent.PointToScreen(location), size);
            // Showing the panel only for two or more alternatives matches the pnlFlipButtonsWidth
            // checks in OnPaint and DetermineSize.
            pnlFlipButtons.Visible = calltipInfo.SyntaxAlternatives.Count > 1;
            currentAlternative = calltipInfo.DefaultAlternative;
            // With DefaultAlternative 0 and three alternatives the label reads "1 of 3".
            lblPage.Text = $"{currentAlternative + 1} of {calltipInfo.SyntaxAlternatives.Count}";

            // An already visible popup is moved and resized in place and then invalidated, so it
            // repaints with the new info without being reopened.
            if (popup.Visible)
            {
                popup.SuspendLayout();
                popup.Size = size;
                popup.Location = screenLocation.Location;
                popup.ResumeLayout();
                Invalidate();
            }
            else
            {
                popup.Size = size;
                popup.Show(parent.FindForm(), screenLocation);
            }
        }

        /// <summary>
        /// Scrolling moves the text under a fixed popup, so the popup is hidden; any other
        /// UpdateChange leaves it as it is.
        /// </summary>
        public void HandleUpdateUI(UpdateChange change)
        {
            if (change == UpdateChange.VScroll || change == UpdateChange.HScroll)
            {
                popup.Hide();
            }
        }

        public void Hide()
        {
            if (popup.Visible)
            {
                popup.Hide();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            //---------------------------------------------------------------------
            // Function name and syntax
            //---------------------------------------------------------------------
            var functionName = currentCalltipInfo.Function.Name;
            var syntaxAlternative = currentCalltipInfo.SyntaxAlternatives[currentAlternative];
            // HighlightFrom and HighlightUntil are inclusive; for Syntax "F(a, b)" with both set
            // to 5, pre is "F(a, ", highlightText is "b" and post is ")".
            var pre = syntaxAlternative.Syntax.Substring(0, syntaxAlternative.HighlightFrom);
            var highlightText = syntaxAlternative.Syntax.Substring(
                syntaxAlternative.HighlightFrom,
                syntaxAlternative.HighlightUntil - syntaxAlternative.HighlightFrom + 1);
            // The check keeps the Substring start from passing the end of Syntax when the
            // highlight runs to the last character.
            var post = (syntaxAlternative.HighlightUntil + 1) > syntaxAlternative.Syntax.Length
                ? ""
                : syntaxAlternative.Syntax.Substring(syntaxAlternative.HighlightUntil + 1);

            // Every pixel constant below is multiplied by this factor; at 1.25, padding becomes 2
            // and tagHeight 15.
            var scale = DpiHelper.GetDpiScaleFactor(e.Graphics);

            var padding = (int)(2 * scale.Width);
            var tagCornerRadius = (int)(4 * scale.Width);
            var emCharacter = (int)(7 * scale.Width);
            var paddingHeight = (int)(2 * scale.Height);
            var tagPadding = (int)(3 * scale.Height);
            var tagHeight = (int)(12 * scale.Height);

            var preSize = TextRenderer.MeasureText(pre, tooltipFont);
            // Each measured width is reduced by emCharacter so the three pieces drawn side by side
            // sit close together; widths below emCharacter are kept so none turns negative.
            if (preSize.Width >= emCharacter) preSize.Width -= emCharacter;
            var highlightSize = TextRenderer.MeasureText(highlightText, tooltipFontBold);
            if (highlightSize.Width >= emCharacter) highlightSize.Width -= emCharacter;
            var postSize = TextRenderer.MeasureText(post, tooltipFont);
            if (postSize.Width >= emCharacter) postSize.Width -= emCharacter;

            // Everything is drawn to the right of the flip panel, which takes space only when
            // there are alternatives to flip.
            var pnlFlipButtonsWidth = currentCalltipInfo.SyntaxAlternatives.Count > 1 ? pnlFlipButtons.Width : 0;
            var tagsWidth = (int)(
                ((syntaxAlternative.IteratorTag ? ITERATOR_TAG_WIDTH : 0) +
                (syntaxAlternative.RowContextTag ? ROW_CONTEXT_TAG_WIDTH : 0) +
                (currentCalltipInfo.ContextTransitionTag ? CONTEXT_TRANSITION_TAG_WIDTH : 0)) *
                scale.Width
            );

            // The width is restored by emCharacter here because it was subtracted from
            // highlightSize above.
            if (currentCalltipInfo.ParameterIndex == -1)
            {
                // This is the function's link hot spot
                // The highlight is the whole function name
                functionLinkHotspot.Width = highlightSize.Width + emCharacter;
            }
            else
            {
                // The highlight is the parameter name and the functionLinkHotspot is the function name in pre
                functionLinkHotspot.Width = TextRenderer.MeasureText(functionName, tooltipFont).Width;
            }
            // The hotspot starts where the syntax row starts; its Y stays 0.
            functionLinkHotspot.X = pnlFlipButtonsWidth;

            //---------------------------------------------------------------------
            // Context transition and iterator tags
            //---------------------------------------------------------------------
            // The tags stand side by side, each starting where the width of the one before ends.
            var tagLeft = pnlFlipButtonsWidth + padding;
            if (currentCalltipInfo.ContextTransitionTag)
            {
                // The drawn tag is tagCornerRadius narrower than its slot while tagLeft advances
                // by the full slot, leaving a gap; at scale 1 this tag fills 103 of 107 px.
                var contextTransitionTagBounds = new Rectangle(
                        tagLeft,
                        tooltipFont.Height + tagPadding,
                        (int)(CONTEXT_TRANSITION_TAG_WIDTH * scale.Width) - tagCornerRadius,
                        tagHeight
                    );
                // tagPadding serves as the corner radius, so corners are 3 px at scale 1.
                e.Graphics.FillRoundedRectangle(contextTransitionTagBrush, contextTransitionTagBounds, tagPadding);
                TextRenderer.DrawText(e.Graphics, "CONTEXT TRANSITION", tagFont,
                    new Point(contextTransitionTagBounds.Left, contextTransitionTagBounds.Top), Color.White);
                tagLeft += (int)(CONTEXT_TRANSITION_TAG_WIDTH * scale.Width);
            }

            if (syntaxAlternative.IteratorTag)
            {
                var iteratorTagBounds = new Rectangle(
                        tagLeft,
                        tooltipFont.Height + tagPadding,
                        (int)(ITERATOR_TAG_WIDTH * scale.Width) - tagCornerRadius,
                        tagHeight
                    );
                e.Graphics.FillRoundedRectangle(iteratorTagBrush, iteratorTagBounds, tagPadding);
                TextRenderer.DrawText(e.Graphics, "ITERATOR", tagFont,
                    new Point(iteratorTagBounds.Left, iteratorTagBounds.Top), Color.White);
                tagLeft += (int)(ITERATOR_TAG_WIDTH * scale.Width);
            }

            // The row context tag is drawn last, so tagLeft is not advanced after it.
            if (syntaxAlternative.RowContextTag)
            {
                var rowContextTagBounds = new Rectangle(
                        tagLeft,
                        tooltipFont.Height + tagPadding,
                        (int)(ROW_CONTEXT_TAG_WIDTH * scale.Width) - tagCornerRadius,
                        tagHeight
                    );
                e.Graphics.FillRoundedRectangle(rowContextTagBrush, rowContextTagBounds, tagPadding);
                TextRenderer.DrawText(e.Graphics, "ROW CONTEXT", tagFont,
                    new Point(rowContextTagBounds.Left, rowContextTagBounds.Top), Color.White);
            }

            var preLocation = new Point(pnlFlipButtonsWidth, paddingHeight);
            //Draw pre syntax
            if (functionLinkShown && currentCalltipInfo.ParameterIndex >= 0)
            {
                //Draw function name link
                TextRenderer.DrawText(e.Graphics, functionName, tooltipFontUl, preLocation, UrlColor);

                //Draw pre without function name string
                var functionNameSize = TextRenderer.MeasureText(functionName, tooltipFontUl);
                // The function name is taken to open pre; the remainder is drawn only when pre
                // holds more than the name, offset by the underlined name's width less
                // emCharacter.
                if (functionName.Length < pre.Length)
                {
                    TextRenderer.DrawText(e.Graphics, pre.Substring(functionName.Length), tooltipFont,
                        new Point(preLocation.X + functionNameSize.Width - emCharacter, preLocation.Y), ForeColor);
                }
            }
            else
            {
                // Without the link, pre is drawn in one piece, function name included.
                TextRenderer.DrawText(e.Graphics, pre, tooltipFont, preLocation, ForeColor);
            }

            //Draw highlighted text
            var highlightLocation = new Point(pnlFlipButtonsWidth + preSize.Width, paddingHeight);
            // When no parameter is highlighted the highlight is the function name itself, so the
            // hovered link styling falls on it.
            Font highlightFont = currentCalltipInfo.ParameterIndex == -1 && functionLinkShown ? tooltipFontBoldUl : tooltipFontBold;
            Color highlightTextColor = currentCalltipInfo.ParameterIndex == -1 && functionLinkShown ? UrlColor : HighlightColor;
            TextRenderer.DrawText(e.Graphics, highlightText, highlightFont, highlightLocation, highlightTextColor);

            //Draw post
            var postLocation = new Point(pnlFlipButtonsWidth + preSize.Width + highlightSize.Width, paddingHeight);
            TextRenderer.DrawText(e.Graphics, post, tooltipFont, postLocation, ForeColor);

            // Calculate description width
            var descriptionRect = new Rectangle(
                    pnlFlipButtonsWidth + tagsWidth,
                    tooltipFont.Height + paddingHeight,
                    (int)(MAX_WIDTH * scale.Width) - pnlFlipButtonsWidth - tagsWidth,
                    10
            );

            // The description starts right of the tags and under the syntax row; its height of 10
            // is only nominal, since NoClipping lets wrapped lines run below it.
            TextRenderer.DrawText(e.Graphics, syntaxAlternative.Description, tooltipFont, descriptionRect, DescriptionTextColor,
                TextFormatFlags.NoClipping | TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Leaving the control clears link styling even when no move outside the hotspot was seen.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            FunctionLinkHide();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Show and Hide repaint only when the state changes, so frequent moves cost just the
            // hit test.
            if (functionLinkHotspot.Contains(e.X, e.Y))
                FunctionLinkShow();
            else
                FunctionLinkHide();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);

            // The link is shown only while the pointer is over the hotspot, so this reacts to
            // clicks on the function name.
            if (functionLinkShown)
                OnFunctionNameClick(new CalltipEventArgs(currentCalltipInfo));
        }

        protected virtual void OnFunctionNameClick(CalltipEventArgs e)
        {
            FunctionNameClick?.Invoke(this, e);
        }

        private void FunctionLinkShow()
        {
            // The guard stops the cursor change and repaint from repeating on every mouse move.
            if (!functionLinkShown)
            {
                functionLinkShown = true;
                Cursor = Cursors.Hand;
                Invalidate();
            }
        }

        private void FunctionLinkHide()
        {
            if (functionLinkShown)
            {
                functionLinkShown = false;
                Cursor = Cursors.Default;
                Invalidate();
            }
        }

        /// <summary>
        /// Returns the box for one alternative: width is the larger of description plus tags and
        /// the whole syntax row, plus the flip panel and 2 scaled px; height is one font line plus
        /// the description plus 6 scaled px.
        /// </summary>
        public Size DetermineSize(
          Features.Calltips.CalltipInfo calltipInfo,
          int alternative,
          SizeF dpiFactor
        )
        {
            var alt = calltipInfo.SyntaxAlternatives[alternative];
            // Here preAndPost is the syntax with the highlight removed, i.e. pre and post of OnPaint
            // together, so the whole row is measured.
            string preAndPost = alt.Syntax.Remove(alt.HighlightFrom, alt.HighlightUntil - alt.HighlightFrom + 1);
            // The highlight is measured in bold, as OnPaint draws it.
            string highlightText = alt.Syntax.Substring(
                alt.HighlightFrom,
                alt.HighlightUntil - alt.HighlightFrom + 1);

            var pnlFlipButtonsWidth = calltipInfo.SyntaxAlternatives.Count > 1 ? pnlFlipButtons.Width : 0;
            var tagsWidth = (int)(
                ((alt.IteratorTag ? ITERATOR_TAG_WIDTH : 0) +
                (alt.RowContextTag ? ROW_CONTEXT_TAG_WIDTH : 0) +
                (calltipInfo.ContextTransitionTag ? CONTEXT_TRANSITION_TAG_WIDTH : 0)) *
                dpiFactor.Width
            );

            var preAndPostSize = TextRenderer.MeasureText(preAndPost, tooltipFont);
            var highlightSize = TextRenderer.MeasureText(highlightText, tooltipFontBold);

            // The wrap width equals descriptionRect's width in OnPaint, so the measured lines
            // break where the painted ones do.
            var descriptionSize = TextRenderer.MeasureText(alt.Description, tooltipFont,
                new Size((int)(MAX_WIDTH * dpiFactor.Width) - pnlFlipButtonsWidth - tagsWidth, 40),
                TextFormatFlags.WordBreak
            );

            return new Size(
                Math.Max(descriptionSize.Width + tagsWidth, preAndPostSize.Width + highlightSize.Width) + pnlFlipButtonsWidth + (int)(2 * dpiFactor.Width),
                tooltipFont.Height + descriptionSize.Height + (int)(6 * dpiFactor.Height)
            );
        }

        //---------------------------------------------------------------------
        // UI Event handlers
        //---------------------------------------------------------------------
        private void FlipButton_MouseEnter(object sender, EventArgs e)
        {
            ((Label)sender).ForeColor = SystemColors.GrayText;
        }

        /// <summary>
        /// The solid glyph is restored here as well, in case the button was released outside the
        /// label.
        /// </summary>
        private void FlipButton_MouseLeave(object sender, EventArgs e)
        {
            ((Label)sender).ForeColor = SystemColors.ControlText;
            ((Label)sender).Text = sender == lblUp ? UP_SOLID : DOWN_SOLID;
        }

        /// <summary>
        /// The outlined glyph marks the pressed state until MouseUp or MouseLeave.
        /// </summary>
        private void FlipButton_MouseDown(object sender, MouseEventArgs e)
        {
            ((Label)sender).ForeColor = SystemColors.ControlText;
            ((Label)sender).Text = sender == lblUp ? UP_WHITE : DOWN_WHITE;
        }

        private void FlipButton_MouseUp(object sender, MouseEventArgs e)
        {
            ((Label)sender).ForeColor = SystemColors.GrayText;
            ((Label)sender).Text = sender == lblUp ? UP_SOLID : DOWN_SOLID;

            // Up steps forward and down steps back, wrapping; with three alternatives, up from
            // index 2 gives 0 and down from 0 gives 2.
            currentAlternative += (sender == lblUp ? 1 : -1);
            if (currentAlternative < 0)
                currentAlternative = currentCalltipInfo.SyntaxAlternatives.Count - 1;
            else if (currentAlternative >= currentCalltipInfo.SyntaxAlternatives.Count)
                currentAlternative = 0;

            // Each alternative can differ in syntax, tags and description, so the popup is resized
            // to fit the new one.
            Size newSize = DetermineSize(currentCalltipInfo, currentAlternative, DpiHelper.GetDpiScaleFactor(this));
            popup.Invalidate();
            popup.Size = newSize;

            lblPage.Text = $"{currentAlternative + 1} of {currentCalltipInfo.SyntaxAlternatives.Count}";
            // Focus goes back to the parent so clicking a flip label does not leave keyboard input
            // on the popup.
            parent.Focus();
        }

        /// <summary>
        /// Builds a left-docked 84 px panel holding the up label, page label and down label; both
        /// arrows share the same four handlers, which tell them apart by sender.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlFlipButtons = new System.Windows.Forms.Panel();
            this.lblPage = new System.Windows.Forms.Label();
            this.lblDown = new System.Windows.Forms.Label();
            this.lblUp = new System.Windows.Forms.Label();
            this.pnlFlipButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlFlipButtons
            // 
            this.pnlFlipButtons.Controls.Add(this.lblPage);
            this.pnlFlipButtons.Controls.Add(this.lblDown);
            this.pnlFlipButtons.Controls.Add(this.lblUp);
            this.pnlFlipButtons.Dock = System.Windows.Forms.DockStyle.Left;
            this.pnlFlipButtons.Location = new System.Drawing.Point(0, 0);
            this.pnlFlipButtons.Name = "pnlFlipButtons";
            this.pnlFlipButtons.Size = new System.Drawing.Size(84, 30);
            this.pnlFlipButtons.TabIndex = 0;
            // 
            // lblPage
            // 
            this.lblPage.Location = new System.Drawing.Point(16, 0);
            this.lblPage.Name = "lblPage";
            this.lblPage.Size = new System.Drawing.Size(49, 13);
            this.lblPage.TabIndex = 3;
            this.lblPage.Text = "1 of 2";
            this.lblPage.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // lblDown
            // 
            this.lblDown.Location = new System.Drawing.Point(65, 0);
            this.lblDown.Name = "lblDown";
            this.lblDown.Size = new System.Drawing.Size(16, 13);
            this.lblDown.TabIndex = 2;
            this.lblDown.Text = "▼";
            this.lblDown.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FlipButton_MouseDown);
            this.lblDown.MouseEnter += new System.EventHandler(this.FlipButton_MouseEnter);
            this.lblDown.MouseLeave += new System.EventHandler(this.FlipButton_MouseLeave);
            this.lblDown.MouseUp += new System.Windows.Forms.MouseEventHandler(this.FlipButton_MouseUp);
            // 
            // lblUp
            // 
            this.lblUp.Location = new System.Drawing.Point(0, 0);
            this.lblUp.Name = "lblUp";
            this.lblUp.Size = new System.Drawing.Size(16, 13);
            this.lblUp.TabIndex = 1;
            this.lblUp.Text = "▲";
            this.lblUp.MouseDown += new System.Windows.Forms.MouseEventHandler(this.FlipButton_MouseDown);
            this.lblUp.MouseEnter += new System.EventHandler(this.FlipButton_MouseEnter);
            this.lblUp.MouseLeave += new System.EventHandler(this.FlipButton_MouseLeave);
            this.lblUp.MouseUp += new System.Windows.Forms.MouseEventHandler(this.FlipButton_MouseUp);
            // 
            // CalltipPopup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = System.Drawing.SystemColors.Info;
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.pnlFlipButtons);
            this.Name = "CalltipPopup";
            this.Size = new System.Drawing.Size(411, 30);
            this.pnlFlipButtons.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // The popup window holds this control and disposes it in turn; that inner call
                // must not dispose the window again.
                if (!popup.Disposing)
                    popup.Dispose();
                // The brushes belong to this instance and are released with it, unlike the static
                // fonts.
                contextTransitionTagBrush.Dispose();
                iteratorTagBrush.Dispose();
                notRecommendedTagBrush.Dispose();
                rowContextTagBrush.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Carries the CalltipInfo that was current when the function name was clicked.
    /// </summary>
    public class CalltipEventArgs : EventArgs
    {
        internal CalltipEventArgs(Features.Calltips.CalltipInfo calltipInfo)
        {
            CalltipInfo = calltipInfo;
        }

        public Features.Calltips.CalltipInfo CalltipInfo { get; }
    }

    public static class GraphicsExtension
    {
        /// <summary>
        /// Adds four quarter arcs clockwise from the top-left, each inside a diameter-sized square
        /// in its corner, and CloseFigure joins them with straight edges; for bounds (10,20,100,12)
        /// and radius 3 the squares sit at x 10 or 104 and y 20 or 26.
        /// </summary>
        public static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            Size size = new Size(diameter, diameter);
            Rectangle arc = new Rectangle(bounds.Location, size);
            GraphicsPath path = new GraphicsPath();

            // A zero radius would give zero-sized arcs, so a plain rectangle is used instead.
            if (radius == 0)
            {
                path.AddRectangle(bounds);
                return path;
            }

            // top left arc  
            path.AddArc(arc, 180, 90);

            // top right arc  
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);

            // bottom right arc  
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);

            // bottom left arc 
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);

            path.CloseFigure();
            return path;
        }

        public static void DrawRoundedRectangle(this Graphics graphics, Pen pen, Rectangle bounds, int cornerRadius)
        {
            if (graphics == null)
                throw new ArgumentNullException("graphics");
            if (pen == null)
                throw new ArgumentNullException("pen");

            // The path is disposed after drawing, so each call builds a fresh one.
            using (GraphicsPath path = RoundedRect(bounds, cornerRadius))
            {
                graphics.DrawPath(pen, path);
            }
        }

        public static void FillRoundedRectangle(this Graphics graphics, Brush brush, Rectangle bounds, int cornerRadius)
        {
            if (graphics == null)
                throw new ArgumentNullException("graphics");
            if (brush == null)
                throw new ArgumentNullException("brush");

            // These settings remain on the Graphics after the call and apply to later drawing
            // through it.
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = RoundedRect(bounds, cornerRadius))
            {
                graphics.FillPath(brush, path);
            }
        }
    }
}
