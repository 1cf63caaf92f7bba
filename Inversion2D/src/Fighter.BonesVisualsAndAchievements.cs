/*
 * Fighter behaviour for ending melee attacks, recording kills, ticking powerups, placing
 * attachments on skeleton bones or on the mirrored body, drawing the inversion dust rectangle and
 * awarding achievements. OnKill sets bKillThisFrame and appends a kill record; UpdateAchievements
 * later reads those records, clears the flag, and checks the four-slot shuriken reflection window
 * that NoteShurikenReflection fills. OnObjectAttached resolves a bone index once, and
 * UpdateAttachmentTransform then uses that index, or -1, to choose bone space or fighter space.
 * SetupDustModifier must create the dust proxy before UpdateDustModifier reshapes it each frame.
 * Awards go through AchievementManager, which ignores repeats within a session.
 */
using System.Linq;
using System.Xml.Serialization;
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Serialization;
using static GameWork.Physics;
using Inversion2D.Physics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
    public partial class Fighter : ScriptableObject
    {
        private static int ConstructionCounter = 0;

        protected struct BlockAttachment
        {
            public Arena.CollisionBlock Block;
            public Matrix RelativeTransform;
        }

        /// <summary>
        /// One delegate wrapping FlipbookAnimator, shared by every fighter because the field is
        /// static.
        /// </summary>
        static Sprite2DAnimating.AnimationValueFunc FlipbookAnimationDelegate =
            new Sprite2DAnimating.AnimationValueFunc(FlipbookAnimator);

        /// <summary>
        /// Static draw and die callbacks for gib projectile templates, shared by all fighters.
        /// </summary>
        public static ProjectileTemplate.DrawFunc GibDrawDelegate =
            new ProjectileTemplate.DrawFunc(DrawGib);
        public static ProjectileTemplate.DieFunc GibDieDelegate =
            new ProjectileTemplate.DieFunc(OnGibDie);

        public struct MoveCollisionData
        {
            public Vector3 ContactPoint;
            public Vector3 CollisionNormal;
            public Interval IntersectTime;
            public float ContactStartTime;
            public float MoveTime;
            public float Penetration;
            public ConvexVolume Volume;
            public Plane Plane;

            /// <summary>
            /// Takes the contact point, normal, intersect interval, volume and plane from the
            /// convex result; contact start time, move time and penetration start at zero.
            /// </summary>
            public MoveCollisionData(ConvexCollisionResult result)
            {
                ContactPoint = result.BaseResult.Location;
                CollisionNormal = result.BaseResult.Normal;
                IntersectTime = result.BaseResult.IntersectTime;
                ContactStartTime = 0f;
                MoveTime = 0f;
                Penetration = 0f;
                Volume = result.Volume;
                Plane = result.Plane;
            }
        };

        public enum EEdgeRunnability
        {
            Runnable,
            TooSteepDown,
            TooSteepUp,
        }

        #region Melee Attack
        /// <summary>
        /// Resets melee progress, the weapon offset and the melee sprite, finishes and detaches the
        /// equipped melee weapon, and stops the animator's melee animation. Calling it while no
        /// attack is running still resets these parts but leaves the cooldown alone.
        /// </summary>
        public void StopMeleeAttack()
        {
            MeleeAttackProgress = 0f;
            WeaponAttachmentOffset = new Vector2();
            if(MeleeWeaponSprite != null)
            {
                MeleeWeaponSprite.Clear();
                MeleeWeaponSprite = null;
            }
            
            MeleeWeapon meleeWeapon = Inventory.EquippedMeleeWeapon;
            {
                if(meleeWeapon != null)
                {
                    meleeWeapon.FinishAttack();
                    meleeWeapon.Detach();
                    
                }
            }
            {
                if(Animator != null)
                {
                    Animator.StopMeleeAttack();
                }
            }
            // Only an attack that is actually in progress starts the cooldown, which is taken from
            // the weapon's AttackInterval. Clearing bMeleeing afterwards means a second call
            // cannot restart the cooldown.
            if(bMeleeing)
            {
                Controller.UpdateAttackTiming();
                MeleeCooldownTimer = meleeWeapon.AttackInterval;
                bMeleeing = false;
            }
        }
        #endregion

        #region Karma Kills
        struct LocationHistoryEntry
        {
            public Vector2 WorldLocation;
            public Vector2 LocalLocation;
        }
        #endregion

        /// <summary>
        /// Records a kill this fighter made. The controller hears of it first, then a kill record
        /// holding the current time, the damage event and both NetIDs is appended to this round's
        /// stats.
        /// </summary>
        public void OnKill(GameWorld world, Fighter victim,
            ref DamageEvent dmgEvent)
        {
            // Kills outside an active round are dropped entirely: no controller notice, no record
            // and no count.
            if (!world.TheGameType.IsRoundActive())
                return;

            Controller.OnKill(world, victim);

            // Log each kill and its effect
            Stats.CurrentRound.KillRecords.Add(new FighterGameStats.KillInfo(world.CurrentTime,
                ref dmgEvent, NetID, victim.NetID));

            // Self-kills are logged but neither add to KillCount nor set bKillThisFrame.
            // UpdateAchievements consumes and clears that flag, and its reflected-grenade check
            // reads these self records.
            if (victim != this)
            {
                ++Stats.CurrentRound.KillCount;
                bKillThisFrame = true;
            }
        }

        /// <summary>
        /// Updates each active powerup and skips inactive ones without updating them. A powerup
        /// that deactivates during its own update is removed when bRemoveOnDeactivate is set.
        /// </summary>
        public void UpdatePowerups(GameWorld world, float deltaTime)
        {
            for (int powerupIdx = 0; powerupIdx < Inventory.Powerups.Count; ++powerupIdx)
            {
                Powerup currPowerup = Inventory.Powerups[powerupIdx];
                if (!currPowerup.bActive)
                    continue;

                currPowerup.Update(world, deltaTime);
                
                if (!currPowerup.bActive &&
                    currPowerup.bRemoveOnDeactivate)
                {
                    // Stepping the index back makes the loop check this slot again, so the powerup
                    // that moves into it after the removal is not skipped.
                    Inventory.RemovePowerup(powerupIdx, world);
                    --powerupIdx;
                }
            }
        }

        /// <summary>
        /// Removes every powerup by type, starting from the last one. The loop ends only if each
        /// RemovePowerup call shrinks the list, and it does nothing on an empty list.
        /// </summary>
        public void RemovePowerups(GameWorld world)
        {
            while (Inventory.Powerups.Count > 0)
            {
                Inventory.RemovePowerup(Inventory.Powerups.Last().GetType(), world);
            }
        }
        #region Bones / Attachment
        /// <summary>
        /// Fighters let attachments bind to skeleton bones.
        /// </summary>
        protected override bool IsAttachingToBoneAllowed()
        {
            return true;
        }
        public override void OnObjectAttached(ref ScriptableObject.Attachment a)
        {
            base.OnObjectAttached(ref a);
            // A blank or whitespace bone name leaves BoneIndex untouched. Otherwise the lookup may
            // store -1 when no bone matches, and UpdateAttachmentTransform treats any negative
            // index as fighter-relative.
            bool bAttachToBone = !string.IsNullOrWhiteSpace(a.BoneName);
            if (bAttachToBone)
            {
                a.BoneIndex = GetBoneIndex(a.BoneName);
            }
        }
        /// <summary>
        /// Returns the index of the first render-model bone whose name matches case-insensitively.
        /// It returns -1 when there is no render model, the name is null or nothing matches.
        /// </summary>
        public int GetBoneIndex(string boneName)
        {
            if (RenderModel == null || boneName == null)
                return -1;

            string[] boneNames = RenderModel.SkinData.BoneNames;
            for(int v = 0; v < boneNames.Length; v++)
            {
                if(StringHelpers.AreStringsEqualIgnoreCase(boneName, boneNames[v], int.MaxValue))
                {
                    return v;
                }
            }
            return -1;
        }
        /// <summary>
        /// Builds an attachment's world matrix from its local transform, then sets each world axis
        /// to the length of the matching local axis, so the attachment keeps its own scale.
        /// </summary>
        protected override void UpdateAttachmentTransform(int index)
        {
            Matrix mirrorMatrix = Matrix.CreateScale(FacingDir, 1.0f, 1.0f);
            Matrix model2World;
            Attachment attach = Attachments[index];
            Matrix attachLocalTransform = attach.LocalTransform;
            if (attach.BoneIndex >= 0)
            {
                // Bone attachments follow the bone's world transform, which GetBoneTransform
                // returns with scaling removed; no facing mirror is applied on this path.
                model2World = attachLocalTransform * GetBoneTransform(attach.BoneIndex);
            }
            else
            {
                // Without a bone, the local transform is scaled on X by FacingDir before the
                // fighter's transform, so a negative FacingDir flips the attachment with the
                // fighter.
                model2World = attachLocalTransform * mirrorMatrix * Transform;
            }

            // Axis lengths are read back from the local transform because the products above carry
            // the parent's scale. For example, a local Right of length 2 gives a world X axis of
            // length 2.
            Vector3 scaleInfo = attachLocalTransform.Right;
            MatrixHelpers.SetAxesScale(ref model2World, new Vector3(scaleInfo.Length(),
                attachLocalTransform.Up.Length(), attachLocalTransform.Forward.Length()));
            attach.Attached.SetTransform(model2World);
        }
        /// <summary>
        /// Looks up a bone by name. When the bone is missing it supplies a fallback frame halfway
        /// up the fighter's physical height, mirrored by FacingDir, and returns false so callers
        /// can tell.
        /// </summary>
        public bool GetBoneTransform(string boneName, out Matrix xform)
        {
            int boneIndex = GetBoneIndex(boneName);
            if (boneIndex == -1)
            {
                // With PhysicalSize.Y of 2, this frame sits 1 unit up the fighter's local Y before
                // the fighter transform is applied; multiplying Right by FacingDir flips its X
                // axis for facing.
                xform = Matrix.CreateTranslation(0.0f, PhysicalSize.Y * 0.5f, 0.0f) * Transform;
                xform.Right *= FacingDir;
                return false;
            }
            else 
            {
                xform = GetBoneTransform(boneIndex);
                return true;
            }
        }
        /// <summary>
        /// Needs a non-null RenderModel. The bone's world transform has its scaling stripped so
        /// that attachments can apply their own.
        /// </summary>
        public Matrix GetBoneTransform(int boneIndex)
        {
            Matrix finalXform = RenderModel.GetWorldBoneTransform(boneIndex);
            MatrixHelpers.RemoveScaling(ref finalXform);
            return finalXform;
        }
        #endregion

        #region Animation
        public void AnimateSkeleton(float deltaTime)
        {
            if(Animator != null)
            {
                Animator.AnimateSkeleton(deltaTime);
            }
        }
        #endregion

        #region Appearance & Visuals
        /// <summary>
        /// Shows or hides the fighter's visuals. The skeleton is toggled only when there is neither
        /// a render model nor a flipbook sprite, and sprite attachments follow the same flag.
        /// </summary>
        void SetVisualsVisibility(bool bVisible)
        {
            if (null == RenderModel && null == FlipbookSprite)
                Skeleton.bVisible = bVisible;

            if(null != RenderModel)
                RenderModel.bVisible = bVisible;

            // A flipbook without a texture name stays hidden even when bVisible is true.
            if (null != FlipbookSprite)
                FlipbookSprite.bVisible = bVisible && (null != FlipbookSprite.TextureName);

            if(Attachments != null)
            {
                for(int v = 0; v < Attachments.Count; ++v)
                {
                    SpriteObject so = Attachments[v].Attached as SpriteObject;
                    if(so != null && so.Sprite != null)
                    {
                        so.Sprite.bVisible = bVisible;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the given visual properties, or clears Animator when none are given; the gib
        /// templates are rebuilt from World either way.
        /// </summary>
        public void ApplyVisuals(FighterVisualProperties visuals)
        {
            if (visuals != null)
                visuals.Apply(this);
            else
                Animator = null;

            CreateGibTemplates(World);
        }

        /// <summary>
        /// Creates the dust proxy for the current scene or moves an existing one to it, or destroys
        /// it when there is no arena. UpdateDustModifier expects the proxy to exist, so this must
        /// run first.
        /// </summary>
        public void SetupDustModifier(GameWorld world)
        {
            if (world.TheArena == null)
            {
                if (InversionDustModifier != null)
                {
                    InversionDustModifier.Destroy();
                }
                InversionDustModifier = null;
                return;
            }

            if (InversionDustModifier == null)
            {
                InversionDustModifier = new PolygonListControlProxy(world.Scene, "InversionDustModifier");
            }
            else
            {
                // An existing proxy is moved to the world's current scene rather than recreated.
                InversionDustModifier.SetScene(world.Scene);
            }

            InversionDustModifier.RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.PostProcess;
            InversionDustModifier.RenderMode = PolygonList.ERenderMode.TriangleList;

            // A new additive vector-field material is assigned on every setup, with TheVector at
            // zero until UpdateDustModifier sets it.
            Material vectorFieldMaterial = new Material();
            vectorFieldMaterial.Effect = "VectorField.fx";
            vectorFieldMaterial.Technique = "AdditiveTechnique";
            vectorFieldMaterial.VectorParameters = new Material.MaterialParameter<Vector4>[1];
            vectorFieldMaterial.VectorParameters[0].Name = "TheVector";
            vectorFieldMaterial.VectorParameters[0].ComponentCount = 4;
            vectorFieldMaterial.VectorParameters[0].Value = new Vector4(0.0f, 0.0f, 0.0f, 0.0f);
            InversionDustModifier.Material = vectorFieldMaterial;
        }

        /// <summary>
        /// Each frame, hides the dust rectangle or reshapes it. While inverting, it stretches along
        /// gravity to the nearest arena surface; otherwise it stands half the fighter's height,
        /// pointing against gravity.
        /// </summary>
        public void UpdateDustModifier(GameWorld world)
        {
            Vector2 rectCenter = Location;
            Vector2 rectRight = Right;
            Vector2 rectUp = -GravityDirection;
            float rectHeight = 0.0f;

            // Hidden when the fighter is dead, when its controller may not invert, or when it is
            // airborne without inverting.
            if (!IsAlive() || !Controller.Settings.bInvertAllowed || 
                (!bInverting && 
                GroundState == EGroundInteractionState.Airbourne))
            {
                InversionDustModifier.bVisible = false;
            }
            else if (bInverting)
            {
                InversionDustModifier.bVisible = true;
                rectUp = GravityDirection;
                // Casts a 100-unit segment from the fighter's location along gravity against the
                // arena's layers, passing the fighter's collision group.
                LineSegment gravityDotIntersectionTest =
                    new LineSegment(new Vector3(rectCenter, 0.0f), 
                    new Vector3(rectCenter + rectUp * 100.0f, 0.0f));
                Plane unused;
                float intersectTime = world.TheArena.GetIntersectionTime(
                    world.CollisionWorld, gravityDotIntersectionTest, 
                    CollisionQueryFlags.Arena | CollisionQueryFlags.AllLayers, CollisionMesh.CollisionGroup,
                    out unused);
                // The intersection time is a fraction of the segment, so a hit at 0.35 gives a
                // height of 35 units.
                rectHeight = intersectTime * 100.0f;
            }
            else
            {
                InversionDustModifier.bVisible = true;
                rectUp = -GravityDirection;
                // Grounded and not inverting: a short rectangle, half the fighter's height,
                // pointing away from gravity.
                rectHeight = PhysicalSize.Y * 0.5f;
            }
            if (!InversionDustModifier.bVisible)
                return;

            // The rectUp vector is mapped to coordinates in the [0,1] range,
            // so reconstruct it in the appropriate [-1,1] range
            Vector4 vectorParams = new Vector4(0.0f, 0.0f, rectUp.X * 0.5f + 0.5f,
                rectUp.Y * 0.5f + 0.5f);
            // As an example of the remap, rectUp (0,-1) is sent as Z 0.5 and W 0, while X and Y
            // stay zero.
            InversionDustModifier.Material.SetVectorParameter("TheVector", vectorParams);

            // The half-width is half the bounding-sphere radius, so the rectangle is one radius
            // wide; a radius of 1 gives a width of 1.
            float halfWidth = CollisionMesh.LocalSpaceRotationallyInvariantBoundingSphere.Radius *
                0.5f;
            float halfHeight = rectHeight * 0.5f;

            InversionDustModifier.Polygons.Count = 1;
            // Placing the center half the height along rectUp puts the bottom edge on the
            // fighter's location, so the rectangle extends rectHeight in the rectUp direction.
            CreateVisualRectangle(InversionDustModifier, rectCenter + rectHeight*0.5f * rectUp,
                rectRight, rectUp, halfWidth, halfHeight, 0);
        }

        /// <summary>
        /// Fills polygon slot poly of the proxy with an oriented rectangle around loc, allocating a
        /// four-point polygon on first use.
        /// </summary>
        static void CreateVisualRectangle(PolygonListControlProxy visual, Vector2 loc, 
            Vector2 right, Vector2 up, float halfWidth, float halfHeight, int poly)
        {
            if (visual.Polygons[poly] == null)
            {
                visual.Polygons[poly] = 
                    new RenderPolygon(4);
            }

            // Resetting Count reuses the polygon every frame. The corners go bottom-left,
            // bottom-right, top-right, top-left in the right/up basis, then the polygon is closed
            // and flagged as modified.
            visual.Polygons[poly].Count = 0;
            visual.Polygons[poly].AddPoint(loc - right * halfWidth - up * halfHeight);
            visual.Polygons[poly].AddPoint(loc + right * halfWidth - up * halfHeight);
            visual.Polygons[poly].AddPoint(loc + right * halfWidth + up * halfHeight);
            visual.Polygons[poly].AddPoint(loc - right * halfWidth + up * halfHeight);
            visual.Polygons[poly].bClosed = true;
            visual.Polygons[poly].bModified = true;
        }
        #endregion

        /// <summary>
        /// True when this fighter died at least twice within the last 3 seconds of world time;
        /// false when there is no world.
        /// </summary>
        public bool HasBeenKilledInRapidSuccession()
        {
            if (World == null)
                return false;

            double sinceThreshold = 3.0; // If the enemy can kill us twice in 3 seconds, this is the maximum time between deaths count as a double kill.

            int idx = 0;
            int matchingDeaths = 0;
            DynamicArray<FighterGameStats.KillInfo> deathRecords = Stats.CurrentRound.DeathRecords;
            // Walks the death records newest first and stops at the first one older than the
            // threshold, which relies on records being appended in time order. With deaths at 8.5
            // and 9.7 and a current time of 10, both count and the result is true.
            for (idx = deathRecords.Count - 1; idx >= 0; --idx)
            {
                if ((World.CurrentTime - deathRecords[idx].TimeOfDeath) > sinceThreshold)
                    break;
                ++matchingDeaths;
            }

            if (matchingDeaths >= 2)
                return true;
            return false;
        }

        /// <summary>
        /// Shifts the four-slot reflection history so that Time0 holds the oldest and Time3 the
        /// newest reflection time; UpdateAchievements reads Time0 for the Deflector check.
        /// </summary>
        public void NoteShurikenReflection()
        {
            ShurikenReflectTime0 = ShurikenReflectTime1;
            ShurikenReflectTime1 = ShurikenReflectTime2;
            ShurikenReflectTime2 = ShurikenReflectTime3;
            ShurikenReflectTime3 = World.CurrentTime;
        }

        #region Achievements

        /// <summary>
        /// Checks this fighter's achievement conditions on each call: the king award, the
        /// kill-based awards for kills logged this frame, and the shuriken deflection streak.
        /// </summary>
        public void UpdateAchievements(int playerIndex)
        {
            // Only award achievements for local network players that are not AI
            PlayerFighterController fighterController = Controller as PlayerFighterController;
            if (fighterController == null || fighterController.IsAI())
                return;

            if(IsAlive() && World.TheGameType != null)
            {
                // The king award needs a KingTimeCondition in the current rules and is skipped
                // once it has been granted this session.
                KingTimeCondition kingCondition = World.TheGameType.Rules.FindCondition<KingTimeCondition>();
                if (kingCondition != null)
                {
                    if (AchievementManager.WasAchievementAwardedThisSession(playerIndex, (int)EAchievement.BorisBritvaliban) == false)
                    {
                        float aiTimeout = 4.0f;
                        float minTime = 12.0f;
                        // This fighter must be king and must have held the crown for at least 12
                        // seconds since the last crowning.
                        if (this == kingCondition.King && (World.CurrentTime - kingCondition.LastCrowningTime >= minTime))
                        {
                            // Count the enabled players that are AI or have given input recently
                            int nSome = 0;
                            for (int playerIdx = 0; playerIdx < World.Players.Count; ++playerIdx )
                            {
                                Player otherPlayer = World.Players[playerIdx];
                                if (otherPlayer == null || !otherPlayer.bEnabled)
                                    continue;
                                if (otherPlayer.Fighter == null || otherPlayer.Controller == null)
                                    continue;
                                if (otherPlayer.EnabledTimeThisRound < minTime)
                                    continue;
                                // A player counts if it has been enabled for at least 12 seconds
                                // this round and is either AI or gave input within the last 4
                                // seconds.
                                if (otherPlayer.IsAI(false) || ((World.CurrentTime - otherPlayer.Controller.LastInputTime) <= aiTimeout))
                                    ++nSome;
                            }
                            // At least four such players are needed; with four players and one
                            // human idle for 6 seconds, the count is 3 and nothing is awarded.
                            // This award is indexed by the owner's PlayerID.
                            if (nSome >= 4)
                            {
                                AchievementManager.AwardAchievement((int)fighterController.Owner.PlayerID, (int)EAchievement.BorisBritvaliban);
                            }
                        }
                    }
                }

            }

            // Determine whether we're showing off our killing power
            if (bKillThisFrame)
            {
                // Time window for relating other kill records to a kill made this frame.
                double findRelevantKillsSince = 5.0;
                DynamicArray<FighterGameStats.KillInfo> killRecords = Stats.CurrentRound.KillRecords;
                
                // Iterate from the most recent kill and look at the enemy kills made this frame
                for (int i = killRecords.Count - 1; i >= 0; --i )
                {
                    // Kills logged within a millisecond of the current time are treated as this
                    // frame's. OnKill stamps records with World.CurrentTime, so the first older
                    // entry ends the scan.
                    if ((World.CurrentTime - killRecords[i].TimeOfDeath) > 0.0010)
                        break;

                    Fighter victim = (Fighter)GameStateObject.GetObject(killRecords[i].VictimNetID);
                    // Only enemy kills count; self-kills and teammates share this fighter's team
                    // and are passed over. The damage name is matched case-insensitively to
                    // identify the weapon.
                    if (victim.GetTeam() != GetTeam())
                    {
                        // Easy scissors hits
                        bool bOldScissorsAttack =
                            StringHelpers.AreStringsEqualIgnoreCase(
                            killRecords[i].DamageEvent.DamageDesc.Name, "sword", int.MaxValue);
                        bool bOldGrenadeAttack =
                            StringHelpers.AreStringsEqualIgnoreCase(
                            killRecords[i].DamageEvent.DamageDesc.Name, "Grenade", int.MaxValue);
                        bool bOldShurikenAttack =
                            StringHelpers.AreStringsEqualIgnoreCase(
                            killRecords[i].DamageEvent.DamageDesc.Name, "Shuriken", int.MaxValue);


                        // For grenade damage, the damage source must be a Projectile for the cast
                        // below.
                        if(bOldGrenadeAttack)
                        {
                            // Were we on the same team as the grenade owner?
                            var deathProjectile = (Projectile)killRecords[i].DamageEvent.Source;
                            // Minesweeper: while this fighter is alive, the grenade's original or
                            // previous owner was on the victim's team.
                            if (IsAlive())
                            {
                                if ((deathProjectile.OriginalOwner != null && deathProjectile.OriginalOwner.GetTeam() == victim.GetTeam()) ||
                                    (deathProjectile.PreviousOwner != null && deathProjectile.PreviousOwner.GetTeam() == victim.GetTeam()))
                                {
                                    AchievementManager.AwardAchievement(playerIndex, (int)EAchievement.Minesweeper);
                                }
                            }

                            // Were we the cause of a kamikaze?
                            if (deathProjectile.ReflectionAttackID != 0 && this == deathProjectile.OriginalOwner)
                            {
                                // KamikazeSupreme: the grenade carried a nonzero reflection attack
                                // ID and this fighter was its original owner.
                                AchievementManager.AwardAchievement(playerIndex, (int)EAchievement.KamikazeSupreme);
                            }

                        }

                        // Give credit
                        bool bWasReflected = false;
                        // hits starts at 1 for this kill and grows with each other enemy kill that
                        // shares its AttackID.
                        uint attackID = killRecords[i].DamageEvent.AttackID;
                        int hits = 1;

                        for (int j = killRecords.Count - 1; j >= 0; --j)
                        {
                            if (i == j)
                                continue;

                            // The current record is skipped, and records older than 5 seconds end
                            // the inner scan.
                            if ((World.CurrentTime - killRecords[j].TimeOfDeath) > findRelevantKillsSince)
                                break;

                            // victim is reused here for the record being compared.
                            victim = (Fighter)GameStateObject.GetObject(killRecords[j].VictimNetID);
                            
                            // Did the same grenade attack also kill us?
                            if (bOldGrenadeAttack)
                            {
                                // If the same grenade attack also killed this fighter, the attack
                                // counts as reflected, which rules out MakingItRain.
                                if (this == victim && killRecords[j].DamageEvent.AttackID == killRecords[i].DamageEvent.AttackID)
                                {
                                    bWasReflected = true;
                                }
                            }

                            if (victim.GetTeam() != GetTeam())
                            {
                                // Were these attacks part of the same weapon use?
                                if (attackID == killRecords[j].DamageEvent.AttackID)
                                {
                                    ++hits;
                                }

                                // Did we hit several people with the same shuriken?
                                if (bOldShurikenAttack)
                                {
                                    if (StringHelpers.AreStringsEqualIgnoreCase(
                                        killRecords[j].DamageEvent.DamageDesc.Name, "Sword", int.MaxValue))
                                    {
                                        // A sword kill whose AttackID equals this shuriken kill's
                                        // ReflectionAttackID ties the two kills. SnipTheRipstick
                                        // also needs finite shuriken ammo and a starting scissors
                                        // count of One.
                                        if (killRecords[j].DamageEvent.AttackID == killRecords[i].DamageEvent.ReflectionAttackID)
                                        {
                                            // 3rd party sword hit from a different attack caused by the same shuriken
                                            if (Inventory.AmmoCount[(int)EAmmoType.Shuriken] != (int)EWeaponAmmoCount.Infinite)
                                            {
                                                if (World.TheGameType.LaunchParams.GameOptions.StartingScissorsCount ==
                                                    EWeaponAmmoCount.One)
                                                {
                                                    AchievementManager.AwardAchievement(playerIndex, (int)EAchievement.SnipTheRipstick);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Award achievements depending on use form
                        if (hits >= 2 && bOldScissorsAttack != false)
                        {
                            // Cleaver: a sword kill plus at least one other enemy kill from the
                            // same attack. A sword kill takes this branch even with three hits.
                            AchievementManager.AwardAchievement(playerIndex, (int)EAchievement.Cleaver);
                        }
                        else if(hits >= 3)
                        {
                            // MakingItRain: three enemy kills from one grenade attack within 5
                            // seconds, not reflected onto this fighter, with finite grenade ammo
                            // and a starting grenade count of One.
                            if(bOldGrenadeAttack && 
                               !bWasReflected &&
                               Inventory.AmmoCount[(int)EAmmoType.FragGrenade] != (int)EWeaponAmmoCount.Infinite)
                            {
                                if (World.TheGameType.LaunchParams.GameOptions.StartingGrenadeCount ==
                                    EWeaponAmmoCount.One)
                                {
                                    AchievementManager.AwardAchievement(playerIndex, (int)EAchievement.MakingItRain);
                                }
                            }
                        }
                    }
                }
            }
            // Cleared after processing so the next frame reacts only to new non-self kills.
            bKillThisFrame = false;

            // Four shuriken reflections within three seconds
            if (World != null && World.TheGameType.IsRoundActive() &&
                ShurikenReflectTime0 > 0.0 && World.CurrentTime > ShurikenReflectTime0 &&
                World.CurrentTime - ShurikenReflectTime0 <= 3.0)
            {
                // Time0 within 3 seconds of now means four reflections fell inside that span. With
                // reflections at 10, 11, 11.5 and 12.5, the gap is 2.5 and Deflector is awarded.
                AchievementManager.AwardAchievement(playerIndex, (int)EAchievement.Deflector);
                // Zeroing all four slots stops the award from repeating until four new reflections
                // fill the window.
                ShurikenReflectTime0 = 0.0;
                ShurikenReflectTime1 = 0.0;
                ShurikenReflectTime2 = 0.0;
                ShurikenReflectTime3 = 0.0;
            }
        }
        #endregion
    }
}
