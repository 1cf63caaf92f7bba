using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Xunit;

using Inversion2D;
using Inversion2DEditor;

namespace Editor.Tests
{
    /// <summary>
    /// The editor's file jobs around its main window: an image dropped from the browser's Images
    /// tab, a failed Save As and the question about unsaved changes. The modal windows these open
    /// are answered from the test thread while the editor's thread waits in them.
    /// </summary>
    [Collection("Editor")]
    public class EditorFileTests
    {
        readonly EditorFixture F;
        Inversion2DEditor.Editor Ed { get { return F.Editor; } }

        public EditorFileTests(EditorFixture fixture)
        {
            F = fixture;
            F.NewLevel();
        }

        /// <summary> Runs a command on the editor's thread as its menu item does, without waiting for it. </summary>
        void Start(Action command)
        {
            Ed.ViewportForm.BeginInvoke((MethodInvoker)delegate { command(); });
        }

        /// <summary> Waits for the window titled title to show, then answers it on the editor's thread. </summary>
        void Answer(string title, Action<Form> answer)
        {
            bool answered = false;
            for (int i = 0; i < 300 && !answered; ++i)
            {
                F.Run(() =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == title);
                    if (null == dialog)
                        return;
                    answer(dialog);
                    answered = true;
                });
            }
            Assert.True(answered, "no window titled \"" + title + "\" showed");
        }

        static void Click(Form dialog, string button)
        {
            EditorJobs.AllControls(dialog).OfType<Button>().First(b => b.Text == button).PerformClick();
        }

        /// <summary> Waits for the browser's Images tab to show the thumbnail whose path ends with name. </summary>
        Control Thumbnail(string name)
        {
            Control found = null;
            for (int i = 0; i < 300 && null == found; ++i)
            {
                F.Run(() =>
                {
                    TabControl tabs = EditorJobs.AllControls(Ed.BrowserForm).OfType<TabControl>().First();
                    tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Text == "Images");
                    found = EditorJobs.AllControls(tabs.SelectedTab).FirstOrDefault(c => c.Name.EndsWith(Path.DirectorySeparatorChar + name));
                });
            }
            Assert.True(null != found, "the Images tab shows no " + name);
            return found;
        }

        [Fact]
        public void Image_dropped_from_the_images_tab_is_saved_relative_to_Tex()
        {
            string file = Path.Combine(Path.GetTempPath(), "EditorImageArena.inv");
            // Pressing a folder's thumbnail opens it; pressing an image's starts its drag.
            Control folder = Thumbnail("Characters");
            F.Run(() => EditorJobs.UserEdits(folder));
            Control image = Thumbnail("CharacterPucks.png");
            F.Run(() =>
            {
                Ed.ViewportForm.DropObject(image.Tag, new Vector2(2, 3));
                Assert.True(Ed.SaveLevel(file));
                Ed.ViewportForm.NewLevel(null, EventArgs.Empty);
                Ed.LoadLevel(file);
                Assert.Equal(1, Ed.CurrentArena.Sprites.Count);
                Assert.Equal(Path.Combine("Characters", "CharacterPucks.png"), Ed.CurrentArena.Sprites[0].TextureName);
                EditorJobs.AllControls(Ed.BrowserForm).OfType<TabControl>().First().SelectedIndex = 0;
            });
        }

        [Fact]
        public void Failed_save_as_keeps_the_title_and_the_current_file()
        {
            FieldInfo currentFilename = typeof(ViewportForm).GetField("CurrentFilename", BindingFlags.Instance | BindingFlags.NonPublic);
            string title = null;
            F.Run(() => title = Ed.ViewportForm.Text);

            Start(() => Ed.ViewportForm.SaveLevelAs(null, EventArgs.Empty));
            Answer("Save As", dialog =>
            {
                EditorJobs.AllControls(dialog).OfType<ComboBox>().First(c => ComboBoxStyle.DropDown == c.DropDownStyle).Text = Path.Combine(Path.GetTempPath(), "EditorMissingFolder", "Arena.inv");
                Click(dialog, "Save");
            });
            Answer("", message => Click(message, "OK"));
            F.Run(() =>
            {
                Assert.Equal(title, Ed.ViewportForm.Text);
                Assert.Null(currentFilename.GetValue(Ed.ViewportForm));
            });
        }

        [Fact]
        public void Failed_save_keeps_the_open_block()
        {
            // A folder stands where the arena file goes, so the save cannot move its file there.
            string file = Path.Combine(Path.GetTempPath(), "EditorFolderArena.inv");
            Directory.CreateDirectory(file);
            try
            {
                F.Run(() =>
                {
                    Ed.CollEd.AddPointToCurrentCreationBlock(new Vector2(0, 0));
                    Ed.CollEd.AddPointToCurrentCreationBlock(new Vector2(2, 0));
                    Assert.False(Ed.SaveArena(Ed.CurrentArena, file));
                    Assert.Equal(1, Ed.CurrentArena.Blocks.Count);
                });
            }
            finally
            {
                Directory.Delete(file);
                File.Delete(file + ".tmp");
            }
        }

        [Fact]
        public void New_open_and_exit_ask_about_unsaved_changes_and_cancel_keeps_the_arena()
        {
            F.Run(() => Ed.ViewportForm.DropObject(new NavPoint(Matrix.Identity), Vector2.Zero));
            foreach (Action command in new Action[] { () => Ed.ViewportForm.NewLevel(null, EventArgs.Empty), () => Ed.ViewportForm.OpenLevel(null, EventArgs.Empty), Ed.ViewportForm.Close })
            {
                Start(command);
                Answer("Save Changes?", question => Click(question, "Cancel"));
                F.Run(() =>
                {
                    Assert.Equal(1, Ed.CurrentArena.NavPoints.Count);
                    Assert.True(Ed.ViewportForm.Visible);
                });
            }

            // "No" drops the edit, and the new arena has no changes to ask about.
            Start(() => Ed.ViewportForm.NewLevel(null, EventArgs.Empty));
            Answer("Save Changes?", question => Click(question, "No"));
            F.Run(() =>
            {
                Assert.Equal(0, Ed.CurrentArena.NavPoints.Count);
                Assert.False(Ed.IsDirty());
            });
        }
    }
}
