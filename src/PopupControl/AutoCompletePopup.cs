using DaxscillaEditor.Contracts;
using DaxscillaEditor.Features.AutoComplete;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DaxscillaEditor.PopupControl
{
    /// <summary>
    /// Completion list shown under the text being completed. Each row is the item's display text
    /// with the filter match in bold, followed by its additional text and type, dimmed. The selected
    /// item's tooltip title and description show in an area under the list. The popup never keeps
    /// the focus: the editor forwards the navigation keys through HandleKey.
    /// </summary>
    public class AutoCompletePopup : IAutoCompletePopup
    {
        private static readonly Font itemFont = new Font("Segoe UI", 8.25f);
        private static readonly Font itemFontBold = new Font(itemFont, FontStyle.Bold);
        private const int MAX_VISIBLE_ITEMS = 10;
        private const int MIN_WIDTH = 200;
        private const int MAX_WIDTH = 450;
        private const TextFormatFlags TEXT_FLAGS = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;

        private readonly Daxscilla editor;
        private readonly ListBox list = new ListBox();
        private readonly Panel tooltip = new Panel();
        private readonly Popup popup;
        private AutoCompleteItem[] allItems = new AutoCompleteItem[0];
        private string filterString = "";
        private bool visible;
        private int tooltipTitleHeight;
        private Color foreColor = SystemColors.ControlText;

        public AutoCompletePopup(Daxscilla editor)
        {
            this.editor = editor;
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.IntegralHeight = false;
            list.BorderStyle = BorderStyle.FixedSingle;
            list.ItemHeight = itemFont.Height + 4;
            list.DrawItem += List_DrawItem;
            list.SelectedIndexChanged += (s, e) => UpdateTooltip();
            // A click selects the row; the focus then goes straight back to the editor.
            list.MouseUp += (s, e) => editor.Focus();
            list.MouseDoubleClick += List_MouseDoubleClick;
            // The tooltip area is added after the list so it docks first, at the bottom.
            tooltip.Dock = DockStyle.Bottom;
            tooltip.Paint += Tooltip_Paint;
            popup = new Popup(list);
            popup.Controls.Add(tooltip);
            BackColor = SystemColors.Window;
        }

        public Color BackColor
        {
            get => list.BackColor;
            set { list.BackColor = value; tooltip.BackColor = value; }
        }

        public Color ForeColor
        {
            get => foreColor;
            set { foreColor = value; list.Invalidate(); tooltip.Invalidate(); }
        }

        public Color HighlightColor { get; set; } = SystemColors.Highlight;
        public Color HighlightTextColor { get; set; } = SystemColors.HighlightText;

        /// <summary>
        /// Read from the completion thread too, so it is a plain field rather than the window's
        /// state. It turns false as soon as Hide is called.
        /// </summary>
        public bool Visible => visible;

        public AutoCompleteItem SelectedItem => list.SelectedItem as AutoCompleteItem;

        /// <summary>
        /// Places the list under the line of position, at its x, and refills it. An open popup is
        /// only refilled and moved. Nothing shows when no item passes the filter.
        /// </summary>
        public void Show(int position, IList<AutoCompleteItem> items, string filterString)
        {
            allItems = items.ToArray();
            FilterItems(filterString);
            if (list.Items.Count == 0)
            {
                Hide();
                return;
            }

            var lineTop = editor.PointYFromPosition(position);
            var location = editor.PointToScreen(new Point(editor.PointXFromPosition(position), lineTop + editor.FontHeight));
            // Near the bottom of the screen the list goes above the line instead.
            if (location.Y + popup.Height > Screen.FromControl(editor).WorkingArea.Bottom)
                location.Y = editor.PointToScreen(new Point(0, lineTop)).Y - popup.Height;

            visible = true;
            if (popup.Visible)
                popup.Location = location;
            else
                popup.Show(editor.FindForm(), new Rectangle(location, popup.Size));
        }

        /// <summary>
        /// May be called off the UI thread; the window is then hidden on the editor's thread.
        /// </summary>
        public void Hide()
        {
            visible = false;
            if (editor.InvokeRequired)
                editor.BeginInvoke(new Action(popup.Hide));
            else
                popup.Hide();
        }

        /// <summary>
        /// Up and Down move one row, PageUp and PageDown one page of visible rows, stopping at the
        /// first and last item.
        /// </summary>
        public void HandleKey(KeyEventArgs key)
        {
            if (list.Items.Count == 0)
                return;

            var page = Math.Max(1, list.ClientSize.Height / list.ItemHeight - 1);
            var move = key.KeyCode == Keys.Up ? -1
                : key.KeyCode == Keys.Down ? 1
                : key.KeyCode == Keys.PageUp ? -page
                : key.KeyCode == Keys.PageDown ? page
                : 0;
            list.SelectedIndex = Math.Max(0, Math.Min(list.Items.Count - 1, list.SelectedIndex + move));
        }

        /// <summary>
        /// Keeps the items that match the filter, sorted, and preselects the item chosen last time
        /// for the same filter, or else the default by priority and usage.
        /// </summary>
        public void FilterItems(string filterString)
        {
            this.filterString = filterString;
            var settings = editor.CodeAssistSettings;
            var shown = AutoCompletePopupHelper.FilterItems(allItems, i => i, (i, d) => i.CurrentFilterDetails = d,
                filterString, settings.AutoCompleteFilterMode);

            string chosen = null;
            var selection = settings.PreselectFromPastUsage
                && AutoCompleteManager.sessionSearchItemMap.TryGetValue(filterString, out chosen)
                ? Array.FindIndex(shown, i => i.DisplayText == chosen)
                : -1;
            if (selection < 0)
                selection = AutoCompletePopupHelper.GetDefaultSelection(shown, filterString, settings.PreselectFromPastUsage);

            list.BeginUpdate();
            list.Items.Clear();
            list.Items.AddRange(shown);
            if (shown.Length > 0)
                list.SelectedIndex = selection;
            list.EndUpdate();

            var width = shown.Select(i => MeasureItem(i)).DefaultIfEmpty(0).Max() + list.ItemHeight + SystemInformation.VerticalScrollBarWidth;
            popup.Width = Math.Max(MIN_WIDTH, Math.Min(MAX_WIDTH, width));
            UpdateTooltip();
        }

        private int MeasureItem(AutoCompleteItem item)
        {
            return TextRenderer.MeasureText(item.DisplayText + " " + item.AdditionalDisplayText, itemFontBold).Width
                + TextRenderer.MeasureText(item.ItemType.ToString(), itemFont).Width;
        }

        /// <summary>
        /// Sizes the tooltip area for the selected item, or hides it when the item has no tooltip,
        /// and sizes the window to the list plus that area.
        /// </summary>
        private void UpdateTooltip()
        {
            var item = SelectedItem;
            var height = 0;
            if (!string.IsNullOrEmpty(item?.TooltipTitle) || !string.IsNullOrEmpty(item?.TooltipDescription))
            {
                var size = new Size(popup.Width - 8, 0);
                tooltipTitleHeight = TextRenderer.MeasureText(item.TooltipTitle, itemFontBold, size, TextFormatFlags.WordBreak).Height;
                height = tooltipTitleHeight + 6
                    + TextRenderer.MeasureText(item.TooltipDescription, itemFont, size, TextFormatFlags.WordBreak).Height;
            }
            tooltip.Visible = height > 0;
            tooltip.Height = height;
            popup.Height = Math.Min(list.Items.Count, MAX_VISIBLE_ITEMS) * list.ItemHeight + 2 + height;
            tooltip.Invalidate();
        }

        private void List_DrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0)
                return;

            var item = (AutoCompleteItem)list.Items[e.Index];
            var selected = (e.State & DrawItemState.Selected) != 0;
            var fore = selected ? HighlightTextColor : ForeColor;
            var dimmed = selected ? HighlightTextColor : SystemColors.GrayText;
            using (var brush = new SolidBrush(selected ? HighlightColor : BackColor))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            var bounds = new Rectangle(e.Bounds.X + 3, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height);
            var visibleFilter = AutoCompletePopupHelper.GetVisibleFilterString(filterString);
            item.CurrentFilterDetails.SplitText(item.DisplayText, visibleFilter, (text, hit) =>
            {
                var font = hit ? itemFontBold : itemFont;
                TextRenderer.DrawText(e.Graphics, text, font, bounds, fore, TEXT_FLAGS);
                var width = TextRenderer.MeasureText(e.Graphics, text, font, bounds.Size, TEXT_FLAGS).Width;
                bounds.X += width;
                bounds.Width -= width;
            });
            if (!string.IsNullOrEmpty(item.AdditionalDisplayText))
                TextRenderer.DrawText(e.Graphics, " " + item.AdditionalDisplayText, itemFont, bounds, dimmed, TEXT_FLAGS);
            TextRenderer.DrawText(e.Graphics, item.ItemType.ToString(), itemFont, bounds, dimmed, TEXT_FLAGS | TextFormatFlags.Right);
        }

        private void Tooltip_Paint(object sender, PaintEventArgs e)
        {
            var item = SelectedItem;
            if (item == null)
                return;

            using (var pen = new Pen(SystemColors.GrayText))
            {
                e.Graphics.DrawRectangle(pen, 0, -1, tooltip.Width - 1, tooltip.Height);
            }
            TextRenderer.DrawText(e.Graphics, item.TooltipTitle, itemFontBold,
                new Rectangle(3, 3, tooltip.Width - 8, tooltipTitleHeight), ForeColor, TextFormatFlags.WordBreak);
            TextRenderer.DrawText(e.Graphics, item.TooltipDescription, itemFont,
                new Rectangle(3, 3 + tooltipTitleHeight, tooltip.Width - 8, tooltip.Height - tooltipTitleHeight), ForeColor, TextFormatFlags.WordBreak);
        }

        /// <summary>
        /// Inserts the double-clicked item the way Enter does.
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (SelectedItem != null)
                editor.AutoComplete(SelectedItem);
        }
    }
}
