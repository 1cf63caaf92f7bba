/*
 * Base for scripted zones that track which objects are inside them and turn entry, stay and exit
 * into stimulus events. Callers report contacts through BeginTouch, ContinueTouch and EndTouch.
 * Each of these classifies the object and passes the event to ProcessStimulus, and begin and end
 * also add to or remove from the toucher list. RemoveFromWorld ends every open touch before the
 * arena drops the zone. Subclasses supply the shape test and duplication.
 */
using Microsoft.Xna.Framework;

using GameWork;
using GameWork.Types;
using GameWork.Serialization;
using GameWork.Collision;
using GameWork.Graphics;

using Inversion2D.Physics;

namespace Inversion2D
{
    public abstract class VolumeZone : ScriptableObject, IDuplicatable
    {
        [NonDuplicatable]
        protected DynamicArray<ScriptableObject> Touchers = new DynamicArray<ScriptableObject>(30);

        protected VolumeZone(short ID, short inOwningClient)
            : base(ID, inOwningClient)
        {
        }

        protected VolumeZone(short inOwningClient)
            : base(inOwningClient)
        {
        }

        public abstract object Duplicate();

        public virtual void BeginTouch(GameWorld world, ScriptableObject obj)
        {
            // Adds without checking for duplicates; IsAlreadyTouching lets callers test first.
            Touchers.Add(obj);
            EActionStimulusSource source = ScriptableObject.ClassifySource(obj);
            ProcessStimulus(world, EActionStimulusEvent.BeginTouch, source, obj);
        }

        public virtual void ContinueTouch(GameWorld world, ScriptableObject obj)
        {
            EActionStimulusSource source = ScriptableObject.ClassifySource(obj);
            ProcessStimulus(world, EActionStimulusEvent.ContinueTouch, source, obj);
        }

        public virtual void EndTouch(GameWorld world, ScriptableObject obj)
        {
            // The object is removed before the event fires, so the handler already sees it gone.
            ArrayHelpers.RemoveUniqueReference(Touchers, obj);
            EActionStimulusSource source = ScriptableObject.ClassifySource(obj);
            ProcessStimulus(world, EActionStimulusEvent.EndTouch, source, obj);
        }

        public bool IsAlreadyTouching(ScriptableObject obj)
        {
            return ((null != Touchers) && (-1 != ArrayHelpers.FindUniqueReference(Touchers, obj)));
        }

        public void AddToWorld(GameWorld world)
        {
            world.TheArena.AddVolumeZone(this);
        }

        public void RemoveFromWorld(GameWorld world)
        {
            // Relies on each EndTouch removing Touchers[0], so the loop ends and every toucher
            // gets its end event before the zone leaves the arena.
            while (Touchers.Count > 0)
            {
                EndTouch(world, Touchers[0]);
            }
            
            world.TheArena.RemoveVolumeZone(this);
        }

        public abstract bool IsTouching(CollisionMesh other);

        public void VerifyIntegrity()
        {
        }

        public int GetToucherCount()
        {
            return Touchers.Count;
        }
    }
}
