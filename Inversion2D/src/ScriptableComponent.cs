/*
 * Base for components that run per-frame logic for an owning ScriptableObject in a GameWorld.
 * Update calls the subclass's DoUpdate only while active. Deactivation has two phases: the begin
 * hook runs first, then the finish step clears the flags unless a subclass has asked to finish it
 * later. Destroy only records a flag.
 */
namespace Inversion2D
{
    public abstract class ScriptableComponent
    {
        private bool bActive = false;
        private bool bPendingDeactivation = false;
        private bool bDestroyed = false;

        /// <summary>
        /// If a subclass sets this before Deactivate returns from OnBeginDeactivation, the
        /// component stays active and pending until the subclass calls FinishDeactivation itself.
        /// </summary>
        protected bool bSpecialDeactivation = false;

        public abstract void DoUpdate(GameWorld world, ScriptableObject owner, float deltaTime);

        public void Update(GameWorld world, ScriptableObject owner, float deltaTime)
        {
            if (bActive)
            {
                DoUpdate(world, owner, deltaTime);
            }
        }

        public void Activate(GameWorld world, ScriptableObject owner)
        {
            bActive = true;

            OnActivated( world, owner);
        }
        protected virtual void OnActivated(GameWorld world, ScriptableObject owner)
        {
            
        }

        public void Deactivate(GameWorld world, ScriptableObject owner)
        {
            // bActive is still true here, so Update keeps running DoUpdate while deactivation is
            // pending.
            bPendingDeactivation = true;
            OnBeginDeactivation(world, owner);
            
            if (!bSpecialDeactivation)
            {
                FinishDeactivation(world, owner);
            }
            
        }
        protected virtual void OnBeginDeactivation(GameWorld world, ScriptableObject owner)
        {
            
        }
        protected virtual void OnFinishDeactivation(GameWorld world, ScriptableObject owner)
        {

        }

        protected void FinishDeactivation(GameWorld world, ScriptableObject owner)
        {
            bActive = false;
            bPendingDeactivation = false;
            OnFinishDeactivation(world, owner);
        }

        public bool IsActive()
        {
            return bActive;
        }

        public bool IsPendingDeactivation()
        {
            return bPendingDeactivation;
        }

        /// <summary>
        /// Only sets the flag; it does not deactivate the component.
        /// </summary>
        public virtual void Destroy()
        {
            bDestroyed = true;
        }

        public bool IsDestroyed()
        {
            return bDestroyed;
        }

        ~ScriptableComponent()
        {
        }
    }
}
