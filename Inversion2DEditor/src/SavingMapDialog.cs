using System;
using System.Windows.Forms;

namespace Inversion2DEditor
{
    /// <summary>
    /// Shown while a map is saved before the game is launched: once shown it saves MapFilename
    /// through Editor.SaveLevel, records the outcome in SaveState and closes.
    /// </summary>
    public class SavingMapDialog : Form
    {
        public enum ESaveState
        {
            NotSaved,
            Success,
            Failure
        }

        public Label InfoText;
        public Editor Editor;
        public string MapFilename;
        public ESaveState SaveState = ESaveState.NotSaved;

        public SavingMapDialog()
        {
            InfoText = new Label();
            InfoText.Dock = DockStyle.Fill;
            InfoText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            ClientSize = new System.Drawing.Size(420, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ControlBox = false;
            Controls.Add(InfoText);

            Shown += delegate { Save(); };
        }

        public void Save()
        {
            Refresh();
            SaveState = Editor.SaveLevel(MapFilename) ? ESaveState.Success : ESaveState.Failure;
            Close();
        }
    }
}
