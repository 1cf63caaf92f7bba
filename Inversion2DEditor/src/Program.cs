/*
 * Starts the editor: gets the editor, shows its browser form, initializes it and binds it to the
 * viewport form, then runs the WinForms message loop on the viewport form.
 */
namespace Inversion2DEditor
{
    using System;
    using System.Windows.Forms;
    using GameWork.Threading;

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Editor inversionEditor;

            ThreadHelpers.SetThreadID(1);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            inversionEditor = Editor.GetEditor();

            inversionEditor.BrowserForm.Show();
            inversionEditor.Init();
            inversionEditor.ViewportForm.UseEditor(inversionEditor);

            // Idle fires whenever the message queue empties, so Update runs between input events
            // instead of on a timer.
            Application.Idle += (sender, e) => inversionEditor.Update();
            Application.ApplicationExit += (sender, e) => inversionEditor.ShutDown();
            Application.Run(inversionEditor.ViewportForm);
        }
    }
}
