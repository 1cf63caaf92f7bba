/*
 * A placed location where fighters may appear, with a position, facing angle, team mask and
 * supported types. Spawn checks first go through game rules. They then refuse during playback,
 * refuse secondary points when those are not allowed, refuse points queued by another player's
 * fighter, and refuse any overlap with a fighter near the point. Location and Angle are kept in
 * step with the object's transform: RefreshTransform writes them into it and OnSetTransform reads
 * them back. In the editor a blue skeleton marks the point and follows it.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Collision;

namespace Inversion2D
{
    public class SpawnPoint : ScriptableObject
    {
        [DiskSerializable]
        [NetTransmit(deltapriority = 5.0f)]
        public Vector2 Location = new Vector2();
        
        [DiskSerializable]
        [NetTransmit(deltapriority = 50.0f)]
        public float Angle = 0.0f;

        /// <summary>
        /// Created only in editor mode with a scene, and null otherwise, so each use checks for
        /// null.
        /// </summary>
        protected Inversion2D.Graphics.FighterSkeleton DisplaySkeleton = null;

        [DiskSerializable]
        public bool bIsInitial = false;

        [DiskSerializable]
        public bool bIsSecondary = false;

        [DiskSerializable]
        public ESpawnPointTeam Teams = ESpawnPointTeam.All;

        [DiskSerializable]
        public ESpawnPointSupportedType SupportedTypeFlags = ESpawnPointSupportedType.PlayerFighter;

        ///
        /// spawn points can live in an array to be referenced, but they also
        /// must be serializable, network/replay transmitted, and timewarped.
        /// all that functionality is in scriptable object, so we derive from
        /// that in order to bring those capabilities to the arena system.
        ///
        public SpawnPoint(Vector2 location, float angle, ESpawnPointTeam teams, ESpawnPointSupportedType supportedTypes, Scene scene, Guid guid, bool bInitial) : base(-1, guid)
        {
            Location = location;
            Angle = angle;
            Teams = teams;
            SupportedTypeFlags = supportedTypes;
            bIsInitial = bInitial;

            if ((scene != null) && EngineGlobalSettings.bEditor)
            {
                CreateDisplaySkeleton(scene);
            }
        }

        protected SpawnPoint() : base(-1)
        {
        }

        public override void Destroy(Inversion2D.GameWorld world)
        {
            if (DisplaySkeleton != null)
            {
                DisplaySkeleton.Destroy();
                DisplaySkeleton = null;
            }

            base.Destroy(world);
        }

        public bool SupportsTeam(int team)
        {
            // Teams is a bit mask with bit n for team n, so team 2 tests the value 4.
            uint filter = (uint)(1 << team);
            uint mask = (uint)Teams;
            return (0 != (filter & mask));
        }

        public bool CanSpawn(GameWorld world, Fighter fighter, bool bAllowSecondary)
        {
            // Rules are skipped when no game type is set. This overload also lets the fighter keep
            // a point it queued itself.
            if (world.TheGameType != null && !world.TheGameType.Rules.RequestSpawn(fighter, this, world))
            {
                return false;
            }

            return CanSpawn_Internal(world, fighter, fighter.CollisionMesh, bAllowSecondary);
        }

        public bool CanSpawn(GameWorld world, CollisionMesh collMesh, bool bAllowSecondary)
        {
            // Unlike the fighter overload, this one needs TheGameType to be set.
            if (!world.TheGameType.Rules.RequestSpawn(null, this, world))
            {
                return false;
            }

            return CanSpawn_Internal(world, null, collMesh, bAllowSecondary);
        }

        private bool CanSpawn_Internal(GameWorld world, Fighter fighter, CollisionMesh collMesh, bool bAllowSecondary)
        {
            // Spawning is refused outright while a recording is being played back.
            if (PlaybackSystem.ThePlaybackSystem.IsActive() || world.TheReplaySystem.IsPlayingBack())
            {
                return false;
            }

            if (!bAllowSecondary && bIsSecondary)
            {
                return false;
            }

            for (int i=0; i<world.Players.Count; ++i)
            {
                Player player = world.Players[i];
                // A point queued by any other player's fighter counts as reserved.
                if (player != null && player.Fighter != null && (fighter != player.Fighter) && (this == player.Fighter.Controller.GetQueuedSpawnPoint()))
                {
                    return false;
                }
            }

            const Inversion2D.Physics.CollisionQueryFlags queryflags =
                Inversion2D.Physics.CollisionQueryFlags.AllBlockers |
                Inversion2D.Physics.CollisionQueryFlags.Fighters |
                Inversion2D.Physics.CollisionQueryFlags.AllLayers;

            Inversion2D.Physics.MeshCollisionQuery query = new Inversion2D.Physics.MeshCollisionQuery(collMesh, Microsoft.Xna.Framework.Vector3.Zero, 1.0f, queryflags, null);

            // Keeps only the mesh's scale; its position and rotation are replaced by the spawn
            // point's.
            Matrix collMeshScale = Matrix.CreateScale(collMesh.TransformMatrix.Right.Length(), collMesh.TransformMatrix.Up.Length(), collMesh.TransformMatrix.Forward.Length());
            Matrix spawnPointMat = Matrix.CreateRotationZ(Angle) * Matrix.CreateTranslation(Location.X, Location.Y, 0.0f);

            Matrix mat = collMeshScale * spawnPointMat;
            BoundingSphere bs = collMesh.LocalSpaceBoundingSphere;
            bs.Center = Microsoft.Xna.Framework.Vector3.Transform(bs.Center, mat);
            // Each axis is multiplied by 0.71, about 1/√2, and the vector length is taken, so an
            // unscaled radius 2 gives (1.42, 1.42), with a length of about 2.01.
            Vector2 rad = Microsoft.Xna.Framework.Vector2.TransformNormal(new Vector2(bs.Radius * 0.71f, bs.Radius * 0.71f), mat);
            bs.Radius = rad.Length();

            // Only a fighter overlapping the sphere blocks the point at this step.
            return !world.CollisionWorld.IntersectsAnyFighter(bs);
        }

        // Sets the transform directly.  This should only be used for level editing.
        public void Set(Vector2 location, float angle, ESpawnPointTeam teams, ESpawnPointSupportedType supportedTypeFlags)
        {
            // Writes the fields directly, without going through SetTransform, so only the display
            // skeleton is updated.
            Location = location;
            Angle = angle;
            Teams = teams;
            SupportedTypeFlags = supportedTypeFlags;
            UpdateDisplaySkeleton();
        }

        public override void SetScene(Scene scene)
        {
            base.SetScene(scene);

            // Writes Location and Angle back into the transform after joining the scene.
            RefreshTransform();

            // A skeleton that belongs to a different scene is destroyed, and in the editor a new
            // one is made in this scene.
            if (DisplaySkeleton != null && DisplaySkeleton.GetScene() != scene)
            {
                DisplaySkeleton.Destroy();
                DisplaySkeleton = null;
            }

            if (EngineGlobalSettings.bEditor && DisplaySkeleton == null)
            {
                CreateDisplaySkeleton(scene);
            }
        }

        public void SetLocation(Vector2 location)
        {
            Location = location;
            RefreshTransform();
        }

        private void RefreshTransform()
        {
            SetTransform(Matrix.CreateRotationZ(Angle) * Matrix.CreateTranslation(new Microsoft.Xna.Framework.Vector3(Location, 0.0f)));
        }

        protected override void OnSetTransform()
        {
            Location = new Vector2(Transform.Translation.X, Transform.Translation.Y);

            // Recovers the angle from the rotated X axis; a 90° rotation gives Right = (0, 1), so
            // atan2 returns π/2.
            Angle = (float)System.Math.Atan2(Transform.Right.Y, Transform.Right.X);

            UpdateDisplaySkeleton();
        }

        public Inversion2D.Graphics.FighterSkeleton GetDisplaySkeleton()
        {
            return DisplaySkeleton;
        }

        private void CreateDisplaySkeleton(Scene scene)
        {
            if (scene != null)
            {
                // Editor marker of size 2, drawn in blue.
                DisplaySkeleton = CreateDisplaySkeleton(scene, Location, Angle, 2.0f, new Color(0, 0, 255));
            }
        }

        public static Inversion2D.Graphics.FighterSkeleton CreateDisplaySkeleton(Scene scene, Vector2 location, float angle, float size, Color color)
        {
            Inversion2D.Graphics.FighterSkeleton skeleton = new Inversion2D.Graphics.FighterSkeleton(scene, size);
            skeleton.SetSkeletonColor(color);
            SetSkeletonTransform(skeleton, location, angle);

            return skeleton;
        }

        public static void SetSkeletonTransform(Inversion2D.Graphics.FighterSkeleton skeleton, Vector2 location, float angle)
        {
            // The offset is applied before rotation, so the skeleton rises along the point's own
            // up axis; size 2 puts it 0.9 above the point.
            Vector3 offset = new Vector3(0, skeleton.SkeletonSize * 0.45f, 0);

            Matrix mat = Matrix.CreateRotationZ(angle) * Matrix.CreateTranslation(new Vector3(location.X, location.Y, 0.0f));

            skeleton.Transform = Matrix.CreateTranslation(offset) * mat;
        }

        public void UpdateDisplaySkeleton()
        {
            if (DisplaySkeleton != null)
            {
                SetSkeletonTransform(DisplaySkeleton, Location, Angle);
            }
        }
    }
}
