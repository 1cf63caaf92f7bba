/*
 * Editor wrapper that keeps an Inversion2D.ExitPoint, held as the base class's EditedObject,
 * registered in its arena. It draws the exit point with the ExitPointEditorTextureName texture and
 * adds it to the arena, removes it, or replaces it there as the base class recreates, undoes,
 * redoes or destroys it.
 */
using System;

namespace Inversion2DEditor
{
    public class EditableExitPoint : EditableSpriteVolume
    {
        /// <summary> The filename of the texture used to draw exit points in the editor. </summary>
        public const string ExitPointEditorTextureName = "Editor/ExitPoint";

        /// <summary> The exit point owned by this editor object. </summary>
        public Inversion2D.ExitPoint OwnedExitPoint
        {
            get { return (Inversion2D.ExitPoint)EditedObject; }
        }

        public EditableExitPoint(Inversion2D.Arena arena, Inversion2D.SpriteVolume vol)
            : base(arena, vol, ExitPointEditorTextureName)
        {
        }

        public EditableExitPoint()
        {
        }

        /// <summary>
        /// Looks up the arena's exit point by this object's editing guid.
        /// </summary>
        protected override Inversion2D.SpriteVolume GetExisting(Guid guid)
        {
            return Arena.GetExitPoint(GetEditingGuid());
        }

        /// <summary>
        /// Any exit point the arena already holds is removed before the owned one is added, so only
        /// one entry remains.
        /// </summary>
        protected override void OnUndoRedo(Inversion2D.SpriteVolume existing)
        {
            if (null != existing)
                Arena.DeleteExitPoint((Inversion2D.ExitPoint)existing);
            Arena.AddExitPoint(OwnedExitPoint);
        }

        protected override void OnRecreated()
        {
            Arena.AddExitPoint(OwnedExitPoint);
        }

        /// <summary>
        /// Nothing happens here; DestroyEditedObject removes the exit point from the arena.
        /// </summary>
        protected override void OnDeleted()
        {
        }

        protected override void DestroyEditedObject()
        {
            Arena.DeleteExitPoint(OwnedExitPoint);
        }
    }
}
