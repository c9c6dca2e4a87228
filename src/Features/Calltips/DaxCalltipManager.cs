using Dax.Analyzer.Parser;
using DaxscillaEditor.Configuration;
using DaxscillaEditor.Contracts;
using System.Windows.Forms;
using Antlr4.Runtime;
using DaxscillaEditor.PopupControl;

namespace DaxscillaEditor.Features.Calltips
{
    /// <summary>
    /// Decides when the calltip popup is shown and where, based on settings and recent keyboard and
    /// text input.
    /// </summary>
    public class DaxCalltipManager : ICalltipManager
    {
        private readonly Daxscilla daxscilla;
        private readonly ICalltipSettings settings;
        private bool escapePressed;
        private bool cursorMovedWithKeyboard;
        private bool charAdded;
        private CalltipInfo lastCalltipInfo;

        internal DaxCalltipManager(Daxscilla daxscilla, ICalltipSettings settings)
        {
            this.daxscilla = daxscilla;
            this.settings = settings;
            Popup = new CalltipPopup(daxscilla);
        }

        public CalltipPopup Popup { get; }
        public CalltipInfo CalltipInfo { get; private set; }

        public void HidePopup()
        {
            Popup.Hide();
        }

        ICalltipPopup ICalltipManager.CalltipPopup => Popup;

        #region Handle user input
        public void DoEscape()
        {
            escapePressed = true;
            HidePopup();
        }

        public void HandleKeyDown(KeyEventArgs e)
        {
            cursorMovedWithKeyboard = e.KeyCode == Keys.Left || e.KeyCode == Keys.Right;
        }

        public void HandleCharAdded()
        {
            charAdded = true;
        }

        private bool ShouldShowCalltip()
        {
            if (!settings.ShowCalltips)
                return false;

            if (settings.CalltipsMode == CalltipsMode.AlwaysVisible)
                return true;

            // In other modes, a selection change only shows the tip when it came from arrow-key
            // movement.
            return cursorMovedWithKeyboard;
        }
        #endregion

        #region Determine content

        /// <summary>
        /// Handles the updating and possibly showing of calltips.
        /// </summary>
        public void HandleUpdateUI(UpdateChange change)
        {
            Popup.HandleUpdateUI(change);

            // Typing always re-evaluates the tip. A caret move does so only if ShouldShowCalltip
            // allows it. Any other update hides the popup.
            if ((change.HasFlag(UpdateChange.Content) && charAdded) ||
                (change.HasFlag(UpdateChange.Selection) && ShouldShowCalltip()))
            {
                // Cleared before showing so that a later selection-only update is not treated as
                // typing.
                charAdded = false;
                if (!ShowCalltipInternal())
                    Popup.Hide();
            }
            else
            {
                Popup.Hide();
            }
        }

        /// <summary>
        /// Updates the IntelliSense calltip if need be.
        /// </summary>
        public void UpdateCalltipInfo()
        {
            lastCalltipInfo = CalltipInfo;
            // The previous info is kept so ShowCalltipInternal can avoid redrawing an identical
            // tip.
            CalltipInfo = CalltipDeterminer.GetCalltip(daxscilla.Tokens, daxscilla.Position, false);
        }
        #endregion

        #region Calltip visibility handling

        /// <summary>
        /// Show a calltip with information about where the cursor is
        /// </summary>
        public void ShowCalltip()
        {
            ShowCalltipInternal(true);
        }

        /// <summary>
        /// Internal helper method to OnShowCalltip and change
        /// </summary>
        /// <param name="force">Is force being used to ignore any checks?</param>
        /// <returns>Is the calltip showing?</returns>
        private bool ShowCalltipInternal(bool force = false)
        {
            // Easy no-calltip possibilities
            if (CalltipInfo == null)
                return false;

            // Check for duplicates
            if (!force)
            {
                // After Escape, an unchanged calltip is reported as showing without calling Show
                // again, so it stays hidden until its content changes or it is forced.
                if (Popup.Visible || escapePressed)
                {
                    // If the same function is called we show the tip again regardless of the character added.
                    if (CalltipInfo.IsSame(lastCalltipInfo))
                        return true;
                }
            }

            // Set the state back to false, we avoid duplicates now
            escapePressed = false;

            // Calc the final size of the popup
            var size = Popup.DetermineSize(CalltipInfo, CalltipInfo.DefaultAlternative, DpiHelper.GetDpiScaleFactor(daxscilla));

            // Determine position
            System.Drawing.Point point;
            // The size is computed first because placement above the text needs the popup height.
            switch (settings.CalltipPosition)
            {
                case CalltipPosition.AboveFunction:
                    point = CalcPositionAtFunction(size);
                    break;

                case CalltipPosition.AboveCursor:
                    point = CalcPositionAtCursor(size, below: false);
                    break;

                case CalltipPosition.BelowCursor:
                default:
                    point = CalcPositionAtCursor(size, true);
                    break;
            }

            Popup.Show(point, size, CalltipInfo);
            return true;
        }
        #endregion

        #region Calltip positioning

        /// <summary>
        /// Calculate the position of the calltip based on a character position.
        /// </summary>
        private System.Drawing.Point CalcPositionFromCharPos(int charPos, System.Drawing.Size size, bool below = false)
        {
            // Calc the point on the screen
            var x = daxscilla.PointXFromPosition(charPos);
            // Below puts the popup one font height plus 2px under the line, and above puts it its
            // own height plus 2px over it.
            var y = daxscilla.PointYFromPosition(charPos) + (below ? daxscilla.FontHeight + 2 : -size.Height - 2);
            var point = new System.Drawing.Point(x, y);

            // Correct the point if needed.
            if (point.Y < -size.Height)
                point = new System.Drawing.Point(x, -size.Height);

            return point;
        }

        /// <summary>
        /// Calculates the position of the specified calltips popup window.
        /// The calltip will be drawn above the function.
        /// </summary>
        private System.Drawing.Point CalcPositionAtFunction(System.Drawing.Size size, bool below = false)
        {
            // Calc the function position and determine a x/y
            var pos = CalltipInfo.FunctionTokenPosition;
            return CalcPositionFromCharPos(pos, size, below);
        }

        /// <summary>
        /// Calculates the position of the specified calltips popup window.
        /// The calltip will be drawn either at the cursor, directly below/above the cursor
        /// </summary>
        private System.Drawing.Point CalcPositionAtCursor(System.Drawing.Size size, bool below)
        {
            var currentLine = daxscilla.CurrentLine;
            var funcPos = CalltipInfo.FunctionTokenPosition;

            // As the function tokens are single-line, they should fit on a single line.
            // if the function is not on this line, we simply assume the function is at the beginning of the line.
            // Thereby, we need to check if the line of the function != this line.
            if (daxscilla.LineFromPosition(funcPos) == currentLine)
                return CalcPositionAtFunction(size, below);

            // The function is on another line, so the popup is anchored at the current line's
            // first non-indent character.
            var line = daxscilla.Lines[currentLine];
            var firstNonWhitespacePos = line.Position + line.Indentation;
            return CalcPositionFromCharPos(firstNonWhitespacePos, size, below);
        }
        #endregion
    }
}
