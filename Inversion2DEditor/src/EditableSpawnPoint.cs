using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Collision;
using GameWork.Graphics;
using Inversion2D;

namespace Inversion2DEditor
{
    /// <summary>
    /// Designtime version of spawn point.
    /// </summary>
    public class EditableSpawnPoint : EditableObject
    {
        /// ////////////////////////////////////////////////////////////
        /// Transactable members
        /// ////////////////////////////////////////////////////////////

        /// <summary>
        /// The position of this spawn point.
        /// </summary>
        [Transactable]
        public Vector2 Location;

        /// <summary>
        /// The angle (in radians) of this spawn point.
        /// </summary>
        [Transactable]
        public float Angle;

        [Editable]
        public ESpawnPointTeam Teams;
        [Editable]
        public ESpawnPointSupportedType SupportedTypeFlags;

        /// <summary>
        /// The arena containing this set of spawn points
        /// </summary>
        [Transactable]
        public Arena Arena;

        /// <summary>
        /// The spawn point.
        /// </summary>
        public SpawnPoint SpawnPoint;

        /// <summary>
        /// GUID for the spawn point.
        /// </summary>
        [Transactable]
        public System.Guid Guid_SpawnPoint;

        [Editable]
        public bool bIsInitial;
        [Editable]
        public bool IsSecondary;

        #region Constructor/Destructor

        /// <summary>
        /// Constructs an editable SpawnPoint.
        /// </summary>
        public EditableSpawnPoint(Arena arena, SpawnPoint spawnPoint)
            : base(false)
        {
            // Arena and SpawnPoint must be set before Refresh, which copies every editable field
            // from the spawn point.
            this.Arena = arena;
            SpawnPoint = spawnPoint;
            // The spawn point's guid is stored as a transactable field, so undo can find or
            // rebuild the same spawn point later.
            Guid_SpawnPoint = spawnPoint.GetGuid();
            SetEditingGuid(Guid_SpawnPoint);
            Refresh();
        }

        #endregion

        #region EditableObject interface

        public override void SetColor(Color color)
        {
            SpawnPoint.GetDisplaySkeleton().SetSkeletonColor(color);
        }
        public override void Highlight(Color color)
        {
            SetColor(color);
        }
        public override void Unhighlight()
        {
            SetColor(Editor.GetEditor().CollEd.UnselectedColor);
        }


        /// <summary>
        /// This should only be called from automated tests and execution of program code.
        /// </summary>
        public EditableSpawnPoint()
            : base(false)
        {
        }

        #endregion

        #region TransactableObject interface

        public override void Destroy()
        {
            base.Destroy();
            if (null != SpawnPoint)
            {
                // Only references are dropped; the spawn point stays in the arena, unlike in
                // OnDelete.
                Arena = null;
                SpawnPoint = null;
            }
        }

        public override void OnDelete()
        {
            base.OnDelete();
            // Arena is dereferenced only when a spawn point is present, and both references are
            // cleared afterwards.
            if (null != SpawnPoint)
                Arena.DeleteSpawnPoint(SpawnPoint);

            SpawnPoint = null;
            Arena = null;
        }

        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);
            // After recreation the spawn point is looked up by its saved guid; it may be null if
            // the arena no longer holds it.
            SpawnPoint = Arena.GetSpawnPoint(Guid_SpawnPoint);
        }

        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            // If undo or redo removed the spawn point from the arena, it is rebuilt from the
            // transactable fields with the same guid.
            SpawnPoint = Arena.GetSpawnPoint(Guid_SpawnPoint);
            if (null == SpawnPoint)
            {
                SpawnPoint = new SpawnPoint(Location, Angle, Teams, SupportedTypeFlags, Arena.GetScene(), Guid_SpawnPoint, bIsInitial);
                SpawnPoint.bIsSecondary = IsSecondary;
                Arena.AddSpawnPoint(SpawnPoint);
            }
            Update();
        }

        #endregion

        public override bool Equals(EditableObject obj)
        {
            // Equality is by reference to the same runtime spawn point, not by position or guid.
            if (!TypeHelpers.TypeCanCastTo(obj.GetType(), typeof(EditableSpawnPoint)))
                return false;

            EditableSpawnPoint other = (EditableSpawnPoint)obj;
            if (SpawnPoint != other.SpawnPoint)
                return false;

            return true;
        }

        public override bool IsPersistent() { return true; }
        public override bool IsSelectable() { return true; }

        protected void SanityCheck()
        {
        }

        public override bool Translate(Vector3 translation)
        {
            SanityCheck();

            Location += new Vector2(translation.X, translation.Y);
            Update();

            return true;
        }

        public override bool Transform(Matrix transform)
        {
            SanityCheck();

            // Create the matrix form the angle and vector2
            Matrix m = Matrix.CreateRotationZ(Angle) * Matrix.CreateTranslation(new Vector3(Location, 0.0f));

            // Translate it, and then pull the angle settings back out
            Matrix tempTransform = m * transform;
            SetTransformData(tempTransform);

            Update();
            return true;
        }

        /// <summary>
        /// Pulls out the angle and location the transformation and sets it on the object data.
        /// </summary>
        /// <param name="finalTransform"></param>
        private void SetTransformData(Matrix finalTransform)
        {
            // Set angles
            Vector3 translation = finalTransform.Translation;
            Location = new Vector2(translation.X, translation.Y);
            Vector3 xAxis = finalTransform.Right;
            // The facing is the Z rotation of the right axis; for example Right = (0, 1, 0) gives
            // Angle = pi/2.
            Angle = (float)Math.Atan2(xAxis.Y, xAxis.X); // Spawn point will have no Z and X angle, hence only want the weapons facing parameter.
        }

        public override bool SetTransform(Matrix transform)
        {
            SetTransformData(transform);
            Update();
            return true;
        }

        public override Matrix GetTransform()
        {
            // Create the matrix form the angle and vector2
            Matrix m = Matrix.CreateRotationZ(Angle) * Matrix.CreateTranslation(new Vector3(Location, 0.0f));
            return m;
        }

        public override void Refresh()
        {
            SanityCheck();

            // SpawnPoint must be non-null here; Refresh fails on an editor object whose spawn
            // point was cleared by delete.
            Location = SpawnPoint.Location;
            Angle = SpawnPoint.Angle;
            Teams = SpawnPoint.Teams;
            SupportedTypeFlags = SpawnPoint.SupportedTypeFlags;
            bIsInitial = SpawnPoint.bIsInitial;
            IsSecondary = SpawnPoint.bIsSecondary;

            SetEditingGuid(Guid_SpawnPoint);
        }

        public override void Update()
        {
            base.Update();
            SanityCheck();
            SpawnPoint.Set(Location, Angle, Teams, SupportedTypeFlags);
            SpawnPoint.bIsInitial = bIsInitial;
            // The arena keeps at most one initial spawn point: clearing the flag releases it only
            // if this one holds it, and setting the flag takes it over.
            if (!bIsInitial && (Arena.InitialSpawnPoint == SpawnPoint))
                Arena.InitialSpawnPoint = null;
            else if (bIsInitial)
                Arena.InitialSpawnPoint = SpawnPoint;

            SpawnPoint.bIsSecondary = IsSecondary;
        }
    }
}
