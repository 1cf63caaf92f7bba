/*
 * Portal version of the sprite-volume editor. It draws with a fixed portal texture and keeps the
 * arena's entity list in step through the undo hooks. After each Update it checks the portal's
 * link. A link to itself, or to a guid the undo system does not return, is cleared. Otherwise the
 * linked portal is pointed back at this one, so links run both ways.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;
using Inversion2D;

namespace Inversion2DEditor
{
    public class EditablePortal : EditableSpriteVolume
    {
        #region constants
        public const string PortalEditorTextureName = "FX/Portal";
        #endregion

        #region Readonly data
        /// <summary>
        /// Hard cast: if EditedObject holds a volume that is not a Portal, this throws.
        /// </summary>
        public Portal OwnedPortal { get { return (Portal)EditedObject; } }
        #endregion

        #region Construction
        public EditablePortal(Arena arena, SpriteVolume vol)
            : base(arena, vol, PortalEditorTextureName )
        {
            SetEditingGuid(vol.GetGuid());
        }

        public EditablePortal()
        {
        }
        #endregion

        public override void Update()
        {
            base.Update();

            UpdateLinkedPortal();
        }
        private void UpdateLinkedPortal()
        {
            if (System.Guid.Empty != OwnedPortal.LinkedPortalGuid)
            {
                var linked = UndoSystem.GetUndoSystem().GetObject(OwnedPortal.LinkedPortalGuid);
                if (this == linked)
                {
                    OwnedPortal.LinkedPortalGuid = System.Guid.Empty;
                }
                else
                {
                    if (null == linked)
                    {
                        OwnedPortal.LinkedPortalGuid = System.Guid.Empty;
                    }
                    else
                    {
                        // Assumes that whatever the undo system holds under the linked guid is an
                        // EditablePortal; anything else makes the cast throw.
                        var linkedPortal = (EditablePortal)linked;
                        linkedPortal.OwnedPortal.LinkedPortalGuid = GetEditingGuid();
                    }
                }
            }
        }

        #region EditableSpriteVolume implementation
        protected override SpriteVolume GetExisting(Guid guid)
        {
            // Looks the entity up by the editing guid, which the base class passes in as the
            // argument anyway.
            return (Portal)Arena.GetEntity(GetEditingGuid());
        }
        protected override void OnUndoRedo(SpriteVolume existing)
        {
            if (null != existing)
            {
                // The old entity under this guid is removed before the current portal is added, so
                // the arena does not hold both.
                Arena.RemoveEntity(existing.GetGuid());
            }
            Arena.AddEntity(OwnedPortal);
        }
        protected override void OnRecreated()
        {
            Arena.AddEntity(OwnedPortal);
        }
        protected override void OnDeleted()
        {
            Arena.RemoveEntity(GetEditingGuid());
        }
        #endregion
    }
}
