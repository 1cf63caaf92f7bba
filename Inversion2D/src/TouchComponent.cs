using GameWork;

namespace Inversion2D
{
    /// <summary>
    /// TouchComponents define responses that ScriptableObjects can have when making contact with other objects. For now, the only contact event we support
    /// is for pickups that have overlapped the pickup radius of an object with a TouchComponent.
    /// </summary>
    public class TouchComponent : ScriptableComponent
    {
        public delegate void TouchFunc(ScriptableObject self, ScriptableObject other, GameWorld world);
        public TouchFunc TouchHandler;

        public override void DoUpdate( GameWorld world, ScriptableObject owner, float deltaTime ) { }

        /// <summary>
        /// A custom TouchHandler replaces the default stimulus processing entirely.
        /// </summary>
        public virtual void OnTouch( ScriptableObject self, ScriptableObject other, GameWorld world)
        {
            if (TouchHandler != null)
            {
                TouchHandler(self, other, world);
            }
            else
            {
                DefaultTouch(self, other, world);
            }
        }

        protected void DefaultTouch(ScriptableObject self, ScriptableObject other, GameWorld world)
        {
            // One BeginTouch for the whole object; ProcessStimulus hands it to each of its actions.
            self.ProcessStimulus(world, EActionStimulusEvent.BeginTouch, ScriptableObject.ClassifySource(other), other);
        }
    }
}
