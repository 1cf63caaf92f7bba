/*
 * Spawns computer-controlled fighters at a level spawn point, up to a set count. Each Tick spawns
 * at most one fighter while NumSpawned is below NumToSpawn, and only when the base CanSpawn check
 * passes against a small collision box placed at the point. Reset sets the count back to zero so
 * spawning can start again. A spawned fighter gets its controller from the character definition's
 * controller settings, is flagged as level AI, and takes the template's team. The collision box is
 * not serialized, so it is built in the constructor and rebuilt after loading.
 */
using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Serialization;
using GameWork.Collision;
using GameWork.Graphics;

namespace Inversion2D
{
    public struct AISpawnTemplate
    {
        /// <summary>
        /// CreateDefault uses this team; a template made with a plain new AISpawnTemplate() has
        /// team 0 instead.
        /// </summary>
        public const int DefaultTeam = 100;
        
        [DiskSerializable]
        [CopyTransactable]
        public AssetReference<CharacterDefinition> CharacterDef;

        [DiskSerializable]
        [Editable]
        public int Team;

        public static AISpawnTemplate CreateDefault() {
            return new AISpawnTemplate() {
                Team = DefaultTeam
            };
        }

        public AIFighterControllerSettings GetControllerSettings() {
            // Needs CharacterDef to hold an asset, and the cast throws if its controller settings
            // are of any other type.
            return (AIFighterControllerSettings)CharacterDef.Asset.ControllerSettings.Asset;
        }

        public AISpawnTemplate(AISpawnTemplate other)
        {
            // Wraps the other template's asset in a new AssetReference rather than reusing the
            // other template's reference value.
            CharacterDef = new AssetReference<CharacterDefinition>(other.CharacterDef.Asset);
            Team = other.Team;
        }
    };

    public class AISpawnPoint : SpawnPoint, IDiskSerializable
    {
        [DiskSerializable]
        public int NumToSpawn = 1;
        
        [DiskSerializable]
        public AISpawnTemplate FighterTemplate;

        private int NumSpawned = 0;
        private CollisionMesh CollMesh;

        protected AISpawnPoint()
        {
        }

        ~AISpawnPoint()
        {
        }

        public AISpawnPoint(Vector2 location, float angle, Scene scene, Guid guid, bool bInitial, ref AISpawnTemplate template)
            : base(location, angle, ESpawnPointTeam.All, ESpawnPointSupportedType.AIFighter, scene, guid, bInitial)
        {
            FighterTemplate = template;
            CreateCollisionMesh();
        }

        public override void Destroy(GameWorld world)
        {
            base.Destroy(world);
        }

        public void Reset()
        {
            NumSpawned = 0;
        }

        public void Tick(GameWorld world, float deltaTime)
        {
            // A blocked spawn leaves the count unchanged, so it is tried again on the next tick.
            if (NumSpawned < NumToSpawn)
            {
                Spawn(world);
            }
        }

        public Fighter Spawn(GameWorld world)
        {
            // Returns null when game rules, playback or an overlapping fighter block the point, so
            // callers must check the result.
            if (!CanSpawn(world))
                return null;

            return Spawn_Internal(world);
        }

        private Fighter Spawn_Internal(GameWorld world)
        {
            AIFighterController aic = CreateFighterController();
            aic.Spawn(world, this, FighterTemplate.CharacterDef.Asset);
            aic.Fighter.SetTeam(FighterTemplate.Team);
            // Only successful spawns are counted, and this count is what limits Tick.
            ++NumSpawned;

            return aic.Fighter;
        }
       
        public AIFighterController CreateFighterController()
        {
            AIFighterController aic = (AIFighterController)FighterTemplate.GetControllerSettings().CreateController();
            aic.bLevelAI = true;
            return aic;
        }

        public bool CanSpawn(GameWorld world)
        {
            // Tests the point's own collision box rather than a fighter's mesh, with secondary
            // points allowed.
            return CanSpawn(world, CollMesh, true);
        }

        private void CreateCollisionMesh()
        {
            Vector3[] points = new Vector3[4];

            Vector3 size = new Vector3(2, 2, 0);

            // With size 2 by 2, dim is (1, 2), so the box has corners (-1, 0), (1, 0), (1, 2) and
            // (-1, 2): two units wide, two tall, standing on the point.
            Vector2 dim = (new Vector2(size.X, size.Y) * new Vector2(0.5f, 1.0f));
            Vector2 flipX = new Vector2(-1.0f, 1.0f);

            points[0] = new Vector3(new Vector2(dim.X, 0.0f) * flipX, 0.0f);
            points[1] = new Vector3(new Vector2(dim.X, 0.0f), 0.0f);
            points[2] = new Vector3(dim, 0);
            points[3] = new Vector3(dim * flipX, 0.0f);

            // Rotation comes before translation, so the box is turned by Angle about the point and
            // then moved to Location.
            Matrix spawnPointMat = Matrix.CreateRotationZ(Angle) * Matrix.CreateTranslation(new Vector3(Location, 0.0f));

            CollMesh = new CollisionMesh(spawnPointMat, points, false);
        }

        public void PreSave() { }
        public void PostSave() { }
        public void LoadDependencies() { }
        public void PostLoad()
        {
            // Location and Angle are loaded by now, so the collision box is rebuilt from them.
            CreateCollisionMesh();
        }

        public void Serialize(DiskSerializer serializer)
        {
        }
    }
}
