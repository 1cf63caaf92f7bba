using System;
using GameWork.Serialization;
using GameWork;

namespace Inversion2D
{
    public class CallScriptFunctionAction : ScriptableAction
    {
        [DiskSerializable]
        [Editable] // Name of the function to call.  This should be a virtual function defined in LevelScript or a subclass thereof.  It should take a single param of type ScriptableAction to hold this action object.
        public string Function;

        public override void Activate( GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source )
        {
            // Looked up by name on the runtime type of the arena script, so a method declared in a
            // subclass is found; a missing name makes this action do nothing.
            Type type = world.TheArena.Script.GetType();
            System.Reflection.MethodInfo methodInfo = type.GetMethod( Function );
            if (null == methodInfo)
            {
                return;
            }

            // The single reused argument array carries this action as the only parameter to the
            // script method.
            Parameters[0] = this;
            methodInfo.Invoke( world.TheArena.Script, Parameters );
        }

        /// <summary>
        /// Shared across calls, so the invoked method receives the same array instance every time.
        /// </summary>
        private object[] Parameters = new object[1];
    }
}
