/*
 * Builds a fighter's default melee weapon, gun and grenade templates, swaps its controller, spawns
 * it into a world and handles its death, including gib projectiles. Spawn needs a controller
 * already set through SetController, because it drives that controller into its airborne state; it
 * resets defaults and visuals, derives orientation from the spawn angle, registers with the world
 * and writes replay and analytics events. Death enters through TryDie, which lets the world veto
 * it, or through ForceDie; both run Die, which credits the killer, updates round stats, spawns
 * gibs when a killer id is given, adds dust and feedback, then vanishes the fighter. Gibs are
 * projectiles recognised by their OnDie delegate, which SpawnGib, CountGibs and RemoveOldestGib
 * use to cap how many stay alive.
 */
namespace Inversion2D
{
    using GameWork;
    using GameWork.Graphics;
    using GameWork.Collision;
    using GameWork.Serialization;
    using System;
    using System.Diagnostics.Contracts;
    using GameWork.Audio;
    using System.Text;
    using Inversion2D.Physics;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    public partial class Fighter : ScriptableObject
    {

        #region Creation

        /// <summary>
        /// Builds a closed polygon for an instant melee hit, in the same frame as the
        /// fighter-relative base points. It starts with two base vertices chosen from the attack
        /// direction. It then adds five blade-tip points sampled backwards along the slash. The
        /// mesh uses an identity matrix, so the vertices are used exactly as computed.
        /// </summary>
        CollisionMesh CreateInstantMeleeCollisionMesh(MeleeWeapon weap, Vector2 attackDir, float handedness)
        {
            var Inv = GetInvTransform();
            // Bounds keeps half the skeleton width and its full height; the vertical attack cases
            // use ±Bounds.X as the two base points.
            var MaxBounds = GetMaximalSkeletonBounds();
            Vector2 Bounds = new Vector2(MaxBounds.X, MaxBounds.Y) * new Vector2(0.5f, 1.0f);
            float MeleeWeaponLength = 0.35f + weap.VisualLength + 0.0f; // Derived empirically from weapon length and collision offset

            int SampleCount = 0;
            bool bFullSlashAnim = false;
            Vector3[] CollVerts;
            const int CollSampleCount = 5;
            if (bFullSlashAnim)
            {
                CollVerts = new Vector3[CollSampleCount * 2];

                // Compute collision curve along melee weapon path
                for (int sample = 0; sample < CollSampleCount; sample++)
                {
                    // normalizedTime runs 0, 0.25, 0.5, 0.75 and 1 across the five samples.
                    float normalizedTime = sample / (CollSampleCount - 1.0f);
                    var M = ComputeMeleeWeaponTransform_Slash(weap, attackDir, normalizedTime, handedness, false);

                    CollVerts[SampleCount++] = Vector3.Transform(M.Translation, Inv);
                }
            }
            else
            {
                // Room for two base vertices plus five tip samples. If attackDir is zero or lies
                // exactly on a diagonal, no branch below matches. In that case the tips fill
                // indices 0–4 and the last two entries stay at the zero vector.
                CollVerts = new Vector3[2 + CollSampleCount];
                // Each branch picks the dominant axis of the attack direction, mirrored by
                // handedness. For example, attackDir (1,0) with handedness 1 gives 1 > 0, so the
                // base runs from the head point (0, PhysicalSize.Y) down to the origin.
                if (attackDir.X*handedness > Math.Abs(attackDir.Y))
                {
                    CollVerts[SampleCount++] = new Vector3(0, PhysicalSize.Y, 0.0f);
                    CollVerts[SampleCount++] = default(Vector3);
                }										
                else if (-attackDir.X*handedness > Math.Abs(attackDir.Y))
                {
                    CollVerts[SampleCount++] = default(Vector3);
                    CollVerts[SampleCount++] = new Vector3(0, PhysicalSize.Y, 0.0f);
                }
                else if (attackDir.Y*handedness > Math.Abs(attackDir.X))
                {
                    // Attacks along the vertical axis use a horizontal base across the fighter's
                    // mid-height, half the skeleton width to each side.
                    CollVerts[SampleCount++] = new Vector3(-Bounds.X, PhysicalSize.Y*0.5f, 0.0f);
                    CollVerts[SampleCount++] = new Vector3(Bounds.X, PhysicalSize.Y*0.5f, 0.0f);
                }
                else if (-attackDir.Y*handedness > Math.Abs(attackDir.X))
                {
                    CollVerts[SampleCount++] = new Vector3(Bounds.X, PhysicalSize.Y*0.5f, 0.0f);
                    CollVerts[SampleCount++] = new Vector3(-Bounds.X, PhysicalSize.Y*0.5f, 0.0f);
                }
            }			

            // The tips are walked from the end of the slash back to its start, with time 1.0,
            // 0.75, 0.5, 0.25 and 0. This lets the polygon continue from the second base vertex
            // without crossing itself.
            for (int sample = 0; sample < CollSampleCount; sample++)
            {
                float normalizedTime = 1.0f - (sample / (CollSampleCount - 1.0f));
                var M = ComputeMeleeWeaponTransform_Slash(weap, attackDir, normalizedTime, handedness, false);

                // The tip sits MeleeWeaponLength along the weapon's Right axis from its pivot,
                // then goes through Inv like the other samples.
                CollVerts[SampleCount++] = Vector3.Transform(M.Translation + M.Right*MeleeWeaponLength, Inv);
            }

            // Mirroring by a negative handedness flips the polygon's winding. Reversing the whole
            // array, base vertices included, restores the original vertex order direction.
            if (handedness < 0.0f)
            {

                // Fix clockwisedness
                for (int i = 0 ; i < CollVerts.Length / 2 ; i++)
                {
                    var temp = CollVerts[i];
                    CollVerts[i] = CollVerts[CollVerts.Length - i - 1];
                    CollVerts[CollVerts.Length - i - 1] = temp;
                }
            }

            var CollisionMesh = new CollisionMesh(Matrix.Identity, CollVerts, false);
            return CollisionMesh;
        }

        /// <summary>
        /// Creates the fighter's single melee weapon from the character's visual asset and adds it
        /// to the inventory. Call it after the character definition is loaded, since it reads
        /// sprite sizes, the weapon name and skeleton bounds.
        /// </summary>
        public void InitMeleeWeapons()
        {
            var MeleeWeapon = new MeleeWeapon(this);

            var CharacterVisuals = CharacterDef.Asset.Visuals.Asset;
            MeleeWeapon.Damage = new DamageDescriptor();
            // Damage equals DefaultMaxHealth, so one hit removes a full default health bar.
            MeleeWeapon.Damage.DamageAmount = DefaultMaxHealth;
            MeleeWeapon.Damage.Filter = EDamageRecipient.All;
            MeleeWeapon.Damage.Type = EDamageType.Default;
            MeleeWeapon.Damage.Name = CharacterDef.Asset.MeleeWeaponName;
            MeleeWeapon.Damage.Knockback = 30.0f;
            MeleeWeapon.Damage.PopUp = 20.0f;
            MeleeWeapon.Damage.KnockbackDuration = 0.25f;

            float weaponSize = CharacterVisuals.SpriteSet.MeleeWeapon.NormalizedSpriteSize;
            // A sprite set with no size gives zero here, which falls back to 1.35.
            if (weaponSize == 0.0f)
            {
                weaponSize = 1.35f;
            }
            MeleeWeapon.NormalizedSize = new Vector2(weaponSize);
            MeleeWeapon.AttackInterval = 0.25f;
            MeleeWeapon.BlockedAttackInvterval = 0.5f;

            bool bKatana = true;
            if (bKatana)
            {
                MeleeWeapon.SlashInitialNormalizedOffset = new Vector3(0.35f, 0.85f, 0.0f);
                MeleeWeapon.SlashFinalNormalizedOffset = new Vector3(0.5f, 0.4f, 0.0f);
                // The slash sweeps from 2π/5 (72°) down to -0.15π (-27°), moving from offset
                // (0.35, 0.85) to (0.5, 0.4) in normalized fighter space.
                MeleeWeapon.SlashInitialAngle = MathHelper.TwoPi / 5.0f;
                MeleeWeapon.SlashFinalAngle = -MathHelper.Pi * 0.15f;
                // The swing time follows the cheat manager's MeleeSwingDuration plus a fixed 0.02
                // seconds.
                MeleeWeapon.SlashDuration = CheatManager.GetManager().MeleeSwingDuration + 0.02f;
            }
            else
            {
                MeleeWeapon.bOmniDirectionalSlash = true;
                MeleeWeapon.SlashInitialAngle = MathHelper.TwoPi / 5.0f;
                MeleeWeapon.SlashFinalAngle = 0.0f;
                MeleeWeapon.SlashDuration = CheatManager.GetManager().MeleeSwingDuration + 0.02f;
            }

            MeleeWeapon.StabInitialNormalizedOffset = 0f;
            MeleeWeapon.StabFinalNormalizedOffset = 0.5f;
            MeleeWeapon.StabDuration = 0.45f;
            MeleeWeapon.StabAnimDuration = 0.05f;

            MeleeWeapon.SpriteTemplate = new SimpleSpriteAnimationTemplate();
            MeleeWeapon.SpriteTemplate.Material = new Material();
            MeleeWeapon.SpriteTemplate.Material.Effect = "SpriteBatcher.fx";
            MeleeWeapon.SpriteTemplate.Color = Color.White;
            // An empty or whitespace texture name in the sprite set falls back to the default
            // sword texture.
            if (!String.IsNullOrWhiteSpace(CharacterVisuals.SpriteSet.MeleeWeapon.TextureName))
            {
                MeleeWeapon.SpriteTemplate.Texture = CharacterVisuals.SpriteSet.MeleeWeapon.TextureName;
            }
            else
            {
                MeleeWeapon.SpriteTemplate.Texture = "DefaultSword";
            }

            var MaxBounds = GetMaximalSkeletonBounds();
            Vector2 Bounds = new Vector2(MaxBounds.X, MaxBounds.Y) * new Vector2(0.5f, 1.0f);
            // Reach scales with skeleton height. For example, a bounds height of 2 and size 1.35
            // give a VisualLength of 2.7. CreateInstantMeleeCollisionMesh reads this value, so it
            // is set before the weapon is passed on.
            MeleeWeapon.VisualLength = Bounds.Y * MeleeWeapon.NormalizedSize.X;


            SetMeleeCollisionBasedOnTiming(MeleeWeapon);

            // This uses the full skeleton width, not the halved Bounds. A width of 1 with the 0.35
            // initial X offset gives 0.35.
            MeleeWeapon.HorizontalAttackCollisionOffset = MaxBounds.X *MeleeWeapon.SlashInitialNormalizedOffset.X;
            MeleeWeapon.VerticalAttackCollisionOffset = MaxBounds.Y*0.6f;

            // Swoosh
            if (CharacterDef.Asset.Visuals.Asset.ShowMeleeWeapon)
            {
                var Trail = new TrailTemplate();
                Trail.DefaultColor = new Color(255, 255, 255, 160);
                Trail.SegmentLifespan = 0.2f;
                // Trail edges scale with reach. At a VisualLength of 2.7 the offsets are exactly
                // (0.7, 3.0), and a longer blade widens them proportionally.
                Trail.EdgeOffsets = new Vector2(0.7f, 3.0f) * MeleeWeapon.VisualLength/2.7f;
                // New trail segments are cut every π/18 (10°) of rotation.
                Trail.MaxSegmentAngle = MathHelper.Pi / 18f;
                Trail.MinSegmentLength = 0;
                Trail.TangentMethod = TrailTemplate.ETangentMethod.Owner_Negative_YAxis;
                Trail.TexCoordMethod = TrailTemplate.ETexCoordMethod.AngularDistance;
                // With angular texture coordinates, the trail texture repeats every 3π/4 (135°) of
                // sweep.
                Trail.TextureTileDistance = MathHelper.PiOver2 * 1.5f;
                Trail.bFadeAlpha = false;

                Trail.Material = new Material();
                Trail.Material.Effect = "SpriteBatcher.fx";
                Trail.Material.Technique = "TransparentColorReplacementTechnique";

                // Swaps the weapon's swoosh key color for the fighter's color in the trail shader,
                // so each fighter's trail is tinted to match.
                FighterVisualProperties.ReplaceColor(Trail.Material, MeleeWeapon.SwooshKeyColor, this.Color,
                    "ColorToReplace1", "ReplacementColor1" );

                Trail.Material.SetTextureParameter("SpriteTexture", "FX/MeleeTrail5");
				
                MeleeWeapon.TrailDef = Trail;
                MeleeWeapon.TrailSpriteName = "FX/MeleeSwoosh3";
            }

            Inventory.MeleeWeapons.Add(MeleeWeapon);
        }

        /// <summary>
        /// Builds an instant-hit gun template with fixed damage, visuals and hit effects, wraps it
        /// in a weapon and adds it to the inventory.
        /// </summary>
        public void InitGun()
        {
            InstantFireWeaponTemplate GunTemplate = new InstantFireWeaponTemplate("Gun");
            GunTemplate.AmmoType = EAmmoType.Bullet;
            GunTemplate.bContinuousShooting = false;
            GunTemplate.TimeBetweenShots = 0.3f;
            GunTemplate.Damage.DamageAmount = 50.0f;
            GunTemplate.Damage.Filter = EDamageRecipient.All;
            GunTemplate.Damage.Type = EDamageType.Default;
            GunTemplate.GunVisual = new SimpleSpriteAnimationTemplate();
            GunTemplate.GunVisual.Material = new Material();
            GunTemplate.GunVisual.Material.Effect = "SpriteBatcher.fx";
            GunTemplate.GunVisual.Texture = "DefaultGun";
            GunTemplate.GunVisual.Size = new Vector2(0.6f);
            GunTemplate.GunVisual.Color = Color.White;
            GunTemplate.GunVisual.AnimationDuration = 0.0f;
            GunTemplate.TraceShape = EInstantFireTraceShape.Line;
            // The line trace reaches 30 units ahead with zero width.
            GunTemplate.TraceSize = new Vector2(30.0f, 0.0f);

            // Hits on entities show a larger red squib lasting 1 second; hits on the world show a
            // smaller blue one lasting 0.3 seconds.
            GunTemplate.HitEntitySquib = new SimpleSpriteAnimationTemplate();
            GunTemplate.HitEntitySquib.Material = new Material();
            GunTemplate.HitEntitySquib.Material.Effect = "SpriteBatcher.fx";
            GunTemplate.HitEntitySquib.Texture = "DefaultExplosion";
            GunTemplate.HitEntitySquib.Size = new Vector2(0.6f);
            GunTemplate.HitEntitySquib.Color = Color.Red;
            GunTemplate.HitEntitySquib.AnimationDuration = 1.0f;

            GunTemplate.HitWorldSquib = new SimpleSpriteAnimationTemplate();
            GunTemplate.HitWorldSquib.Material = new Material();
            GunTemplate.HitWorldSquib.Material.Effect = "SpriteBatcher.fx";
            GunTemplate.HitWorldSquib.Texture = "DefaultExplosion";
            GunTemplate.HitWorldSquib.Size = new Vector2(0.35f);
            GunTemplate.HitWorldSquib.Color = Color.Blue;
            GunTemplate.HitWorldSquib.AnimationDuration = 0.3f;


            ShootingWeapon ProjWeapon = new InstantFireWeapon();
            ProjWeapon.Template = GunTemplate;
            this.Inventory.ShootingWeapons.Add(ProjWeapon);
            // AmmoCount is indexed by the ammo enum cast to int, so the bullet slot matches the
            // gun's AmmoType.
            this.Inventory.AmmoCount[(int)EAmmoType.Bullet] = -532471;
        }

        /// <summary>
        /// Fills a caller-provided projectile weapon template as a frag grenade thrower. The
        /// template's name must already be set, because the projectile copies it.
        /// </summary>
        public void InitGrenadeTemplate(ProjectileWeaponTemplate template, float grenadeRadius, float explosionRadius)
        {
            template.AmmoType = EAmmoType.FragGrenade;
            template.ProjectileSpeed = 30;
            template.bShowReloadedIndicator = true;

            template.Sounds = new AssetReference<SoundLibrary>(AssetDatabase.GetAsset("Presets/Weapons/GrenadeWeaponSounds.xml") as SoundLibrary);

            template.Projectile = new ProjectileTemplate();
            template.Projectile.Name = template.Name;
            // Spawn, death, wall and entity hits, explosion and drawing are all routed to
            // Grenade's static delegates.
            template.Projectile.OnSpawn = Grenade.SpawnDelegate;
            template.Projectile.OnDie = Grenade.DieDelegate;
            template.Projectile.OnHitWall = Grenade.HitWallDelegate;
            template.Projectile.OnHitEntity = Grenade.HitEntityDelegate;
            template.Projectile.OnExplode = Grenade.ExplodeDelegate;
            template.Projectile.CustomDraw = Grenade.DrawDelegate;

            {
                // The grenade collides as an eight-sided polygon approximating a circle of
                // grenadeRadius.
                var CollVerts = Physics.CollisionUtils.CreateCircleVerts(grenadeRadius, 8);
                template.Projectile.CollisionMesh = new CollisionMesh(Matrix.Identity, CollVerts, false);
            }
            template.Projectile.bCollideWihOwner = true;
            template.Projectile.CollisionDamping = 0.85f;
            // As with the melee weapon, the blast's default damage is DefaultMaxHealth.
            template.Projectile.DefaultDamage = DefaultMaxHealth;
            template.Projectile.Knockback = 15;
            template.Projectile.KnockbackDuration = 0.25f;
            template.Projectile.PopUp = 25;
            template.Projectile.ExplosionRadius = explosionRadius;
            template.Projectile.ExplosionForce = 70;
            // Grenades fall at 70% of this fighter's gravity scale.
            template.Projectile.GravityScale = GravityScale * 0.7f;

            // The sprite spans the collision diameter; a radius of 0.25 gives a 0.5 sprite.
            template.Projectile.SpriteSize = new Vector2(grenadeRadius*2.0f);
            template.Projectile.InitialRotationRate = 1.5f;
            template.Projectile.ExplosionCameraShakeMagnitude = 3.0f;
            template.Projectile.Texture = "Props/InkBomb_Red";

            template.Projectile.Sounds = new AssetReference<SoundLibrary>(AssetDatabase.GetAsset("Presets/Weapons/GrenadeProjectileSounds.xml") as SoundLibrary);
            template.Projectile.GetCollisionSound = Grenade.GetCollisionSound;

            // The explosion sprite is six times the blast radius, so a radius of 3 draws an
            // 18-unit explosion.
            template.Projectile.ExplosionSprite.Size = new Vector2(template.Projectile.ExplosionRadius * 6f);
            template.Projectile.ExplosionSprite.Color = Color.White;
            template.Projectile.ExplosionSprite.AnimationDuration = 0.5f;
        }

        #endregion

        #region Controller

        /// <summary>
        /// Attaches a controller to the fighter and binds the fighter back to it. The argument must
        /// be non-null. The first call starts in the airborne state, while later calls carry the
        /// current state name over to the new controller.
        /// </summary>
        public void SetController(FighterController controller)
        {
            if (Controller == null)
            {
                // First controller set!  Start in the air
                Controller = controller;
                Controller.SetFighter(this);
                Controller.GoToState("AirbourneState");
            }
            else
            {
                // Want to preserve the state, so we request it from the current one
                string stateName = Controller.GetCurrentStateName();

                // Set up the new controller
                Controller.SetFighter(null);
                Controller = controller;

                Controller.SetFighter(this);
                controller.GoToState(stateName);        // Reenter the proper state for the new controller
            }

            // Setting controller may change controller settings, so recompute whatever values we need from them
            Controller.Settings.ComputeJumpSettings(GravityScale);
        }

        #endregion
        
        #region Misc. Methods

        /// <summary>
        /// Chooses whether the spawn point is remembered for respawning. It is only kept when a
        /// game type exists and its rules ask for it; otherwise any earlier point is cleared. Then
        /// it spawns at the point's location and angle.
        /// </summary>
        public void Spawn(SpawnPoint sp, GameWorld world)
        {
            if (world.TheGameType != null && world.TheGameType.Rules.bRememberSpawnPoint)
            {
                RespawnPoint = sp;
            }
            else
            {
                RespawnPoint = null;
            }

            Spawn(sp.Location, sp.Angle, sp, world);
        }

        /// <summary>
        /// Spawn the fighter in game
        /// </summary>
        public void Spawn(Vector2 location, float angle, SpawnPoint sp, GameWorld world)
        {
            // Defaults are restored first so that the state set below is not overwritten.
            SetDefaults();
            
            if (CharacterDef.Asset.Visuals != null)
            {
                ApplyVisuals(CharacterDef.Asset.Visuals);
            }
            else
            {
                ApplyVisuals(null);
            }
            SetAlive(true);
            SetVisualsVisibility(true);
            this.Collisual.bVisible = false;
            LastDamagerNetID = 0;
            LastDamageType = null; // no damage type, no damager!
            Location = location;
            Logger.Assert(MiscMath.IsFinite(Location), "non-finite Fighter spawning location");

            // Orientation comes from the spawn angle. Angle 0 gives Right (1,0) and gravity
            // (0,-1); angle π/2 gives Right (0,1) and gravity (1,0), which is Right rotated a
            // quarter turn clockwise.
            Velocity2D = default(Vector2);
            this.Right = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
            this.GravityDirection = new Vector2(Right.Y, -Right.X);

            // A very high rate makes the sync to the new gravity happen at once instead of easing
            // in.
            SynchOrientationToGravity(10000.0f);	// Smth large
            GroundState = EGroundInteractionState.Airbourne;
            // Controller must already be set through SetController, since it is used here without
            // a check.
            Controller.GoToState("AirbourneState");		// Going "airborne" causes the Fighter's physical body to correct itself to the proper right position
            // World is assigned before the fighter is added and before the arena script's OnSpawn
            // runs, so both see a fighter bound to this world.
            World = world;
            world.AddFighter(this);

            world.TheArena.Script.OnSpawn(this, world);

            // The first melee weapon is equipped only when the inventory has any; a fighter with
            // none keeps its current equipment.
            if (Inventory.MeleeWeapons.Count > 0)
            {
                Inventory.SetEquippedMeleeWeaponIndex(this, 0);
            }

            this.LayersToCollideAgainst = CollisionQueryFlags.AllLayers;

            Controller.PlaySound("spawn");

            if (world.TheGameType != null)
            {
                world.TheGameType.OnSpawn(world, this);
            }

            AddLocationHistoryEntry();

            world.TheReplaySystem.WriteFighterSpawnEvent(this, sp);

            StringBuilder eventData = StringHelpers.BorrowStringBuilder("SpawnPoint:");
            // The analytics record uses RespawnPoint, not sp. When the rules do not remember spawn
            // points, it logs the all-zero GUID text even though a point was used.
            eventData.Append(RespawnPoint != null ? RespawnPoint.GetGuidString() : "00000000-0000-0000-0000-000000000000");
            eventData.Append(",CharacterDef:");
            eventData.Append(CharacterDef.GetAssetPath());
            AnalyticsSystem.RecordFighterEvent(AnalyticsEvents.EventOrigin.SpawnCameraCharacter, this, StringHelpers.BorrowStringBuilder("Spawn"), Health, eventData);
        }

        /// <summary>
        /// Asks the world whether this death may happen. It returns false with no further effects
        /// when the world refuses, and otherwise runs Die and returns true.
        /// </summary>
        public bool TryDie(GameWorld world, ref DamageEvent dmg, short killerNetID)
        {
            if (! world.TryDieEvent(this, ref dmg, killerNetID))
                return false;

            Die(world, ref dmg, killerNetID);
            return true;
        }

        /// <summary>
        /// Runs the full death sequence without asking the world first.
        /// </summary>
        public void ForceDie(GameWorld world, ref DamageEvent dmg, short killerNetID)
        {
            Die(world, ref dmg, killerNetID);
        }

        /// <summary>
        /// Runs every death side effect in order: sound, arena script, stats, killer callbacks and
        /// gibs, controller notice, dust, death manager, vanish, feedback, replay and analytics.
        /// dmg is passed by ref, so setting Source here changes the caller's event.
        /// </summary>
        private void Die(GameWorld world, ref DamageEvent dmg, short killerNetID)
        {
            PlayDeathSound(dmg.DamageDesc.Name);

            world.TheArena.Script.OnDie(this, world);

            // Record a death - regardless of suicide, etc
            if (world.TheGameType.IsRoundActive())
            {
                // Deaths are recorded only while a round is active. A death between rounds leaves
                // DeathCount unchanged.
                Stats.CurrentRound.DeathRecords.Add(new FighterGameStats.KillInfo(world.CurrentTime, ref dmg, killerNetID, NetID));
                Stats.CurrentRound.DeathCount++;
            }

            // Callbacks
            ScriptableObject killer = null;
            Fighter killingFighter = null;
            // Killer ids of zero or below skip credit, the game type's OnKill, gib spawning and
            // suicide counting entirely.
            if (killerNetID > 0)
            {
                GameStateObject obj = GameStateObject.GetObject(killerNetID);
                var killerBlock = obj as Arena.CollisionBlock;
                killer = obj as ScriptableObject;
                Logger.Assert(dmg.Source == null || dmg.Source == killer, "Damage source/killer mismatch");	// If you use a dmg.Source outside of the monster effect system, things will break.  Just use killer instead...
                dmg.Source = killer;
                // The killer is resolved to the fighter that owns it, so a kill by one of a
                // fighter's objects credits that fighter.
                killingFighter = GetOwningFighter(killer);
                if (killingFighter != null)
                {
                    killingFighter.OnKill(world, this, ref dmg);
                }
                else if (killerBlock != null)
                {
                    // When a collision block is the killer, this fighter's own OnKill receives the
                    // credit.
                    OnKill(world, this, ref dmg);
                }
                world.TheGameType.OnKill(world, ref dmg, this);

                // Apply different gib behavior depending upon the damager
                SpawnGibs(world, ref dmg, killer);

                // A suicide is a kill by oneself or, when the game option is Yes, any death caused
                // by a collision block.
                if (killingFighter == this || (killerBlock != null && GameGlobalSettings.GameOptions.EnvironmentalDeathsCountAsSuicides == GameWork.EYesNo.Yes))
                {
                    // Suicide
                    if (world.TheGameType.IsRoundActive())
                    {
                        Stats.CurrentRound.SuicideCount++;
                    }
                }
            }

            // Controller
            Controller.OnDie(world, killer);

            var Dust = World.TheArena.DustVisual;
            if (Dust != null)
            {
                var Batch = new GameWork.Graphics.GpuParticleSimulation.SpawnBatch();
                // The dust batch is centred half the fighter's height against gravity from
                // Location, spread over 1.5 times its size, and carries the fighter's up vector.
                Batch.Center = Location - (GravityDirection*(PhysicalSize.Y*0.5f));
                // A quarter of the pool is used, capped at 2048. For example, 4000 particles spawn
                // 1000, and 16384 spawn 2048.
                Batch.Count = Math.Min(2048, Dust.ParticleCount/4);
                Batch.Extents = PhysicalSize*1.5f;
                Batch.Parameter0 = Transform.Up;

                Dust.SpawnBatches.Add(Batch);
            }

            DeathManager.OnDeath(this, killer, dmg.DamageDesc.Name);

            Vanish(world);
			
            float CameraShakeMagnitude = 1.0f;
            float CameraShakeDuration = 0.4f;
            AddCameraShake(world, CameraShakeMagnitude, CameraShakeDuration);

            // Only player-controlled fighters rumble, and grenade deaths skip it.
            if (Controller is PlayerFighterController && !(dmg.DamageDesc.Name.Equals("Grenade")))
            {
                float leftMotor = 0.4f;
                float rightMotor = 0.3f;
                RumbleController(leftMotor, rightMotor);
            }

            World.TheReplaySystem.WriteDeathEvent(this, killer, dmg.DamageDesc.Name);

            System.Text.StringBuilder eventTypeDetails = StringHelpers.BorrowStringBuilder("Die");
            eventTypeDetails.Append(':');
            eventTypeDetails.Append(dmg.DamageDesc.Name);

            System.Text.StringBuilder eventData = StringHelpers.BorrowStringBuilder();
            eventData.Append("Killer:");
            // The killer id is 0 whenever no fighter owns the killer, including deaths with no
            // killer id at all.
            StringHelpers.AppendInt(eventData, (killingFighter == null ? 0 : killingFighter.NetID)); // Killer could be 0
            AnalyticsSystem.RecordFighterEvent(AnalyticsEvents.EventOrigin.GamePlay, this, eventTypeDetails, Stats.CurrentRound.SecondsAlive, eventData);
        }

        private void PlayDamageSound(string cause)
        {
            PlayCauseBasedSound("damage", cause);
        }

        private void PlayDeathSound(string cause)
        {
            PlayCauseBasedSound("death", cause);
        }

        /// <summary>
        /// Tries the cause-specific sound first, such as "death:Grenade". If the controller reports
        /// it could not play that sound, it plays the bare category, such as "death". The borrowed
        /// builder is returned afterwards.
        /// </summary>
        private void PlayCauseBasedSound(string category, string cause)
        {
            var soundName = StringHelpers.BorrowStringBuilder();
            soundName.Append(category);
            soundName.Append(":");
            soundName.Append(cause);
            if (!Controller.PlaySound(soundName))
            {
                Controller.PlaySound(category);
            }
            StringHelpers.ReturnStringBuilder(soundName);
        }

        #endregion
		
        #region Gib

        /// <summary>
        /// Launches the body and head gibs away from the last damage origin. For a shuriken death,
        /// it also attaches a stuck shuriken sprite to the head gib.
        /// </summary>
        void SpawnGibs(GameWorld world, ref DamageEvent dmgEvent, ScriptableObject killer)
        {
            // Body

            float CharHeight = PhysicalSize.Y;

            // The launch direction points from where the last damage came from to the centre of
            // the fighter's collision bounds. A zero vector is left unnormalized to avoid dividing
            // by zero.
            Vector3 offsetDir = CollisionMesh.WorldSpaceBoundingSphere.Center - LastDamageOrigin;
            if (offsetDir != default(Vector3))
            {
                offsetDir.Normalize();
            }

            if (BodyGibTemplate != null)
            {
                SpawnGib(world, BodyGibTemplate, killer, new Vector2(0, CharHeight * 0.5f), offsetDir);
                
            }

            // Head
            offsetDir -= new Vector3(GravityDirection, 0.0f);
            // A near-zero result is left as it is rather than normalized.
            if (offsetDir.LengthSquared() > 0.001f)
            {
                offsetDir.Normalize();
            }
            // The head gib spawns at 1.1 times the fighter's height. It is null when the fighter
            // has no head gib template.
            var HeadProjectile = SpawnGib(world, HeadGibTemplate, killer, new Vector2(0, CharHeight * 1.1f), offsetDir);

            var attackString = dmgEvent.DamageDesc.Name;
            if (attackString.Equals("Shuriken") && HeadProjectile != null)
            {
                var Sprite = world.GetAvailableSpriteComponent(); // Yeah, not sure how we get around this. Note that other player can see Shuriken, and that seems difficult to get around
                var SpriteSize = new Vector2(1f);
                var fighter = GetOwningFighter(killer);
                if (fighter != null)
                {
                    // The stuck sprite takes its size from the killing fighter's shuriken
                    // projectile; without an owning fighter it stays at 1.
                    var shurikenWeapon = (ProjectileWeapon)fighter.Inventory.GetShootingWeapon("Shuriken");
                    SpriteSize = shurikenWeapon.ProjWeapTemplate.Projectile.SpriteSize;
                }

                var pos = new Vector2(HeadProjectile.Transform.Translation.X, HeadProjectile.Transform.Translation.Y) + (SpriteSize*new Vector2(0.3f,0.3f));

                // The sprite is drawn one layer above the head gib, capped at 255.
                Sprite2DAnimating Anim = world.Scene.SpawnAnimatingSprite(pos, SpriteSize, new Vector2(HeadProjectile.Transform.Right.X, HeadProjectile.Transform.Right.Y), RenderCamera.ERenderPass.Regular, Math.Min(HeadProjectile.DrawLayer + 1u, 255u), null, "Shuriken_stuck",
                    new Color(100, 100, 100, 255), 0, true, 1);
                Sprite.Sprite = (GameSprite)Anim;
                // The sprite is turned half a turn and offset by 0.3 of its size, so it is carried
                // along with the head gib as a component.
                Sprite.LocalTransform = Matrix.CreateRotationZ(MathHelper.Pi) * Matrix.CreateTranslation(new Vector3(SpriteSize,0) * new Vector3(0.3f));
                HeadProjectile.AddComponent(world, Sprite);
            }
        }

        /// <summary>
        /// Spawns one gib projectile from a template at an offset in the fighter's space and
        /// returns it, or null if the template is null. Removing the oldest gibs first keeps the
        /// live count within the graphics setting's MaxGibs.
        /// </summary>
        Projectile SpawnGib(GameWorld world, ProjectileTemplate projectileTemplate, ScriptableObject killer, Vector2 offset,
            Vector3 attackDir)
        {
            if (projectileTemplate == null)
            {
                return null;
            }

            // One slot is reserved for the new gib. With MaxGibs 10 and 10 gibs alive, one is
            // removed. With fewer alive the result is zero or negative, so nothing is removed.
            int GibsToRemove = (CountGibs(world) + 1) - ((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).MaxGibs;
            for (int i = 0; i < GibsToRemove; i++)
            {
                RemoveOldestGib(world);
            }

            // Lifetime is reset from the arena's GibDuration on every call before halving. Without
            // this reset, the shared template would keep halving across deaths.
            projectileTemplate.MaxLifetime = world.TheArena.Properties.GibDuration;
            if (world.Players.Count > 2) //3 or more players
            {
                projectileTemplate.MaxLifetime *= 0.5f; //Make them show up less
            }

            Vector2 GibPosition = Vector2.Transform(offset, Transform);
            float HorVel = 5.0f;
            float VerVel = 10.0f;
            if (LastDamageType.Equals("Grenade"))
            {
                // Grenade deaths throw gibs sideways at DefaultMaxHealth speed instead of 5. Both
                // speeds are then scaled by a random factor from 0.5 up to 1.
                HorVel = DefaultMaxHealth;
            }
            HorVel *= MiscMath.Lerp(0.5f, 1.0f, (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble());

            // Each axis is nudged by a random amount in (-0.15, 0.15], since 0.15 - 0.3r with r in
            // [0,1) gives that range.
            Vector3 jitteredAttackDir = new Vector3(0.15f, 0.15f, 0.0f) -
                                        0.3f * new Vector3((float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble(), (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble(), 0.0f);
            Vector3 AdjustedAttackDir = attackDir + jitteredAttackDir;
            AdjustedAttackDir.Z = 0.0f;
            AdjustedAttackDir.Normalize();

            // The velocity is the sideways speed along the attack direction plus 10 against
            // gravity. For example, direction (1,0), gravity (0,-1) and speed 5 give (5,10).
            Vector3 GibVelocity = HorVel * AdjustedAttackDir - VerVel * new Vector3(GravityDirection, 0.0f);

            // On the ground, the fighter's velocity has its component along the ground normal
            // removed, so only motion along the surface is carried.
            Vector3 CarriedV = Velocity;
            if (GroundState != EGroundInteractionState.Airbourne)
            {
                var GroundPlane = GetGroundPlane().Plane;
                var GroundNormal = GroundPlane.Normal;
                CarriedV -= GroundNormal * Vector3.Dot(GroundNormal, CarriedV);
            }

            // World deaths without a killer drop the computed throw, so the gib just keeps the
            // fighter's motion.
            if (killer == null) //world related
            {
                GibVelocity = CarriedV;
            }
            else
            {
                // Inherit lighter platform linear and rotational velocity

                {
                    var platform = killer as Arena.CollisionBlock;
                    if (platform != null)
                    {
                        GibVelocity = CarriedV;
                        GibVelocity += platform.Velocity; // Linear velocity

                        // This is basically 3D linear motion for the extra rotational velocity
                        var rotXForm = Matrix.CreateRotationZ(platform.RotationRate_Rads / 60.0f);
                        var newWorldPos = Vector3.Transform(new Vector3(GibPosition, 0.0f), rotXForm);
                        var tangent = (newWorldPos - new Vector3(GibPosition, 0.0f)) * 60.0f;
                        GibVelocity += tangent;
                    }

                }
            }

            Projectile proj = world.GetAvailableProjectile();
            // The gib starts at GibPosition with no rotation, falls along the fighter's gravity
            // and is owned by this fighter.
            proj.Spawn(ref projectileTemplate, Matrix.CreateTranslation(GibPosition.X, GibPosition.Y, 0.0f), GibVelocity, new Vector3(GravityDirection, 0.0f), world, this);
            // Gibs collide with the arena and with every layer this fighter collides against.
            proj.QueryFlags = Inversion2D.Physics.CollisionQueryFlags.Arena | LayersToCollideAgainst;
            if (CharacterDef.Asset.Visuals.Asset.ApplyColorToCharacter)
            {
                proj.Color = Color;
            }
            else
            {
                proj.Color = Color.White;
            }
            return proj;
        }

        /// <summary>
        /// Counts live projectiles whose template's OnDie is this fighter's GibDieDelegate. Only
        /// gibs built with that delegate are counted.
        /// </summary>
        private int CountGibs(GameWorld world)
        {
            int gibCount = 0;
            for (int i = 0; i < world.Projectiles.Count; i++)
            {
                Projectile proj = world.Projectiles[i];
                if (proj.IsAlive() && GibDieDelegate == proj.Template.OnDie)
                {
                    gibCount++;
                }
            }

            return gibCount;
        }

        /// <summary>
        /// Finds the live gib with the greatest AliveTime and force-kills it. The strict comparison
        /// keeps the first of equal ages and never picks a gib whose AliveTime is 0.
        /// </summary>
        private void RemoveOldestGib(GameWorld world)
        {
            Projectile oldestGib = null;
            float oldestAge = 0f;
            for (int i = 0; i < world.Projectiles.Count; i++)
            {
                Projectile proj = world.Projectiles[i];
                if (!proj.IsAlive() || GibDieDelegate != proj.Template.OnDie || proj.AliveTime <= oldestAge)
                {
                    continue;
                }

                oldestGib = proj;
                oldestAge = proj.AliveTime;
            }

            if (oldestGib != null)
            {
                oldestGib.ForceDie(world);
            }
        }

        /// <summary>
        /// Caches the gib death delegate and builds the head and torso gib templates from the
        /// sprite set. Any part without a texture name gets a null template, so SpawnGib returns
        /// null for it.
        /// </summary>
        void CreateGibTemplates(GameWorld world)
        {
            // GibDieDelegate is the value CountGibs and RemoveOldestGib compare against to
            // recognise gibs.
            GibDieDelegate = OnGibDie;

            FighterSpriteSet SpriteSet = CharacterDef.Asset.Visuals.Asset.SpriteSet;
            if (!TypeHelpers.IsEmptyString(SpriteSet.Gib_Head.TextureName))
            {
                HeadGibTemplate = CreateGibTemplate(world, CharacterDef.Asset, SpriteSet.Gib_Head);
            }
            else
            {
                HeadGibTemplate = null;
            }
            if (!TypeHelpers.IsEmptyString(SpriteSet.Gib_Torso.TextureName))
            {
                BodyGibTemplate = CreateGibTemplate(world, CharacterDef.Asset, SpriteSet.Gib_Torso);
            }
            else
            {
                BodyGibTemplate = null;
            }
        }

        #endregion
    }
}
