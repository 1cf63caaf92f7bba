/*
 * Starts the editor program once, on a single-threaded-apartment thread of its own, and drives it
 * from the tests through a shared fixture. Each step runs by Invoke on the viewport window, so
 * every touch of the editor happens on the editor's thread. EditorFixture owns that thread and the
 * editor instance it finds, and EditorCollection shares the fixture with every class in the Editor
 * collection. Test parallelization is off for the assembly, so the tests take the editor one at a
 * time, each test class's constructor first calling NewLevel to start from an empty arena.
 * EditorJobs works the editor through its actions, tools and forms as input would. PlayTest starts
 * a separate editor process and drives its windows from outside to launch the game.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Xunit;

using Inversion2D;
using Inversion2DEditor;

using Keys = System.Windows.Forms.Keys;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Editor.Tests
{
    /// <summary>
    /// Starts the editor once through its own entry point (Program.Main, on a UI thread of its
    /// own) and runs each test's steps on that thread.
    /// </summary>
    public class EditorFixture : IDisposable
    {
        /// <summary>
        /// Set once the editor's static instance is found; every test reads it through Ed.
        /// </summary>
        public Inversion2DEditor.Editor Editor;
        /// <summary>
        /// The thread that runs the editor's entry point, and with it the message loop, for the
        /// whole run.
        /// </summary>
        readonly Thread UiThread;
        /// <summary>
        /// Holds whatever the entry point throws, so a failure can name the exception instead of
        /// only timing out.
        /// </summary>
        Exception StartError;

        public EditorFixture()
        {
            // Points the working directory at the test output folder, so relative paths the editor
            // uses resolve there rather than wherever the host started.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Assembly editorAssembly = typeof(Inversion2DEditor.Editor).Assembly;
            // The editor keeps its running instance in this private static field, and the loop
            // below polls it to know when start-up is done.
            FieldInfo theEditor = typeof(Inversion2DEditor.Editor).GetField("TheEditor", BindingFlags.Static | BindingFlags.NonPublic);

            // GameWork loads the process's own assembly by the process name; in the editor's own
            // run that is the editor, here it is the test host, so that name is answered with the editor.
            string hostName = Process.GetCurrentProcess().ProcessName;
            // The handler is only asked about names the runtime could not load on its own; every
            // other name gets null, so that load fails as it would have.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                new AssemblyName(args.Name).Name == hostName ? editorAssembly : null;

            UiThread = new Thread(() =>
            {
                // Invoke holds this thread for as long as the editor's entry point runs; the entry
                // point takes no arguments here, so null is passed for them.
                try { editorAssembly.EntryPoint.Invoke(null, null); }
                catch (Exception e) { StartError = e; }
            });
            // Windows Forms needs a single-threaded apartment for its windows, dialogs and
            // clipboard.
            UiThread.SetApartmentState(ApartmentState.STA);
            // As a background thread it cannot keep the test process alive if the editor never
            // closes.
            UiThread.IsBackground = true;
            UiThread.Start();

            // Polls up to 1200 times at 100 ms, about two minutes, until the viewport window has a
            // handle and is shown, and stops early once the entry point has thrown.
            for (int i = 0; i < 1200; ++i)
            {
                Editor = (Inversion2DEditor.Editor)theEditor.GetValue(null);
                if (null != Editor && null != Editor.ViewportForm && Editor.ViewportForm.IsHandleCreated && Editor.ViewportForm.Visible)
                    break;
                if (null != StartError)
                    break;
                Thread.Sleep(100);
            }
            // The message carries StartError, which is empty when the start only timed out.
            Assert.True(null != Editor && Editor.ViewportForm.Visible, "the editor's viewport window did not open: " + StartError);
        }

        /// <summary>
        /// Catching inside the delegate keeps the exception out of the editor's own message loop;
        /// it is rethrown here with the original as its inner exception.
        /// </summary>
        public void Run(Action action)
        {
            // The pause gives the editor's thread time to run its loop, paint and handle queued
            // messages between two steps. Later steps rely on this, for example the free transform
            // box being fitted when the viewport draws.
            Thread.Sleep(100);
            // Fails with a message instead of blocking in Invoke once the editor thread has ended
            // or its window handle is gone.
            Assert.True(UiThread.IsAlive && Editor.ViewportForm.IsHandleCreated, "the editor has stopped: " + StartError + " disposed: " + Editor.ViewportForm.IsDisposed);
            Exception error = null;
            Editor.ViewportForm.Invoke((MethodInvoker)delegate
            {
                try { action(); }
                catch (Exception e) { error = e; }
            });
            if (null != error)
                throw new Exception("UI step failed: " + error.Message, error);
        }

        /// <summary> Opens a new arena for the next test; the edits of the test before are dropped unasked. </summary>
        public void NewLevel()
        {
            Run(() =>
            {
                // Both dirty flags are cleared first, so NewLevel finds nothing unsaved and opens
                // no Save Changes question, which would block this Invoke.
                Editor.bDirty = false;
                Editor.CollEd.bDirty = false;
                Editor.ViewportForm.NewLevel(null, EventArgs.Empty);
            });
        }

        public void Dispose()
        {
            // BeginInvoke queues the close without waiting, and the cleared dirty flags mean
            // closing asks no question.
            Editor.ViewportForm.BeginInvoke((MethodInvoker)delegate { Editor.bDirty = false; Editor.CollEd.bDirty = false; Editor.ViewportForm.Close(); });
            // Waits at most 30 seconds; since the thread is a background one, it cannot hold the
            // process open past that.
            UiThread.Join(30000);
        }
    }

    /// <summary>
    /// Binds the name used by every [Collection("Editor")] class to one shared EditorFixture, which
    /// is built before the first of those classes and disposed after the last.
    /// </summary>
    [CollectionDefinition("Editor")]
    public class EditorCollection : ICollectionFixture<EditorFixture> { }

    [Collection("Editor")]
    public class EditorJobs
    {
        readonly EditorFixture F;
        Inversion2DEditor.Editor Ed { get { return F.Editor; } }
        /// <summary>
        /// The control inside the viewport window that holds the edit-mode actions and the current
        /// tool.
        /// </summary>
        ArenaEditorViewportControl View { get { return Ed.ViewportForm.arenaEditorViewportControl1; } }

        public EditorJobs(EditorFixture fixture)
        {
            F = fixture;
            F.NewLevel();
        }

        /// <summary> Draws a closed rectangle in draw mode, as clicks and Space do. </summary>
        EditableCollisionBlock DrawBlock(float x, float y, float width, float height)
        {
            // Switches to draw mode as the D key would, with no mouse button and a zero position.
            View.SetDrawEditModeAction(Keys.D, MouseButtons.None, Vector2.Zero);
            // The corners go in order (x,y), (x+w,y), (x+w,y+h), (x,y+h); for example,
            // DrawBlock(0,0,4,2) gives (0,0), (4,0), (4,2), (0,2).
            Ed.CollEd.AddPointToCurrentCreationBlock(new Vector2(x, y));
            Ed.CollEd.AddPointToCurrentCreationBlock(new Vector2(x + width, y));
            Ed.CollEd.AddPointToCurrentCreationBlock(new Vector2(x + width, y + height));
            Ed.CollEd.AddPointToCurrentCreationBlock(new Vector2(x, y + height));
            // Closing the block adds it to the arena as its last block, which the next line picks
            // up.
            View.CloseCurrentCreationBlockAction(Keys.Space, MouseButtons.None, Vector2.Zero);
            Arena.CollisionBlock block = Ed.CurrentArena.Blocks[Ed.CurrentArena.Blocks.Count - 1];
            // The arena's block is the stored data; the undo system maps its guid to the editable
            // object that tests select and transform.
            return (EditableCollisionBlock)UndoSystem.GetUndoSystem().GetObject(block.GetGuid());
        }

        /// <summary> A left-button drag of the current tool, as the viewport's mouse handlers pass it on. </summary>
        void Drag(Vector2 from, Vector2 to)
        {
            // Calls the tool's down, drag and up handlers in turn, passing the same point for both
            // position arguments and, in the drag, the start point and the offset to - from twice.
            EditorViewportTool tool = View.CurrentTool;
            // A false return means the tool did not take the press, and this assertion names the
            // tool and the point.
            Assert.True(tool.ProcessMouseDown(View, from, from, MouseButtons.Left), tool.GetType().Name + " refused a drag from " + from);
            tool.ProcessMouseDrag(View, to, to, MouseButtons.Left, from, to - from, from, to - from);
            tool.ProcessMouseUp(View, to, to, MouseButtons.Left);
        }

        static Vector2 Size(EditableObject obj)
        {
            BoundingBox box = obj.GetBoundingBox();
            // Width and height of the axis-aligned bounding box; for example, a 4 by 2 block
            // turned a quarter gives (2, 4).
            return new Vector2(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
        }

        static Vector2 Center(EditableObject obj)
        {
            BoundingBox box = obj.GetBoundingBox();
            // Midpoint of the box, so a 2 by 2 block drawn at the origin has its centre at (1, 1).
            return new Vector2(box.Max.X + box.Min.X, box.Max.Y + box.Min.Y) * 0.5f;
        }

        /// <summary> A point on the left edge of a rectangular block (blocks are picked by their edges). </summary>
        static Vector2 OnEdge(EditableObject obj)
        {
            BoundingBox box = obj.GetBoundingBox();
            // Lies on the Min.X edge a quarter of the way from Min.Y to Max.Y, away from the
            // corners and the middle; for a box from (1,0) to (5,2) that is (1, 0.5).
            return new Vector2(box.Min.X, box.Min.Y + Size(obj).Y * 0.25f);
        }

        static void AssertNear(Vector2 expected, Vector2 actual)
        {
            // Allows 0.01 world units of float rounding from rotating and scaling.
            Assert.True(Vector2.Distance(expected, actual) < 0.01f, "expected " + expected + ", got " + actual);
        }

        [Fact]
        public void Starts_with_browser_and_viewport_windows()
        {
            F.Run(() =>
            {
                Assert.True(Ed.BrowserForm.Visible);
                Assert.True(Ed.ViewportForm.Visible);
                Assert.NotNull(Ed.CurrentArena);
                Assert.Same(Ed.MainScene, View.GetScene());
            });
        }

        [Fact]
        public void Block_is_saved_to_inv_and_opened_again()
        {
            string file = Path.Combine(Path.GetTempPath(), "EditorTestArena.inv");
            F.Run(() =>
            {
                // A 2 by 2 block has four control points, and these must survive the save and the
                // load.
                DrawBlock(0, 0, 2, 2);
                Assert.Equal(1, Ed.CurrentArena.Blocks.Count);
                Assert.True(Ed.SaveLevel(file));

                // NewLevel empties the arena, so only the load below can bring the block back.
                Ed.ViewportForm.NewLevel(null, EventArgs.Empty);
                Assert.Equal(0, Ed.CurrentArena.Blocks.Count);
                Ed.LoadLevel(file);
                Assert.Equal(1, Ed.CurrentArena.Blocks.Count);
                Assert.Equal(4, Ed.CurrentArena.Blocks[0].ControlPoints.Length);
            });
        }

        [Fact]
        public void Object_dropped_from_the_browser_is_placed()
        {
            F.Run(() =>
            {
                NavPoint prefab = new NavPoint(Matrix.Identity);
                // The same prefab object dropped twice gives two placed NavPoints, each centred
                // where it was dropped.
                Ed.ViewportForm.DropObject(prefab, new Vector2(3, 4));
                Ed.ViewportForm.DropObject(prefab, new Vector2(-1, 2));

                Assert.Equal(2, Ed.CurrentArena.NavPoints.Count);
                AssertNear(new Vector2(3, 4), Center(UndoSystem.GetUndoSystem().GetObject(Ed.CurrentArena.NavPoints[0].GetGuid())));
                AssertNear(new Vector2(-1, 2), Center(UndoSystem.GetUndoSystem().GetObject(Ed.CurrentArena.NavPoints[1].GetGuid())));
            });
        }

        [Fact]
        public void Block_is_selected_moved_rotated_and_scaled()
        {
            EditableCollisionBlock block = null;
            F.Run(() =>
            {
                block = DrawBlock(0, 0, 4, 2);
                Ed.ClearSelectedObjects();
                Ed.SelectObject(block, ESelectionUpdate.Replace);
                Assert.True(Ed.IsSelected(block));

                View.SetTranslateEditModeAction(Keys.T, MouseButtons.None, Vector2.Zero);
                Ed.BeginEditTransaction();
                // Moving by (3,0) takes the 4 by 2 block's centre from (2,1) to (5,1).
                Assert.True(Ed.TranslateSelection(new Vector2(3, 0)));
                Ed.FinishEditTransaction();
                AssertNear(new Vector2(5, 1), Center(block));
            });

            // Drags start on the block's edge, away from the widget's arrows, and turn or stretch
            // around the widget's pivot. The editor runs its loop between the steps.
            F.Run(() =>
            {
                View.SetRotateEditModeAction(Keys.R, MouseButtons.None, Vector2.Zero);
                // The drag ends at the start point turned a quarter around the pivot: offset
                // (dx,dy) becomes (-dy,dx), which swaps the 4 by 2 box to 2 by 4.
                Vector2 pivot = View.CurrentTool.GetLocation();
                Vector2 start = OnEdge(block);
                Drag(start, pivot + new Vector2(-(start - pivot).Y, (start - pivot).X));
                AssertNear(new Vector2(2, 4), Size(block));
            });

            F.Run(() =>
            {
                View.SetScaleEditModeAction(Keys.S, MouseButtons.None, Vector2.Zero);
                Vector2 pivot = View.CurrentTool.GetLocation();
                Vector2 start = OnEdge(block);
                // The drag ends twice as far from the pivot as it started, which doubles the 2 by
                // 4 box to 4 by 8.
                Drag(start, pivot + (start - pivot) * 2);
                AssertNear(new Vector2(4, 8), Size(block));
            });

            // Auto-Compute Pivots from the context menu with the block's vertices selected moves
            // the block's pivot to its centre; Set Pivot offers and keeps it.
            F.Run(() =>
            {
                // The pivot options act on selected points, so point selection is switched on here
                // and set back to blocks in finally, even when a step fails, so the next test
                // starts in block mode.
                Ed.CollEd.SetSelectionTargetType(CollisionEditor.ESelectionTarget.Points);
                try
                {
                    Ed.OnRightClickOption(CollisionEditor.ComputePivotString);
                    Ed.OnRightClickOption(CollisionEditor.SetCenterString);
                    // Set Center opens a property form, and clicking its OK accepts the pivot it
                    // offers.
                    Application.OpenForms.OfType<ReflectionBasedEditingForm>().Last().OKButton.PerformClick();
                }
                finally { Ed.CollEd.SetSelectionTargetType(CollisionEditor.ESelectionTarget.Blocks); }
                // Only X and Y of the transform's translation are compared against the bounding
                // box centre.
                AssertNear(Center(block), new Vector2(block.GetTransform().Translation.X, block.GetTransform().Translation.Y));
            });
        }

        [Fact]
        public void Block_is_free_transformed_and_cut()
        {
            EditableCollisionBlock block = null;
            F.Run(() =>
            {
                block = DrawBlock(0, 0, 2, 2);
                Ed.ClearSelectedObjects();
                Ed.SelectObject(block, ESelectionUpdate.Replace);
                View.SetFreeTransformEditModeAction(Keys.F, MouseButtons.None, Vector2.Zero);
            });

            // The free transform box is fitted to the selection when the viewport draws.
            F.Run(() =>
            {
                // Drags the box's Max corner outward by (2,2); the check is loose, anything above
                // 2.5, because the exact size depends on how the tool maps the drag.
                Vector2 corner = new Vector2(block.GetBoundingBox().Max.X, block.GetBoundingBox().Max.Y);
                Drag(corner, corner + new Vector2(2, 2));
                Assert.True(Size(block).X > 2.5f, "free transform did not scale the block: " + Size(block));
            });

            F.Run(() =>
            {
                View.SetCuttingEditModeAction(Keys.K, MouseButtons.None, Vector2.Zero);
                Vector2 center = Center(block);
                // Click, move the mouse across the block, click again, then Return cuts.
                View.CurrentTool.MouseClickAction(View, Vector2.Zero, center + new Vector2(-10, 0.1f), MouseButtons.Left);
                View.CurrentTool.MouseHoverAction(View, Vector2.Zero, center + new Vector2(10, 0.1f));
                View.CurrentTool.MouseClickAction(View, Vector2.Zero, center + new Vector2(10, 0.1f), MouseButtons.Left);
                // ProcessCmdKey takes a message by reference, so a default one is passed with
                // Return as the key.
                Message msg = new Message();
                View.CurrentTool.ProcessCmdKey(View, ref msg, Keys.Return);
                Assert.Equal(2, Ed.CurrentArena.Blocks.Count);
            });
        }

        [Fact]
        public void Properties_are_edited_through_the_forms()
        {
            F.Run(() =>
            {
                Ed.ViewportForm.DropObject(new SpawnPoint(Vector2.Zero, 0, ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter, null, Guid.Empty, false), new Vector2(1, 1));
                EditableSpawnPoint spawn = (EditableSpawnPoint)UndoSystem.GetUndoSystem().GetObject(Ed.CurrentArena.SpawnPoints[0].GetGuid());
                Ed.SelectObject(spawn, ESelectionUpdate.Replace);
                Ed.EditSelectedItemProperties();
                ReflectionBasedEditingForm form = Application.OpenForms.OfType<ReflectionBasedEditingForm>().Last();
                // The form's fields are named after the properties, so the check box whose name
                // ends with IsSecondary edits that property.
                CheckBox secondary = AllControls(form).OfType<CheckBox>().First(c => c.Name.EndsWith("IsSecondary"));
                // Pressing the mouse on the field first marks it as edited before its value
                // changes.
                UserEdits(secondary);
                secondary.Checked = true;
                form.OKButton.PerformClick();
                Assert.True(spawn.IsSecondary);

                EditableCollisionBlock block = DrawBlock(0, 0, 2, 2);
                Ed.CollEd.ClearSelectedObjects();
                Ed.SelectObject(block, ESelectionUpdate.Replace);
                // The collision editor's own selection is cleared before the block is selected,
                // then the damage dialog opens for the selected blocks.
                Ed.CollEd.EditSelectedBlocksDamageData();
                BlockDamageDialog dialog = Application.OpenForms.OfType<BlockDamageDialog>().Last();
                // Only the amount inside InitialDamageGroupBox is set, and the assertion reads
                // InitialDamage back.
                GroupBox initial = AllControls(dialog).OfType<GroupBox>().First(g => g.Name == "InitialDamageGroupBox");
                NumericUpDown amount = AllControls(initial).OfType<NumericUpDown>().First(c => c.Name.EndsWith("DamageAmount"));
                UserEdits(amount);
                amount.Value = 7;
                dialog.OKButton.PerformClick();
                Assert.Equal(7.0f, block.InitialDamage.DamageAmount);
            });
        }

        /// <summary> The forms note a field as edited when the user presses a mouse button on it. </summary>
        internal static void UserEdits(Control control)
        {
            // OnMouseDown is protected on Control, so reflection raises it as a real press would,
            // without a window message.
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 1, 1, 0) });
        }

        /// <summary>
        /// Walks depth first: each child is returned, then all of its descendants, before its next
        /// sibling.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in AllControls(child))
                    yield return grandChild;
            }
        }

        [Fact]
        public void Undo_and_redo_a_drawn_block()
        {
            F.Run(() =>
            {
                EditableCollisionBlock block = DrawBlock(0, 0, 2, 2);
                Ed.ClearSelectedObjects();
                Ed.SelectObject(block, ESelectionUpdate.Replace);
                View.SetTranslateEditModeAction(Keys.T, MouseButtons.None, Vector2.Zero);
                Ed.BeginEditTransaction();
                Ed.TranslateSelection(new Vector2(5, 0));
                Ed.FinishEditTransaction();
                AssertNear(new Vector2(6, 1), Center(block));

                // Undo goes back to the centre before the move, (1,1), and redo returns it to
                // (6,1).
                View.UndoAction(Keys.Z | Keys.Control, MouseButtons.None, Vector2.Zero);
                AssertNear(new Vector2(1, 1), Center(block));
                View.RedoAction(Keys.Y | Keys.Control, MouseButtons.None, Vector2.Zero);
                AssertNear(new Vector2(6, 1), Center(block));
            });
        }

        [Fact]
        public void Block_is_copied_and_pasted_through_the_clipboard()
        {
            F.Run(() =>
            {
                EditableCollisionBlock block = DrawBlock(0, 0, 2, 2);
                Ed.ClearSelectedObjects();
                Ed.SelectObject(block, ESelectionUpdate.Replace);
                // Copy fills the current clipboard slot, and reading that slot into a fresh array
                // shows that one object was copied.
                View.CopyAction(Keys.C | Keys.Control, MouseButtons.None, Vector2.Zero);
                GameWork.DynamicArray<EditableObject> copied = new GameWork.DynamicArray<EditableObject>();
                Ed.Clipboards[Ed.GetClipboardIndex()].GetContents(copied);
                Assert.Equal(1, copied.Count);
                View.PasteAction(Keys.V | Keys.Control, MouseButtons.None, Vector2.Zero);
                Assert.Equal(2, Ed.CurrentArena.Blocks.Count);
            });
        }
    }

    /// <summary>
    /// Play-test through the editor program itself: its path to the game starts from the folder
    /// of the running exe, so it runs as its own process, driven with xdotool.
    /// </summary>
    [Collection("Editor")]
    public class PlayTest
    {
        readonly EditorFixture Fixture;

        public PlayTest(EditorFixture fixture)
        {
            Fixture = fixture;
        }

        /// <summary>
        /// Runs xdotool once and returns its trimmed standard output; the output is read fully
        /// before waiting, so a full pipe cannot stall the process.
        /// </summary>
        static string XDoTool(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Searches visible windows whose whole title matches name as a regex anchored with ^ and
        /// $, retrying every 100 ms. Returns the first window id, or null once the tries run out.
        /// </summary>
        static string WaitForWindow(string name, int tries)
        {
            for (int i = 0; i < tries; ++i)
            {
                string found = XDoTool("search --onlyvisible --name \"^" + name + "$\"");
                if (found.Length > 0)
                    return found.Split('\n')[0];
                Thread.Sleep(100);
            }
            return null;
        }

        [Fact]
        public void Play_test_starts_the_game_on_the_saved_arena()
        {
            // The editor's own output folder: the play-test looks for the game under the folder
            // whose name holds "Inversion2D".
            string folder = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "Editor.Tests"), "Inversion2DEditor");
            // The autosave is deleted first, so the existence check below shows that this play
            // test wrote a new one.
            string autosave = Path.Combine(folder, "Autosave", "Arena 1_autosave.inv");
            File.Delete(autosave);
            // The in-process editor's windows have the same titles and stand where the clicks go:
            // hide them meanwhile.
            Form[] shown = null;
            // The hidden forms are kept in shown, and finally shows them again.
            Fixture.Run(() => { shown = Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToArray(); foreach (Form f in shown) f.Hide(); });
            // The game inherits the editor's output, where it logs the arena it launches into.
            Process editor = Process.Start(new ProcessStartInfo("mono", "Inversion2DEditor.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
            StringBuilder output = new StringBuilder();
            // The handler runs on another thread, so lines are appended under a lock.
            editor.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            editor.BeginOutputReadLine();
            try
            {
                string window = WaitForWindow("Inversion2D Editor", 300);
                Assert.NotNull(window);
                // A pause so the editor can finish drawing before clicks go to it.
                Thread.Sleep(2000);
                // Right click in the viewport, pick the third entry "Launch this level in game",
                // then answer Yes. A busy machine may miss the menu: Escape and try again.
                string question = null;
                for (int attempt = 0; attempt < 10 && null == question; ++attempt)
                {
                    // Escape closes any menu left open by an earlier attempt; the click
                    // coordinates are relative to the window.
                    XDoTool("key --window " + window + " Escape");
                    XDoTool("mousemove --window " + window + " 512 400 click 3");
                    Thread.Sleep(1000);
                    XDoTool("mousemove --window " + window + " 572 456 click 1");
                    question = WaitForWindow("Launch Game\\?", 50);
                }
                Assert.NotNull(question);
                // Return presses the question's default button.
                XDoTool("key --window " + question + " Return");

                string gameCommand = null;
                int gamePid = 0;
                // Looks for a child of the editor process by scanning /proc, up to 200 rounds of
                // 50 ms.
                for (int i = 0; i < 200 && null == gameCommand; ++i)
                {
                    foreach (string dir in Directory.GetDirectories("/proc"))
                    {
                        try
                        {
                            // The command name sits in parentheses and may hold spaces, so the
                            // line is split after the closing parenthesis; then field 0 is the
                            // state and field 1 the parent's pid.
                            string[] stat = File.ReadAllText(Path.Combine(dir, "stat")).Split(')')[1].Trim().Split(' ');
                            if (int.Parse(stat[1]) == editor.Id)
                            {
                                // cmdline separates arguments with NUL bytes, and these become
                                // spaces so the checks below can look for a plain substring.
                                gameCommand = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
                                gamePid = int.Parse(Path.GetFileName(dir));
                            }
                        }
                        catch (Exception) { }
                    }
                    Thread.Sleep(50);
                }
                Assert.True(File.Exists(autosave), autosave);
                Assert.NotNull(gameCommand);
                Assert.Contains("Paperbound.exe", gameCommand);
                // The game must get the autosave as its map, windowed, with keyboard control for
                // player one.
                Assert.Contains("+map " + autosave + " -windowed -keyboardPlayerOne", gameCommand);
                string launched = "LaunchIntoGame() - end: " + autosave;
                // Reads the output under the same lock the handler writes under.
                Func<bool> hasLaunched = () => { lock (output) return output.ToString().Contains(launched); };
                // Waits up to 900 times 100 ms, about 90 seconds, for the launch line.
                for (int i = 0; i < 900 && !hasLaunched(); ++i)
                    Thread.Sleep(100);
                Assert.True(hasLaunched(), "the game did not launch into " + autosave);
                // Ends the game process; any error is ignored because the game may already have
                // exited.
                try { Process.GetProcessById(gamePid).Kill(); } catch (Exception) { }
            }
            finally
            {
                // Ends the second editor, then shows the in-process editor's windows again on its
                // own thread.
                editor.Kill();
                Fixture.Run(() => { foreach (Form f in shown) f.Show(); });
            }
        }
    }
}
