/*
 * Game loop for the editor: it starts the shared GameLoop with an empty argument list and a system
 * log file whose name carries the local date. It then registers this assembly, the Inversion2D
 * code assembly and the editor namespace with TypeHelpers. The input and UI tasks do no work and
 * only signal their wait events, and Render draws nothing.
 */
using System;
// Inversion
using Inversion2D;

// GameWork
using GameWork;
using GameWork.Graphics;
using GameWork.Collision;


using GameWork.GameLoop;

namespace Inversion2DEditor
{
    public class EditorGameLoop : GameLoop
    {
        #region Constructor/Destructor

        public EditorGameLoop(uint multithreadingMask)
            : base(null, "Inversion2D", new string[0],
                new SystemLogger("SystemLog " + GameWork.StringHelpers.FormatDateForFilename(DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local)) + ".txt"), multithreadingMask)
        {
            // Set the game assembly to the current assembly.
            GameWork.TypeHelpers.SetGameAssembly(this.GetType().Assembly);
            GameWork.TypeHelpers.SetGameCodeAssembly("Inversion2D");
            GameWork.TypeHelpers.SetProcessNamespace("Inversion2DEditor");
        }

        ~EditorGameLoop()
        {

        }

        #endregion

        #region AsyncTask overrides

        protected override void ProcessInput(object dummy)
        {
            // Setting the event at once lets whatever waits on this task go on without any input
            // being processed.
            AsyncTaskWaitEvents[0].Set();
        }

        public override void Render()
        {
            
        }

        public override void UIThreadMain(object dummy)
        {
            AsyncTaskWaitEvents[4].Set();
        }

        #endregion
    }
}
