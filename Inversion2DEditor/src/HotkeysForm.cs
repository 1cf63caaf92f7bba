/*
 * Fills a window with a full-row-select details list of the given viewport's hotkey bindings, one
 * row per binding in the order HotKeys yields them, with the key in the first column and the
 * description in the second. The rows are read once, when the form is built, so later changes to
 * the bindings show only in a newly made form.
 */
using System;
using System.Windows.Forms;

namespace Inversion2DEditor
{
    /// <summary> Lists the hotkeys of a viewport with their descriptions. </summary>
    public class HotkeysForm : Form
    {
        public ListView HotkeyList;

        public HotkeysForm(EditorViewportControl viewport)
        {
            Text = "Hotkeys";
            ClientSize = new System.Drawing.Size(420, 560);

            HotkeyList = new ListView();
            HotkeyList.Dock = DockStyle.Fill;
            HotkeyList.View = View.Details;
            HotkeyList.FullRowSelect = true;
            HotkeyList.Columns.Add("Key", 160);
            HotkeyList.Columns.Add("Action", 240);

            foreach (EditorViewportControl.HotKeyBinding binding in viewport.HotKeys)
            {
                string key = binding.HotKey.ToString();
                // MouseButtons.None marks a keyboard-only binding; any other binding gets its
                // mouse buttons appended after " + ".
                if (MouseButtons.None != binding.MouseButtons)
                    key += " + " + binding.MouseButtons;
                HotkeyList.Items.Add(new ListViewItem(new string[] { key, binding.Description }));
            }

            Controls.Add(HotkeyList);
        }
    }
}
