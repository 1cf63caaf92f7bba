/*
 * Ties the arena viewport to the Editor through the window's menus, selection-target strip, status
 * bar and drag and drop. InitializeComponent creates every control during construction. The labels
 * and check marks change only when UseEditor, the On... methods or RefreshButtons are called. File
 * commands pass through AskSaveChanges before the Editor creates, loads or saves, while
 * CurrentFilename and the title track the arena's file. A drop becomes a world position for
 * DropObject, which adds a copy through the Editor and moves it via the undo system.
 */
using System;
using System.IO;
using System.Windows.Forms;

using Microsoft.Xna.Framework;

using GameWork;
using GameWork.Graphics;
using GameWork.Types;
using Inversion2D;

namespace Inversion2DEditor
{
    /// <summary>
    /// The editor's main window. It hosts the arena viewport, the File menu (new, open, save), the
    /// View menu, the collision selection-target buttons and a status bar, and it is the drop
    /// target for the objects dragged out of the BrowserForm.
    /// </summary>
    public class ViewportForm : Form
    {
        public ArenaEditorViewportControl arenaEditorViewportControl1;

        Editor Editor;
        /// <summary>
        /// Null until the arena is opened or saved under a name; SaveLevel treats null as unnamed,
        /// and NewLevel resets it.
        /// </summary>
        string CurrentFilename;

        MenuStrip MainMenu;
        ToolStrip SelectionTargetToolStrip;
        /// <summary>
        /// Index i stands for ESelectionTarget value i; RefreshButtons and
        /// SelectionTargetButtonClick both convert between the two by position.
        /// </summary>
        ToolStripButton[] SelectionTargetButtons;
        ToolStripMenuItem ShowGridMenuItem;
        ToolStripMenuItem PerspectiveCameraMenuItem;
        StatusStrip StatusBar;
        ToolStripStatusLabel EditModeLabel;
        ToolStripStatusLabel EditTargetLabel;
        ToolStripStatusLabel GridSizeLabel;

        public ViewportForm(Editor editor)
        {
            Editor = editor;
            InitializeComponent();
        }

        /// <summary> Binds the viewport to the editor; called once the editor is initialised. </summary>
        public void UseEditor(Editor editor)
        {
            Editor = editor;
            arenaEditorViewportControl1.UseEditor(editor);
            // The status labels and check marks are written only by calls like these, so they are
            // brought in line with the newly bound editor here.
            OnEditModeChanged();
            OnEditTargetChanged();
            RefreshButtons();
        }

        public void OnClose()
        {
            arenaEditorViewportControl1.OnClose();
        }

        public void OnGridSizeChanged()
        {
            GridSizeLabel.Text = "Grid: " + arenaEditorViewportControl1.CollEd.GridSize;
        }

        public void OnEditModeChanged()
        {
            EditModeLabel.Text = "Mode: " + Editor.GetEditMode();
        }

        public void OnEditTargetChanged()
        {
            EditTargetLabel.Text = "Target: " + Editor.GetEditTarget();
        }

        public void RefreshButtons()
        {
            CollisionEditor collEd = arenaEditorViewportControl1.CollEd;
            for (int i = 0; i < SelectionTargetButtons.Length; ++i)
            {
                // A button is checked only when a collision editor exists and the numeric value of
                // its selection target equals the button's index. A target of 2 checks the third
                // button, Points; with no CollEd, every button is cleared.
                SelectionTargetButtons[i].Checked = null != collEd && (int)collEd.GetSelectionTargetType() == i;
            }
            ShowGridMenuItem.Checked = null != collEd && collEd.bSnapToGrid;
            PerspectiveCameraMenuItem.Checked = arenaEditorViewportControl1.IsUsingPerspectiveCamera();
        }

        //----------------------------------
        // File menu

        public void NewLevel(object sender, EventArgs e)
        {
            if (!AskSaveChanges())
                return;
            Editor.CreateNewLevel();
            // Cleared so the next Save asks for a name instead of writing over the file the
            // previous arena came from.
            CurrentFilename = null;
            Text = "Inversion2D Editor";
        }

        public void OpenLevel(object sender, EventArgs e)
        {
            if (!AskSaveChanges())
                return;
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Arenas (*.inv;*.txt)|*.inv;*.txt|All files (*.*)|*.*";
            dialog.InitialDirectory = Path.Combine(FileHelpers.GetGameDataPath(), "Arena");
            if (DialogResult.OK != dialog.ShowDialog(this))
                return;

            Editor.LoadLevel(dialog.FileName);
            CurrentFilename = dialog.FileName;
            Text = "Inversion2D Editor - " + CurrentFilename;
        }

        public void SaveLevel(object sender, EventArgs e)
        {
            // An arena that was never opened or saved has no name, so Save falls through to Save
            // As.
            if (null == CurrentFilename)
            {
                SaveLevelAs(sender, e);
                return;
            }

            if (!Editor.SaveLevel(CurrentFilename))
                MessageBox.Show("Could not save " + CurrentFilename);
        }

        public void SaveLevelAs(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Binary arena (*.inv)|*.inv|Text arena (*.txt)|*.txt";
            dialog.InitialDirectory = Path.Combine(FileHelpers.GetGameDataPath(), "Arena");
            if (DialogResult.OK != dialog.ShowDialog(this))
                return;

            if (!Editor.SaveLevel(dialog.FileName))
            {
                MessageBox.Show("Could not save " + dialog.FileName);
                return;
            }
            // The new name is taken only after a successful save, so a failed Save As keeps the
            // old target and title.
            CurrentFilename = dialog.FileName;
            Text = "Inversion2D Editor - " + CurrentFilename;
        }

        /// <summary>
        /// Before the arena is replaced or the editor closes: when it has unsaved changes, asks
        /// whether to save it first. False when the user cancels or the save did not happen.
        /// </summary>
        bool AskSaveChanges()
        {
            if (!Editor.IsDirty())
                return true;

            DialogResult answer = MessageBox.Show(this, "Save changes to the arena?", "Save Changes?", MessageBoxButtons.YesNoCancel);
            // Yes saves, through Save As when the arena is unnamed, and goes ahead only if the
            // arena is no longer dirty, which catches a cancelled dialog or a failed save. No goes
            // ahead unsaved. Cancel, or closing the box, returns false.
            if (DialogResult.Yes == answer)
                SaveLevel(this, EventArgs.Empty);
            return DialogResult.No == answer || !Editor.IsDirty();
        }

        //----------------------------------
        // Drag and drop from the BrowserForm

        void ViewportDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Copy;
        }

        void ViewportDragDrop(object sender, DragEventArgs e)
        {
            string[] formats = e.Data.GetFormats();
            if (0 == formats.Length)
                return;

            // Only the first data format is read. The drop point is the viewport's current mouse
            // position turned into world coordinates, not the screen point carried by the event.
            DropObject(e.Data.GetData(formats[0]), arenaEditorViewportControl1.ConvertScreenPosToWorldPos(arenaEditorViewportControl1.GetMousePos()));
        }

        /// <summary>
        /// Places a copy of a BrowserForm payload at worldPos. An image dropped on a block textures
        /// the block; elsewhere it becomes a sprite.
        /// </summary>
        public void DropObject(object payload, Vector2 worldPos)
        {
            Sprite2DAnimating image = payload as Sprite2DAnimating;
            if (null != image)
            {
                // True means the image went onto blocks at that point, so no sprite is made.
                if (Editor.CollEd.SetTextureOnBlocks(image.TextureName, worldPos))
                    return;

                GameSprite sprite = new GameSprite();
                sprite.Init(worldPos, image.Size, image.XAxis, image.Color, image.RenderPasses, image.Layer, null, image.TextureName, 0, false, 1, 1);
                Editor.AddSprite(sprite);
                return;
            }

            // The browser hands out the same prefab instance on every drag, so each drop places a copy.
            object copy = Duplicator.Duplicate(payload, true);
            ScriptableObject scriptable = copy as ScriptableObject;
            if (null != scriptable)
                scriptable.SetGuid(TypeHelpers.CreateGuid());

            Arena arena = Editor.CurrentArena;
            if (copy is SpawnPoint)
                Editor.AddSpawnPoint((SpawnPoint)copy);
            else if (copy is Portal)
                Editor.AddPortal((Portal)copy);
            else if (copy is ExitPoint)
                Editor.AddExitPoint((ExitPoint)copy);
            else if (copy is Pickup)
                Editor.AddPickup((Pickup)copy);
            else if (copy is PickupSpawnPoint)
                Editor.AddPickupSpawnPoint((PickupSpawnPoint)copy);
            else if (copy is NavPoint)
                Editor.AddNavPoint((NavPoint)copy);
            else if (copy is PickupSpawner)
                Editor.AddEntity(new EditablePickupSpawner(arena, (PickupSpawner)copy));
            else if (copy is FoliageInstance)
                Editor.AddEntity(new EditableFoliageInstance(arena, (FoliageInstance)copy));
            else
                return;

            Guid guid = (null != scriptable) ? scriptable.GetGuid() : ((IEntity)copy).GetGuid();
            // The object registered under that guid is translated by worldPos with z 0 and then
            // updated; if none is registered, it stays where the Add call put it.
            EditableObject placed = UndoSystem.GetUndoSystem().GetObject(guid);
            if (null != placed)
            {
                placed.Translate(new Vector3(worldPos, 0));
                placed.Update();
            }
        }

        //----------------------------------
        // Form events

        void SelectionTargetButtonClick(object sender, EventArgs e)
        {
            // The sender's position in SelectionTargetButtons becomes the target value, so the
            // fourth button, Edges, sets value 3.
            int index = Array.IndexOf(SelectionTargetButtons, sender);
            arenaEditorViewportControl1.CollEd.SetSelectionTargetType((CollisionEditor.ESelectionTarget)index);
            RefreshButtons();
        }

        void ShowHotkeys(object sender, EventArgs e)
        {
            // A HotkeysForm that was closed has been disposed, so a new one is built; one that is
            // still open is reused and just shown again.
            if (null == Editor.HotkeysForm || Editor.HotkeysForm.IsDisposed)
                Editor.HotkeysForm = new HotkeysForm(arenaEditorViewportControl1);
            Editor.HotkeysForm.Show();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling the save prompt keeps the window open; secondary forms are closed only
            // when closing goes ahead.
            if (!AskSaveChanges())
            {
                e.Cancel = true;
                return;
            }
            Editor.CloseSecondaryForms();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The viewport is added first and the status bar last. Docking is laid out from the
        /// last-added control back, so the status bar takes the bottom, then the menu takes the top
        /// and the selection strip the band below it, and the fill-docked viewport gets what
        /// remains.
        /// </summary>
        void InitializeComponent()
        {
            arenaEditorViewportControl1 = new ArenaEditorViewportControl();
            MainMenu = new MenuStrip();
            SelectionTargetToolStrip = new ToolStrip();
            StatusBar = new StatusStrip();
            SuspendLayout();

            // File and View menus
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("&New", null, NewLevel, Keys.Control | Keys.N));
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Open...", null, OpenLevel, Keys.Control | Keys.O));
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("&Save", null, SaveLevel, Keys.Control | Keys.S));
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("Save &As...", null, SaveLevelAs));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, delegate { Close(); }));

            ToolStripMenuItem viewMenu = new ToolStripMenuItem("&View");
            ShowGridMenuItem = new ToolStripMenuItem("Snap to &Grid", null, delegate { arenaEditorViewportControl1.ToggleGrid(); RefreshButtons(); });
            PerspectiveCameraMenuItem = new ToolStripMenuItem("&Perspective Camera", null, delegate { arenaEditorViewportControl1.ToggleCameraProjectionType(); });
            viewMenu.DropDownItems.Add(ShowGridMenuItem);
            viewMenu.DropDownItems.Add(PerspectiveCameraMenuItem);
            viewMenu.DropDownItems.Add(new ToolStripMenuItem("&Hotkeys...", null, ShowHotkeys));

            MainMenu.Items.Add(fileMenu);
            MainMenu.Items.Add(viewMenu);
            MainMenu.Dock = DockStyle.Top;

            // Selection target buttons, in CollisionEditor.ESelectionTarget order
            SelectionTargetButtons = new ToolStripButton[]
            {
                new ToolStripButton("Blocks", Properties.Resources.SelectionTypeBlocks, SelectionTargetButtonClick),
                new ToolStripButton("Elements", Properties.Resources.SelectionTypeElements, SelectionTargetButtonClick),
                new ToolStripButton("Points", Properties.Resources.SelectionTypePoints, SelectionTargetButtonClick),
                new ToolStripButton("Edges", Properties.Resources.SelectionTypeEdges, SelectionTargetButtonClick),
            };
            SelectionTargetToolStrip.Items.AddRange(SelectionTargetButtons);
            SelectionTargetToolStrip.Dock = DockStyle.Top;

            EditModeLabel = new ToolStripStatusLabel();
            EditTargetLabel = new ToolStripStatusLabel();
            GridSizeLabel = new ToolStripStatusLabel();
            StatusBar.Items.AddRange(new ToolStripItem[] { EditModeLabel, EditTargetLabel, GridSizeLabel });

            // The viewport is a direct child: it reaches this form through its Parent.
            arenaEditorViewportControl1.Dock = DockStyle.Fill;
            arenaEditorViewportControl1.AllowDrop = true;
            arenaEditorViewportControl1.DragEnter += ViewportDragEnter;
            arenaEditorViewportControl1.DragDrop += ViewportDragDrop;

            ClientSize = new System.Drawing.Size(1024, 768);
            Controls.Add(arenaEditorViewportControl1);
            Controls.Add(SelectionTargetToolStrip);
            Controls.Add(MainMenu);
            Controls.Add(StatusBar);
            MainMenuStrip = MainMenu;
            Text = "Inversion2D Editor";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
