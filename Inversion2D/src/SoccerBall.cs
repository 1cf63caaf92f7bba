/*
 * Supplies the soccer-ball projectile behaviour as static callbacks that a ProjectileTemplate
 * invokes through the delegate fields below. Per-ball state lives in a SoccerBallData attached to
 * projectile.AdditionalData: OnSpawn creates or resets it and OnDie returns its borrowed material.
 * Each update clears the list of fighters touched so far. Collisions dispatch by the other
 * object's type into kicks, carries or bounces, and each one reports the touching fighter to the
 * SoccerGameType. After OnGoalScored, the ball dies on its next hit or two seconds later, spawning
 * a dust burst. The static bZeroG flag changes kick strength and whether gravity follows the
 * kicker.
 */
using System;
using System.Linq;
using GameWork;
using GameWork.Audio;
using GameWork.Collision;
using GameWork.Streaming;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Types;
using static GameWork.Physics;

using Microsoft.Xna.Framework;


namespace Inversion2D
{
    public class SoccerBall
    {
        #region -- Static Content --
        /// <summary>
        /// The texture that will be loaded for the soccer ball
        /// </summary>
        public const string TextureName = "Props/SoccerBall01";

        /// <summary>
        /// This assumes that the projectile template is named soccerball.  Asset streaming will
        /// make sure it gets loaded, so we need to make sure it doesn't change
        /// </summary>
        public const string ProjectileTemplateName = "soccerball";

        /// <summary>
        /// Shared across all balls and loaded once by LoadContent; the sound helpers read it
        /// without a null check, so LoadContent must run first.
        /// </summary>
        public static AssetReference<SoundLibrary> Sounds;

        /// <summary>
        /// The sound library is loaded only on the first call, while both textures are requested
        /// from the streamer on every call.
        /// </summary>
        public static void LoadContent()
        {
            if (null == Sounds)
            {
                SerializableAssetInfo assetInfo = new SerializableAssetInfo();
                assetInfo.AssetPath = "Presets/Objects/SoccerBallSounds.xml";
                assetInfo.AssetType = typeof(SoundLibrary).FullName;
                assetInfo.Format = SerializableAssetInfo.EFileFormat.Xml;
                AssetLoader.LoadAssetReference_Recursive<SoundLibrary>(ref assetInfo, null);
                Sounds = new AssetReference<SoundLibrary>((SoundLibrary)assetInfo.Asset);
            }

            ContentStreamer.LoadContent(TextureName, EContentType.Texture, 0);
            ContentStreamer.LoadContent("Props/GoalieGlove", EContentType.Texture, 0);
        }

        #region soccerball projectile callbacks

        /// <summary>
        /// Templates bind these delegates. IsSoccerBall recognises a ball by comparing its
        /// template's hit-entity delegate against HitEntityDelegate.
        /// </summary>
        public static ProjectileTemplate.SpawnFunc SpawnDelegate = OnSpawn;
        public static ProjectileTemplate.DieFunc DieDelegate = OnDie;
        public static ProjectileTemplate.UpdateFunc PreUpdateDelegate = PreUpdate;
        public static ProjectileTemplate.UpdateFunc PostUpdateDelegate = PostUpdate;
        public static ProjectileTemplate.DrawFunc DrawDelegate = DrawProjectile;
        public static ProjectileTemplate.OnHitFunc HitEntityDelegate = OnHitEntity;
        public static ProjectileTemplate.OnHitFunc HitWallDelegate = OnHitWall;

        /// <summary>
        /// Applies to every ball: in zero-G, kicks are weaker and the ball does not take on the
        /// kicker's gravity direction.
        /// </summary>
        public static bool bZeroG = true;

        public class SoccerBallData : ScriptableProjectileData
        {
            /// <summary>
            /// Set by OnGoalScored and cleared by Reset; while set, any collision or two seconds of
            /// limbo destroys the ball.
            /// </summary>
            public bool bWaitingForDeath 
            { 
                get; 
                private set; 
            }

            /// <summary>
            /// Borrowed from the Projectile pool when missing and returned in OnDie; the distortion
            /// sprite draw requires it.
            /// </summary>
            public Material VectorFieldMaterial;

            /// <summary>
            /// Time stamps last melee hits, so that players with high ping 
            /// can't spam melee attacks into the ball as easily
            /// </summary>
            public double LastMeleeHitTime;
            /// <summary>
            /// Throttle stamp for the light kick sound.
            /// </summary>
            public double LastFighterKickTime;
            /// <summary>
            /// Throttle stamp for the bounce sound.
            /// </summary>
            public double LastWallBounceTime;

            /// <summary>
            /// Fighters already handled since the last clear, so a contact is processed once per
            /// update.
            /// </summary>
            public DynamicArray<Fighter> TouchingFighters = new DynamicArray<Fighter>(4);

            /// <summary>
            /// Record who was carrying so that we can tell if they are trying to pick it up again
            /// before the other player has a chance to kick it
            /// </summary>
            public Fighter LastCarrier;
            /// <summary>
            /// Grows only while the ball is detached and is zeroed on pickup. It gates how soon the
            /// same fighter can grab the ball again.
            /// </summary>
            public float TimeSinceCarried;
            /// <summary>
            /// Seconds spent waiting for death after a goal.
            /// </summary>
            public float LimboTime;

            /// <summary>
            /// Leaves the kick and bounce sound stamps and the touching list as they were; only the
            /// melee, carry and goal state is cleared.
            /// </summary>
            public void Reset()
            {
                LastMeleeHitTime = 0;
                bWaitingForDeath = false;
                LastCarrier = null;
                TimeSinceCarried = 0;
                LimboTime = 0.0f;
            }

            public void OnGoalScored()
            {
                bWaitingForDeath = true;
            }

            /// <summary>
            /// Disables the default behaviour that you can explode soccerballs
            /// </summary>
            public override bool ReceiveExplosion(GameWorld world, ScriptableObject source, float force, float radius)
            {
                // Requires the current game type to be SoccerGameType; the cast throws otherwise.
                SoccerGameType soccerGame = (SoccerGameType)world.TheGameType;

                Projectile projSource = source as Projectile;
                if (projSource != null)
                {
                    // The owner of an exploding projectile is credited with touching the ball, but
                    // returning false leaves the ball unaffected by the blast.
                    Fighter projSourceOwner = projSource.Owner;
                    if (projSourceOwner != null)
                    {
                        soccerGame.OnSoccerBallHitByFighter(world, projSourceOwner);
                    }
                }

                return false;
            }
        }

        public static bool IsSoccerBall(Projectile projectile)
        {
            // Delegate equality matches on the target method, so any template wired to OnHitEntity
            // counts as a soccer ball.
            return HitEntityDelegate == projectile.Template.OnHitEntity;
        }

        public static void OnSpawn(Projectile projectile, Fighter owner)
        {
            // Must run before the cast below, because a fresh projectile may have no
            // SoccerBallData yet.
            EnsureSoccerBallDataExists(projectile);
            SoccerBallData data = (SoccerBallData)projectile.AdditionalData;
            data.Reset();
        }

        public static void EnsureSoccerBallDataExists(Projectile projectile)
        {
            // An existing SoccerBallData is reused; only the material is re-borrowed when OnDie
            // has returned it.
            SoccerBallData data = projectile.AdditionalData as SoccerBallData;
            if (data == null)
            {
                data = new SoccerBallData();
            }
            if (data.VectorFieldMaterial == null)
            {
                data.VectorFieldMaterial = Projectile.BorrowVectorFieldMaterial();
            }
            projectile.AdditionalData = data;
        }

        public static void OnDie(Projectile projectile, Fighter owner)
        {
            SoccerBallData data = (SoccerBallData)projectile.AdditionalData;
            // Nulls the field so that the next spawn of this projectile borrows a fresh material.
            Projectile.ReturnVectorFieldMaterial(data.VectorFieldMaterial);
            data.VectorFieldMaterial = null;
        }

        public static void PreUpdate(Projectile self, GameWorld world, float deltaTime)
        {
            SoccerBallData data = (SoccerBallData)self.AdditionalData;
            // Starts each update with no fighters recorded as touching, so HandleFighterCollision
            // responds again.
            data.TouchingFighters.Count = 0;

            if (false == self.IsAttachedToAny())
            {
                data.TimeSinceCarried += deltaTime;
            }
        }

        public static void PostUpdate(Projectile self, GameWorld world, float deltaTime)
        {
            SoccerBallData data = (SoccerBallData)self.AdditionalData;
            data.TouchingFighters.Count = 0;

            if (data.bWaitingForDeath)
            {
                // LimboTime is checked before it is incremented, so death happens on the first
                // update after it exceeds two seconds.
                if (data.LimboTime > 2.0f && self.IsAlive())
                {
                    SpawnExplosionParticles(world, self);
                    self.TryDie(world);
                }

                data.LimboTime += deltaTime;
            }
        }

        public static EProjectileCollisionResponse OnHitWall(Projectile self, GameWorld world, object other, ref Plane collisionPlane)
        {
            SoccerBallData data = (SoccerBallData)self.AdditionalData;

            // A carried ball hitting a wall stays silent.
            if (false == self.IsAttachedToAny())
            {
                TryPlayWallBounceSound(world, data);
            }

            // After a goal, the first wall contact destroys the ball with a dust burst.
            if (data.bWaitingForDeath)
            {
                SpawnExplosionParticles(world, self);
                return EProjectileCollisionResponse.Die;
            }

            return EProjectileCollisionResponse.Bounce;
        }

        private static void TryPlayMeleeHitSound(GameWorld world, SoccerBallData sbData)
        {
            // Plays only if more than 0.1 s have passed since the last melee hit. This method
            // leaves the stamp alone; HandleMeleeWeaponCollision sets it after calling here.
            if ((world.CurrentTime - sbData.LastMeleeHitTime) > 0.1f)
            {
                Sounds.Asset.PlayRandomSound("KickHeavy");
            }
        }

        private static void TryPlayFighterKickSound(GameWorld world, SoccerBallData sbData)
        {
            // Plays at most once per 0.1 s and stamps the time only when it plays.
            if ((world.CurrentTime - sbData.LastFighterKickTime) > 0.1f)
            {
                Sounds.Asset.PlayRandomSound("KickLight");
                sbData.LastFighterKickTime = world.CurrentTime;
            }
        }

        private static void TryPlayWallBounceSound(GameWorld world, SoccerBallData sbData)
        {
            if ((world.CurrentTime - sbData.LastWallBounceTime) > 0.1f)
            {
                Sounds.Asset.PlayRandomSound("Bounce");
                sbData.LastWallBounceTime = world.CurrentTime;
            }
        }

        public static EProjectileCollisionResponse OnHitEntity(Projectile self, GameWorld world, object other, ref Plane collisionPlane)
        {
            SoccerBallData sbData = (SoccerBallData)self.AdditionalData;

            // After a goal, touching any entity also destroys the ball.
            if (sbData.bWaitingForDeath)
            {
                TryPlayWallBounceSound(world, sbData);
                SpawnExplosionParticles(world, self);
                return EProjectileCollisionResponse.Die;
            }

            // Checks run in a fixed order: projectile, then melee weapon, then fighter; any other
            // object just bounces.
            Projectile otherProj = other as Projectile;
            if (null != otherProj)
                return HandleProjectileCollision(self, world, otherProj);
            
            MeleeWeapon weap = other as MeleeWeapon;
            if (null != weap)
                return HandleMeleeWeaponCollision(self, world, weap);

            Fighter fighter = other as Fighter;
            if (null != fighter)
                return HandleFighterCollision(self, world, fighter);

            return EProjectileCollisionResponse.Bounce;
        }

        private static EProjectileCollisionResponse HandleProjectileCollision(Projectile self, GameWorld world, Projectile otherProj)
        {
            // Any projectile's owner is credited with the touch, even when the ball is not moved.
            Fighter owner = otherProj.Owner;
            if (null != owner)
                ((SoccerGameType)world.TheGameType).OnSoccerBallHitByFighter(world, owner);

            // Dont kick it if its a grenade, or would can make it land somewhere it didn't before.
            if (Grenade.IsGrenade(otherProj))
                return EProjectileCollisionResponse.None;

            // Shurikens and thrown melee weapons hand their own velocity to the ball.
            if (Shuriken.IsShuriken(otherProj) || MeleeWeaponProjectile.IsMeleeWeaponProjectile(otherProj))
            {
                self.Velocity = otherProj.Velocity;
                return EProjectileCollisionResponse.None;
            }
            
            // don't kick other projectile types
            return EProjectileCollisionResponse.None; 
        }

        private static EProjectileCollisionResponse HandleMeleeWeaponCollision(Projectile self, GameWorld world, MeleeWeapon weap)
        {
            Fighter weaponOwner = weap.Owner;
            if (null == weaponOwner)
            {
                Logger.LogFailure("Melee weapon has no owner");
                return EProjectileCollisionResponse.None;
            }

            SoccerBallData sbData = (SoccerBallData)self.AdditionalData;

            // Checked before Detach, because detaching would hide whether the attacker was the
            // carrier.
            bool isCarried = self.IsAttachedTo(weaponOwner, false);
            if (self.IsAttachedToAny())
                self.Detach();

            TryPlayMeleeHitSound(world, sbData);
            ((SoccerGameType)world.TheGameType).OnSoccerBallHitByFighter(world, weaponOwner);

            Vector2 dir = weaponOwner.Controller.AimDir;
            // Uses the aim direction only when its length is at least 0.5 (squared 0.25);
            // otherwise it falls back to the fighter's melee attack vector.
            if (dir.LengthSquared() < 0.25f)
                dir = weaponOwner.MeleeAttackVector;
            else
                dir.Normalize();
            // The local direction is turned into world space by the fighter's transform, so the
            // kick follows the fighter's orientation.
            Vector3 kickDir = new Vector3(Vector2.TransformNormal(dir, weaponOwner.GetTransform()), 0.0f);
            // Unless aimed clearly downward, the kick gets an upward bias. For example, aim
            // (0.6,0.8) stays unit length, gains 0.1 of up in zero-G, and is then renormalised.
            if (dir.Y >= -0.1f)
                kickDir += weaponOwner.Transform.Up * (bZeroG ? 0.1f : 0.2f);
            kickDir.Normalize();
            // Speeds are 40 when a carrier kicks in zero-G, 30 for a loose ball in zero-G, and 60
            // with gravity.
            float kickPower = bZeroG ? (isCarried ? 40f : 30.0f) : 60f;
            self.Velocity = kickDir * kickPower;
            if (false == bZeroG)
                self.GravityDir = new Vector3(weaponOwner.GravityDirection, 0.0f);
            // The melee attack is cancelled, so one swing kicks the ball only once.
            weaponOwner.NullifyMeleeAttack(false);

            double attackTime = world.CurrentTime;
            // Two melee hits within 0.25 s add a time bubble around the origin.
            if (attackTime - sbData.LastMeleeHitTime < 0.25)
                world.GameSpeedMgr.AddTimeBubble(0.1f, 0.5f, float.MaxValue, float.MaxValue, Vector3.Zero);
            sbData.LastMeleeHitTime = attackTime;

            return EProjectileCollisionResponse.None;
        }

        private static EProjectileCollisionResponse HandleFighterCollision(Projectile self, GameWorld world, Fighter fighter)
        {
            SoccerBallData sbData = (SoccerBallData)self.AdditionalData;

            // If we're already touching this fighter, don't do any soccer-specific touch response
            if (ArrayHelpers.FindUniqueReference<Fighter>(sbData.TouchingFighters, fighter) >= 0)
                return EProjectileCollisionResponse.None;

            sbData.TouchingFighters.Add(fighter);

            ((SoccerGameType)world.TheGameType).OnSoccerBallHitByFighter(world, fighter);

            if (false == bZeroG)
                self.GravityDir = new Vector3(fighter.GravityDirection, 0.0f);
            // Only a fighter holding a GoaliePowerup can carry the ball; everyone else kicks it.
            if (FighterCanCarry(fighter, self))
            {
                if (false == self.IsAttachedTo(fighter, false))
                {
                    // Time how frequently the player picks up the ball, to make sure we don't let 
                    // them walk in place and block the ball
                    if (fighter != sbData.LastCarrier || sbData.TimeSinceCarried > 0.2f)
                    {
                        // Attach it to whatever was attached before
                        if (self.IsAttachedToAny())
                        {
                            self.Detach();
                        }

                        // Places the ball 0.65 of the fighter's height above its origin along its
                        // up axis before attaching it.
                        self.SetTransform(fighter.GetTransform() * Matrix.CreateTranslation(fighter.Transform.Up * 0.65f * fighter.PhysicalSize.Y));
                        self.AttachTo(fighter);
                        sbData.LastCarrier = fighter;
                        sbData.TimeSinceCarried = 0;
                    }
                }

                // now that we've dealt with what we need to do with the soccerball, return that its a wash, so the fighter can't be 
                // pushed back at all
                sbData.TouchingFighters.Add(fighter);
                // No collision response, so the carrier is not pushed by the ball.
                return EProjectileCollisionResponse.None;
            }
            else
            {
                // Soccer-specific - if we hit the ball, no matter who, the person with the ball should try to grab it again
                TryPlayFighterKickSound(world, sbData);
                
                // Ball position relative to the fighter; its dot with the facing direction tells
                // whether the ball is in front.
                Vector2 vecToBall = new Vector2(self.Transform.Translation.X, self.Transform.Translation.Y) - fighter.Location;
                float dotToBall = Vector2.Dot(vecToBall, fighter.Right * fighter.FacingDir);
                bool bStrikerPhysics = ESoccerBallKickPhysics.Striker == world.TheGameType.LaunchParams.GameOptions.KickPhysics;
                if (bStrikerPhysics)
                {
                    // Striker mode: an airborne fighter, or a ball that is not clearly in front,
                    // only nudges the ball.
                    if (Fighter.EGroundInteractionState.Airbourne == fighter.GroundState || dotToBall < 0.05f)
                    {
                        // bump in front of me - may be able to bounce off of it if they are interesting
                        if (Vector2.Dot(vecToBall, fighter.Velocity2D) > 0.0f)
                            self.Velocity = new Vector3(fighter.Velocity2D * 1.5f, 0.0f);
                        else
                            return EProjectileCollisionResponse.Bounce;
                    }
                    else
                    {
                        // Roughly v1(forwardX + backwardX) - v2(forwardDotDistance + |backwardDotX|)
                        float forwardX = Vector2.Dot(fighter.Velocity2D, fighter.Right);
                        // For example, a forward speed of 4 sends the ball at 20 along the
                        // fighter's right axis and 6 against gravity, lifting it.
                        float forwardDotDistance = forwardX * 5.0f;
                        float kickdown = Math.Abs(forwardX * 1.5f);
                        self.Velocity = forwardDotDistance * new Vector3(fighter.Right, 0.0f) - kickdown * new Vector3(fighter.GravityDirection, 0.0f);
                    }
                }
                else
                {
                    float fighterForward = Vector2.Dot(fighter.Velocity2D, fighter.Right);
                    // Forward speed in the facing direction, clamped at zero so that backing up
                    // adds nothing.
                    float fighterForwardMag = Math.Max(0.0f, fighterForward * fighter.FacingDir);
                    float fighterUpMag = -Vector2.Dot(fighter.Velocity2D, fighter.GravityDirection);

                    Vector3 fighterVelocityMagnitude = new Vector3(
                        Vector3.Dot(self.Velocity, fighter.Transform.Right),
                        Vector3.Dot(self.Velocity, fighter.Transform.Up),
                        0.0f);

                    // Ball position in the fighter's local frame, where negative Y is below the
                    // fighter and larger Y is higher up its body.
                    Vector3 position = Vector3.Transform(self.Transform.Translation, fighter.GetInvTransform());

                    // The speed we are setting the ball at, in local coordinates
                    Vector3 speed;

                    float fighterVerticalMagnitude = Vector2.Dot(fighter.Velocity2D, fighter.GravityDirection);
                    // A stomp applies when the fighter is airborne, falling faster than 0.5 along
                    // gravity, and the ball is below it.
                    if (fighter.GroundState == Fighter.EGroundInteractionState.Airbourne
                        && fighterVerticalMagnitude > 0.5f
                        && position.Y < 0.0f)
                    {
                        // we're falling and the ball is below us
                        float ballVerticalMagnitude = Vector3.Dot(self.Velocity, new Vector3(fighter.GravityDirection, 0.0f));
                        // Drives the ball down at least 5 faster than whichever of the fighter or
                        // ball is falling faster.
                        fighterVerticalMagnitude = Math.Max(fighterVerticalMagnitude, Math.Max(ballVerticalMagnitude, 0.0f));

                        // stomp down
                        speed = new Vector3(
                            0.0f,
                            -(fighterVerticalMagnitude + 5.0f),
                            0.0f);
                    }
                    else if (position.Y > fighter.PhysicalSize.Y * 0.9f)
                    {
                        // kick straight up
                        float shootUpSpeed = 15.0f;

                        // A ball above 90% of the fighter's height is popped diagonally up and
                        // forward at 15 plus the forward speed on each axis.
                        speed = new Vector3(
                            shootUpSpeed + fighterForwardMag,
                            shootUpSpeed + fighterForwardMag,
                            0.0f);
                    }
                    else
                    {
                        // punt based on where we're pointing
                        float forwardMagMultiplier = 5.0f;
                        // A positive product means the fighter is moving toward the side the ball
                        // is on, so its forward speed adds to the punt of 5; otherwise the ball is
                        // knocked back at -5.
                        if (fighterForward * Vector2.Dot(vecToBall, fighter.Right) > 0.0f)
                        {
                            forwardMagMultiplier += fighterForwardMag;
                        }
                        else
                        {
                            // we ran into the thing
                            forwardMagMultiplier = -forwardMagMultiplier;
                        }

                        float newXSpeed = forwardMagMultiplier;

                        float newYSpeed;
                        // Not falling: a small fixed lift (1 in zero-G, 5 with gravity); falling:
                        // keep the ball's current local up speed.
                        if (fighterUpMag >= -0.1f)
                        {
                            newYSpeed = bZeroG ? 1 : 5.0f;
                        }
                        else
                        {
                            newYSpeed = fighterVelocityMagnitude.Y;
                        }

                        speed = new Vector3(
                            newXSpeed,
                            newYSpeed,
                            0.0f);
                    }

                    // make sure we're always adding speed in the desired direction
                    speed.X = Math.Max(Math.Abs(speed.X), Vector3.Dot(fighter.Transform.Right, self.Velocity) * fighter.FacingDir * Math.Sign(speed.X)) * Math.Sign(speed.X);
                    speed.Y = Math.Max(Math.Abs(speed.Y), Vector3.Dot(fighter.Transform.Up, self.Velocity) * Math.Sign(speed.Y)) * Math.Sign(speed.Y);

                    // set the ball moving in world space
                    self.Velocity = speed.X * fighter.FacingDir * fighter.Transform.Right + speed.Y * fighter.Transform.Up;
                }

                return EProjectileCollisionResponse.None;
            }
        }

        public static bool FighterCanCarry(Fighter fighter, Projectile ball)
        {
            GoaliePowerup goaliePowerup = fighter.Inventory.GetPowerup<GoaliePowerup>();
            return null != goaliePowerup;
        }

        public static void SpawnExplosionParticles(GameWorld world, Projectile self)
        {
            Dust2DParticleSimulationControlProxy dustProxy = world.TheArena.DustVisual;
            if (null != dustProxy)
            {
                Vector2 pos = new Vector2(self.Transform.Translation.X, self.Transform.Translation.Y);
                const float boxSize = 1.5f;
                GpuParticleSimulation.SpawnBatch batch = new GpuParticleSimulation.SpawnBatch();
                batch.Center = pos;
                // Spends a quarter of the dust pool on the burst, capped at 2048 particles, within
                // a 1.5 extent box around the ball.
                batch.Count = Math.Min(2048, dustProxy.ParticleCount / 4);
                batch.Extents = new Vector2(boxSize);
                batch.Parameter0 = new Vector3(0, 1, 0);
                dustProxy.SpawnBatches.Add(batch);
            }
        }

        public static void DrawProjectile(Projectile self, Scene scene)
        {
            // The distortion sprite is queued before the ball's own sprite.
            DrawParticleDistortionSprite(self, scene);

            // default draw
            self.DefaultDraw(scene);
        }

        private static void DrawParticleDistortionSprite(Projectile self, Scene scene)
        {
            // The distortion sprite is three times the ball's sprite size, with a radius derived
            // from its width; for example, a width of 2 gives an InvRadius of 0.5.
            Vector2 particleSize = self.Template.SpriteSize * 3f;
            Material mat = ((SoccerBallData)self.AdditionalData).VectorFieldMaterial;
            mat.SetVectorParameter("Origin", new Vector4(self.Transform.Translation, 1.0f));
            mat.SetFloatParameter("InvRadius", (1.0f / particleSize.X));
            mat.SetFloatParameter("Scale", -1000f);
            Vector2 translation = new Vector2(self.Transform.Translation.X, self.Transform.Translation.Y);
            Vector2 right = new Vector2(self.Transform.Right.X, self.Transform.Right.Y);
            uint shaderId = scene.SpriteBatcher.RegisterMaterial(mat);
            uint textureId = scene.SpriteBatcher.RegisterTexture(self.Template.Texture);
            scene.SpriteBatcher.DrawSprite(shaderId, textureId, 16u, RenderCamera.ERenderPass.PostProcess, translation, particleSize, right, Color.White);
        }

        #endregion soccerball projectile callbacks

        #endregion Static Content

    }
}
