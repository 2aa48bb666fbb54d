using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WelteTo.Canvas;

/// <summary>
/// The dark drop-down list the workflow dropdown and the prompt history open below their card. A click (or Enter)
/// on a row closes it and reports the row's index; closing it any other way picks nothing.
/// </summary>
internal static class CynezaWorkflowPickerPopup
{
    private const int MaxVisibleRows = 12;

    public static void ShowAt(Control owner, Point anchorScreen, IReadOnlyList<string> items, int selectedIndex,
        Action<int> onPick, int minWidth, float fontSize)
    {
        var list = new ListBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = CynezaDrawing.DrawerFieldBg,
            ForeColor = Color.FromArgb(220, 220, 225),
            Font = new Font(SystemFonts.DefaultFont.FontFamily, fontSize),
            IntegralHeight = false,
        };
        list.Items.AddRange(items.Cast<object>().ToArray());
        // The current choice is highlighted; -1 (or a stale index) highlights nothing.
        list.SelectedIndex = selectedIndex >= 0 && selectedIndex < items.Count ? selectedIndex : -1;
        int textWidth = items.Select(s => TextRenderer.MeasureText(s, list.Font).Width).DefaultIfEmpty(0).Max();
        list.Size = new Size(Math.Max(minWidth, textWidth + 12), Math.Min(items.Count, MaxVisibleRows) * list.ItemHeight + 4);

        var popup = new ToolStripDropDown { Padding = Padding.Empty, BackColor = list.BackColor };
        popup.Items.Add(new ToolStripControlHost(list) { AutoSize = false, Size = list.Size, Margin = Padding.Empty, Padding = Padding.Empty });

        void Pick(int index)
        {
            if (index < 0) return;
            popup.Close();
            onPick(index);
        }
        list.MouseClick += (_, e) => Pick(list.IndexFromPoint(e.Location));
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) Pick(list.SelectedIndex); };

        popup.Show(anchorScreen);
        list.Focus();
    }
}
