/*
 * Poses a fighter every frame in one of two ways: by blending authored clips on a two-layer
 * animation stack (base/lower body and upper body), or, when the visuals have no clips, by setting
 * stickman bone angles in code. Gameplay hooks such as attacks, jumps and ground-state changes
 * retarget slot clips, weights and times through the BlendAnimation overloads. AnimateSkeleton
 * then reads ground state, velocity and carry state to pick run, slide, fall and carry blends, and
 * advances either the skinned model or the flipbook sprite. SetupAnimStack must run first, because
 * most methods index into AnimStack by the EBodyLayer and per-layer slot enums. TorsoAnimProgress
 * and LegsAnimProgress are phase counters shared by the procedural poses.
 */
using System;
using System.Linq;
using GameWork;
using GameWork.Graphics;
using GameWork.Performance;

using Microsoft.Xna.Framework;

using Inversion2D.Graphics;


namespace Inversion2D
{
    public class StickmanFighterAnimator : FighterAnimator
    {
        /// <summary>
        /// The fighter being animated; its skeleton, render model, flipbook sprite, velocity and
        /// ground state are read on every update.
        /// </summary>
        public Fighter Fighter;
        FighterVisualProperties Visuals;
        /// <summary>
        /// Sentinel for the eight-argument BlendAnimation: as a time or weight it leaves the slot's
        /// value unchanged, and as a speed it resets the slot to 1.0.
        /// </summary>
        const float UseDefaultAnimationValue = float.MinValue;

        /// <summary>
        /// Layer indices into AnimStack.Layers; SetupAnimStack creates exactly these two layers.
        /// </summary>
        public enum EBodyLayer
        {
            Base,
            Upper
        }

        /// <summary>
        /// Base-layer slot indices; Count sizes the layer's node array, so new slots must go before
        /// it. The order differs from EUpperBodyAnim, so the same motion has different slot numbers
        /// on the two layers.
        /// </summary>
        public enum EBaseLayerAnim
        {
            Idle,
            Fall,
            Land,
            Jump,
            Carry,
            ProjectileAttack,
            MeleeAttack,
            Run,
            Slide,
            Count
        }

        public enum EUpperBodyAnim
        {
            Run,
            Fall,
            Land,
            Slide,
            Jump,
            Carry,
            ProjectileAttack,
            MeleeAttack,
            Count
        }


        /// <summary>
        /// Both are read through Fighter on each access, so they follow whatever the fighter holds
        /// now, and either may be null, as the checks in SetToBindPose show.
        /// </summary>
        private FighterSkeleton Skeleton { get { return Fighter.Skeleton; } }
        private SkinnedModelControlProxy RenderModel { get { return Fighter.RenderModel; } }

        /// <summary>
        /// Built once by SetupAnimStack and shared with RenderModel when one exists.
        /// </summary>
        GameWork.Animation.AnimationStack AnimStack;

        /// <summary>
        /// Progress counters for the procedural poses, marked for network transmission. They are
        /// not wrapped; each update either clamps them or feeds them through sine functions.
        /// </summary>
        [NetTransmit(deltapriority = 5.0f)]
        public float TorsoAnimProgress;
        [NetTransmit(deltapriority = 5.0f)]
        public float LegsAnimProgress;

        /// <summary>
        /// GetModelBoneIndex looks these names up by the numeric value of
        /// FighterSkeleton.EFighterBone, so their order must follow that enum. A bone with no
        /// matching model bone is skipped.
        /// </summary>
        public readonly string[] BaseBoneNames = 
        { 
	        "Pelvis_01",
	        "L_Leg_01",
	        "R_Leg_01",
	        "L_Shoulder_01",
	        "R_Shoulder_01",
	        "Neck_01",
            "Invalid"
        };

        /// <summary>
        /// Sign of the sliding torso lean, picked when a slide's progress is zero and kept for the
        /// rest of that slide.
        /// </summary>
        float LeanDir;
        /// <summary>
        /// Facing from the previous AnimateSkeleton call; UpdateRunningAnimation compares it with
        /// the current facing to detect a turn.
        /// </summary>
        float PreviousFacingDir;

        /// <summary>
        /// Fighter is assigned before SetupAnimStack because that method reads the fighter's
        /// character definition and render model.
        /// </summary>
        public StickmanFighterAnimator(StickmanFighterVisualProperties visuals, Fighter fighter)
        {
            Fighter = fighter;
            Visuals = visuals;

            SetupAnimStack();
        }

        /// <summary>
        /// Returns the counters and stack to their start without rebuilding the stack. Facing is
        /// assumed positive, so the first running update restarts the cycle only if the fighter
        /// faces the other way.
        /// </summary>
        public override void Reset()
        {
            TorsoAnimProgress = 0.0f;
            LegsAnimProgress = 0.0f;
            PreviousFacingDir = 1.0f;

            if (AnimStack != null)
            {
                AnimStack.Reset();
            }
        }

        /// <summary>
        /// Builds the stack once; the asserts fail if the render model or this animator already
        /// owns a stack. The AnimationName given to each slot here is the default that later
        /// null-name blends fall back to. For example, BlendBaseAnimation(EBaseLayerAnim.Fall,
        /// null, 0, 0.1f) fades whatever clip the Fall slot holds, which starts as Fall_Lower.
        /// </summary>
        public void SetupAnimStack()
        {
            Logger.Assert(RenderModel == null || null == RenderModel.AnimStack, "Calling SetupAnimStack when RenderModel already has an AnimStack");
            Logger.Assert(null == AnimStack, "Calling SetupAnimStack when animator already has an AnimStack");

            // Flipbook characters get a flipbook stack with flipbook filter nodes; all others get
            // skeletal ones, chosen by the same flag below.
            bool bIsFlipbookCharacter = Fighter.CharacterDef.Asset.Visuals.Asset.UsesFlipbookAnimations();
            if (bIsFlipbookCharacter)
            {
                AnimStack = new GameWork.Animation.AnimationStackFlipbook();
            }
            else
            {
                AnimStack = new GameWork.Animation.AnimationStackSkeletal();
            }

            // The layer count must be set before layers are assigned by index below.
            AnimStack.Layers.Count = 2;

            if (RenderModel != null)
            {
                // The render model shares this stack, so its UpdateAnimation advances the same
                // slots this class blends.
                RenderModel.AnimStack = AnimStack;
            }

            Type animFilterNodeType = bIsFlipbookCharacter ? typeof(GameWork.Animation.AnimFilterNodeFlipbook) : typeof(GameWork.Animation.AnimFilterNodeSkeletal);
            AnimStack.Layers[(int)EBodyLayer.Base] = new GameWork.Animation.AnimationLayer(animFilterNodeType, (int)EBaseLayerAnim.Count);
            var baseNodes = AnimStack.Layers.Data[(int)EBodyLayer.Base].Nodes;
            baseNodes.Data[(int)EBaseLayerAnim.Idle].AnimationName = "Idle_Lower";
            baseNodes.Data[(int)EBaseLayerAnim.Fall].AnimationName = "Fall_Lower";
            baseNodes.Data[(int)EBaseLayerAnim.Land].AnimationName = "Land_Lower";
            baseNodes.Data[(int)EBaseLayerAnim.Jump].AnimationName = "Jump_Lower";
            baseNodes.Data[(int)EBaseLayerAnim.Carry].AnimationName = "GrenadeCarry_Lower";
            baseNodes.Data[(int)EBaseLayerAnim.ProjectileAttack].AnimationName = "ThrowShuriken_Lower";
            baseNodes.Data[(int)EBaseLayerAnim.MeleeAttack].AnimationName = "SwordSlashUp_Lower";
            baseNodes.Data[(int)EBaseLayerAnim.Run].AnimationName = "Run_Lower";
            baseNodes.Data[(int)EBaseLayerAnim.Slide].AnimationName = "Slide_Lower";

            AnimStack.Layers[(int)EBodyLayer.Upper] = new GameWork.Animation.AnimationLayer(animFilterNodeType, (int)EUpperBodyAnim.Count);
            var upperNodes = AnimStack.Layers.Data[(int)EBodyLayer.Upper].Nodes;
            upperNodes.Data[(int)EUpperBodyAnim.Run].AnimationName = "Run_Upper";
            upperNodes.Data[(int)EUpperBodyAnim.Slide].AnimationName = "Slide_Upper";
            upperNodes.Data[(int)EUpperBodyAnim.Fall].AnimationName = "Fall_Upper";
            upperNodes.Data[(int)EUpperBodyAnim.Land].AnimationName = "Land_Upper";
            upperNodes.Data[(int)EUpperBodyAnim.Jump].AnimationName = "Jump_Upper";
            upperNodes.Data[(int)EUpperBodyAnim.Carry].AnimationName = "GrenadeCarry_Upper";
            upperNodes.Data[(int)EUpperBodyAnim.ProjectileAttack].AnimationName = "ThrowShuriken_Upper";
            upperNodes.Data[(int)EUpperBodyAnim.MeleeAttack].AnimationName = "SwordSlashUp_Upper";
        }

        /// <summary>
        /// The offset comes from whatever clip the upper melee slot holds, whatever its weight; a
        /// null node or a clip missing from the dictionary gives zero.
        /// </summary>
        public override Vector2 GetMeleeWeaponAttachmentOffset()
        {
            GameWork.Animation.AnimFilterNode upperBodyAnimNode = GetUpperBodyAnimNode(EUpperBodyAnim.MeleeAttack);
            if (null == upperBodyAnimNode)
            {
                return Vector2.Zero;
            }

            GameWork.Animation.AnimationEntry animEntry = null;
            if (Visuals.AnimationDictionary.TryGetValue(upperBodyAnimNode.AnimationName, out animEntry))
            {
                return animEntry.WeaponAttachmentOffset;
            }

            return Vector2.Zero;
        }

        /// <summary>
        /// Returns null when the slot's weight is exactly zero, so a joint is reported only while
        /// the slot adds to the pose. Otherwise it returns the joint of the slot's current clip, or
        /// null if that clip is not in the dictionary.
        /// </summary>
        public string GetWeaponJointName(EUpperBodyAnim anim)
        {
            GameWork.Animation.AnimFilterNode upperBodyAnimNode = GetUpperBodyAnimNode(anim);
            if (0.0f == upperBodyAnimNode.Weight)
            {
                return null;
            }

            GameWork.Animation.AnimationEntry animEntry = null;
            if (Visuals.AnimationDictionary.TryGetValue(upperBodyAnimNode.AnimationName, out animEntry))
            {
                return animEntry.WeaponJoint;
            }

            return null;
        }

        public override string GetMeleeWeaponJointName()
        {
            return GetWeaponJointName(EUpperBodyAnim.MeleeAttack);
        }

        /// <summary>
        /// The projectile joint follows the grenade Carry slot, not ProjectileAttack, so it is null
        /// unless a carry blend has weight.
        /// </summary>
        public override string GetProjectileWeaponJointName()
        {
            return GetWeaponJointName(EUpperBodyAnim.Carry);
        }

        /// <summary>
        /// Chooses by the vertical part of the direction against a strict 0.8 bound. (0, 0.9) gives
        /// MeleeUp, (0.6, 0.8) is not above 0.8 and gives MeleeForward, and (0, -0.85) gives
        /// MeleeDown. The layer picks the _Lower or _Upper suffix that the blend asserts require.
        /// </summary>
        private string GetMeleeAttackAnimName(EBodyLayer layer, Vector2 relativeAttackDir)
        {
            if (relativeAttackDir.Y > 0.8f)
            {
                return layer == EBodyLayer.Base ? "MeleeUp_Lower" : "MeleeUp_Upper";
            }
            else if (relativeAttackDir.Y < -0.8f)
            {
                return layer == EBodyLayer.Base ? "MeleeDown_Lower" : "MeleeDown_Upper";
            }
            else
            {
                return layer == EBodyLayer.Base ? "MeleeForward_Lower" : "MeleeForward_Upper";
            }
        }

        public override void BeginMeleeAttack(Vector2 relativeAttackDir)
        {
            base.BeginMeleeAttack(relativeAttackDir);

            // With the instant-pose cheat, each layer's clip is placed at its end time at full
            // weight with a zero blend. HoldTime is set to 1 on the dictionary's entry object, so
            // the change stays on that entry for later plays. A missing clip skips only its own
            // layer.
            if (CheatManager.GetManager().bInstantMeleePose)
            {
                string baseAnimName = GetMeleeAttackAnimName(EBodyLayer.Base, relativeAttackDir);
                GameWork.Animation.AnimationEntry baseAnimEntry;
                if (Visuals.AnimationDictionary.TryGetValue(baseAnimName, out baseAnimEntry))
                {
                    baseAnimEntry.HoldTime = 1.0f;
                    BlendAnimation((int)EBodyLayer.Base, (int)EBaseLayerAnim.MeleeAttack, baseAnimName, baseAnimEntry.GetEndTime(), UseDefaultAnimationValue, 1.0f, 1.0f, 0.0f);
                }

                string upperAnimName = GetMeleeAttackAnimName(EBodyLayer.Upper, relativeAttackDir);
                GameWork.Animation.AnimationEntry upperAnimEntry;
                if (Visuals.AnimationDictionary.TryGetValue(upperAnimName, out upperAnimEntry))
                {
                    upperAnimEntry.HoldTime = 1.0f;
                    BlendAnimation((int)EBodyLayer.Upper, (int)EUpperBodyAnim.MeleeAttack, upperAnimName, upperAnimEntry.GetEndTime(), UseDefaultAnimationValue, 1.0f, 1.0f, 0.0f);
                }
                // Returning here keeps the normal blend-in below from overwriting the held end
                // pose.
                return;
            }

            // The normal path goes through PlayAnimation, which restarts each clip and respects
            // its BlendInTime.
            PlayBaseAnimation(EBaseLayerAnim.MeleeAttack, GetMeleeAttackAnimName(EBodyLayer.Base, relativeAttackDir));
            PlayUpperBodyAnimation(EUpperBodyAnim.MeleeAttack, GetMeleeAttackAnimName(EBodyLayer.Upper, relativeAttackDir));
        }

        /// <summary>
        /// Null names keep whichever melee clip each slot holds, while the target weight drops to
        /// zero over 0.05 seconds.
        /// </summary>
        public override void StopMeleeAttack()
        {
            base.StopMeleeAttack();

            BlendBaseAnimation(EBaseLayerAnim.MeleeAttack, null, 0.0f, 0.05f);
            BlendUpperBodyAnimation(EUpperBodyAnim.MeleeAttack, null, 0.0f, 0.05f);
        }

        public override void SetMeleeAttackToDeflected()
        {
            base.SetMeleeAttackToDeflected();
        }

        /// <summary>
        /// Reverses a slot that is playing forward; a zero or negative speed is left alone.
        /// Otherwise the speed becomes -speed times the current speed, and the time becomes a
        /// fraction of the shorter of EndingTime and the clip duration. For example, 0.5 with
        /// EndingTime 2 and Duration 1.5 starts at 0.75.
        /// </summary>
        private void PlayAnimationBackwards(int layer, int animIndex, float speed, float normalizedStartingTime)
        {
            float animSpeed = AnimStack.Layers[layer].Nodes.Data[animIndex].AnimationSpeed;
            if (animSpeed <= 0.0f)
            {
                return;
            }

            AnimStack.Layers[layer].Nodes.Data[animIndex].AnimationSpeed = -speed * animSpeed;

            GameWork.Animation.AnimationEntry animationEntry = null;
            if (Visuals.AnimationDictionary.TryGetValue(AnimStack.Layers[layer].Nodes.Data[animIndex].AnimationName, out animationEntry))
            {
                AnimStack.Layers[layer].Nodes.Data[animIndex].AnimationTime = normalizedStartingTime * Math.Min(animationEntry.EndingTime, animationEntry.Anim.Duration);
            }
        }

        public override void StartShooting()
        {
            base.StartShooting();

            // The clip names are given explicitly, so they replace whatever the ProjectileAttack
            // slots held, such as a grenade throw.
            PlayBaseAnimation(EBaseLayerAnim.ProjectileAttack, "ThrowShuriken_Lower");
            PlayUpperBodyAnimation(EUpperBodyAnim.ProjectileAttack, "ThrowShuriken_Upper");
        }

        public override void ThrowGrenade()
        {
            base.ThrowGrenade();

            // Shares the ProjectileAttack slots with StartShooting, so a throw replaces a shuriken
            // attack in progress, and IsPlayingAttackAnimation treats both alike.
            PlayBaseAnimation(EBaseLayerAnim.ProjectileAttack, "GrenadeThrow_Lower");
            PlayUpperBodyAnimation(EUpperBodyAnim.ProjectileAttack, "GrenadeThrow_Upper");
        }

        public override void OnChangeGroundState(Fighter.EGroundInteractionState newGroundState, Fighter.EGroundInteractionState previousGroundState)
        {
            // Landing clips play only on an Airborne to Running change; landing straight into a
            // slide shows none.
            if (Fighter.EGroundInteractionState.Airbourne == previousGroundState && Fighter.EGroundInteractionState.Running == newGroundState)
            {
                PlayBaseAnimation(EBaseLayerAnim.Land, "Land_Lower");
                PlayUpperBodyAnimation(EUpperBodyAnim.Land, "Land_Upper");
            }

            // clear old jump animations
            TorsoAnimProgress = 0.0f;
            // Any ground change zeroes both counters, so the next procedural pose starts its cycle
            // fresh and UpdateSlidingAnimation picks a new lean direction.
            LegsAnimProgress = 0.0f;
        }

        public override void Jump()
        {
            // Fades the jump clips in over 0.1 seconds; the five-argument BlendAnimation restarts
            // these clips from their starting time unless they are looped and already playing.
            BlendBaseAnimation(EBaseLayerAnim.Jump, "Jump_Lower", 1.0f, 0.1f);
            BlendUpperBodyAnimation(EUpperBodyAnim.Jump, "Jump_Upper", 1.0f, 0.1f);
        }

        /// <summary>
        /// True while either layer's ProjectileAttack or MeleeAttack slot has weight or target
        /// weight above zero, which includes clips still fading in or out.
        /// </summary>
        public override bool IsPlayingAttackAnimation()
        {
            if (AnimStack == null)
            {
                return false;
            }

            if (IsBaseLayerAnimActive(EBaseLayerAnim.ProjectileAttack))
            {
                return true;
            }
            if (IsUpperBodyAnimActive(EUpperBodyAnim.ProjectileAttack))
            {
                return true;
            }
            if (IsBaseLayerAnimActive(EBaseLayerAnim.MeleeAttack))
            {
                return true;
            }
            if (IsUpperBodyAnimActive(EUpperBodyAnim.MeleeAttack))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks only the upper melee slot, so a projectile attack never counts as fully blended
        /// here.
        /// </summary>
        public override bool IsAttackAnimationFullyBlended(float threshold)
        {
            if (AnimStack == null)
            {
                return false;
            }

            return IsAnimFullyBlended(EBodyLayer.Upper, (int)EUpperBodyAnim.MeleeAttack, threshold);
        }

        /// <summary>
        /// Callers must make sure AnimStack exists; there is no null check here.
        /// </summary>
        bool IsAnimFullyBlended(EBodyLayer layer, int anim, float threshold)
        {
            return AnimStack.Layers[(int)layer].Nodes[anim].Weight >= threshold;
        }

        bool IsBaseLayerAnimActive(EBaseLayerAnim anim)
        {
            return IsAnimActive(EBodyLayer.Base, (int)anim);
        }

        bool IsUpperBodyAnimActive(EUpperBodyAnim anim)
        {
            return IsAnimActive(EBodyLayer.Upper, (int)anim);
        }

        /// <summary>
        /// A slot counts as active while fading in (target above zero) and while fading out until
        /// its weight reaches zero; for example, weight 0.3 with target 0 is still active.
        /// </summary>
        bool IsAnimActive(EBodyLayer layer, int anim)
        {
            return AnimStack.Layers[(int)layer].Nodes[anim].Weight > 0 || AnimStack.Layers[(int)layer].Nodes[anim].TargetWeight > 0;
        }

        /// <summary>
        /// Scans every slot on both layers for one that has weight, a non-zero speed and a clip
        /// marked as not looped; a looped idle or run never counts. Animate_Preauthored uses this
        /// to hold off the fall blend while a jump, landing or attack clip plays.
        /// </summary>
        bool IsPlayingOneShotAnimation()
        {
            if (AnimStack == null)
            {
                return false;
            }


            for (int layerIndex = 0; layerIndex < AnimStack.Layers.Count; ++layerIndex)
            {
                for (int nodeIndex = 0; nodeIndex < AnimStack.Layers[layerIndex].Nodes.Count; ++nodeIndex)
                {
                    if (AnimStack.Layers[layerIndex].Nodes[nodeIndex].Weight > 0 &&
                        0 != AnimStack.Layers[layerIndex].Nodes[nodeIndex].AnimationSpeed)
                    {
                        GameWork.Animation.AnimationEntry animationEntry = null;
                        if (Visuals.AnimationDictionary.TryGetValue(AnimStack.Layers[layerIndex].Nodes[nodeIndex].AnimationName, out animationEntry) && !animationEntry.IsLooped)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private string GetCurrentBaseLayerAnimName(EBaseLayerAnim animSlot)
        {
            return GetCurrentAnimName((int)EBodyLayer.Base, (int)animSlot);
        }

        private string GetCurrentUpperBodyAnimName(EUpperBodyAnim animSlot)
        {
            return GetCurrentAnimName((int)EBodyLayer.Upper, (int)animSlot);
        }

        /// <summary>
        /// Gives the slot's current clip, which is the SetupAnimStack default until a blend assigns
        /// another.
        /// </summary>
        private string GetCurrentAnimName(int layer, int animIndex)
        {
            return AnimStack.Layers.Data[layer].Nodes[animIndex].AnimationName;
        }

        private GameWork.Animation.AnimFilterNode GetBaseLayerAnimNode(EBaseLayerAnim animSlot)
        {
            return AnimStack.Layers.Data[(int)EBodyLayer.Base].Nodes[(int)animSlot];
        }

        private GameWork.Animation.AnimFilterNode GetUpperBodyAnimNode(EUpperBodyAnim animSlot)
        {
            return AnimStack.Layers.Data[(int)EBodyLayer.Upper].Nodes[(int)animSlot];
        }

        /// <summary>
        /// Only the upper-layer clip for the direction is checked; the lower clip may be missing
        /// and the result can still be true.
        /// </summary>
        public override bool HasMeleeAnimation(Vector2 relativeAttackDir)
        {
            string meleeAnimName = GetMeleeAttackAnimName(EBodyLayer.Upper, relativeAttackDir);
            return meleeAnimName != null && Visuals.AnimationDictionary.ContainsKey(meleeAnimName);
        }

        /// <summary>
        /// Uses authored blending whenever the visuals hold any clip. Otherwise it builds the
        /// procedural pose for Running, Sliding or Airborne; other ground states leave the
        /// skeleton's angles as they were.
        /// </summary>
        public override void AnimateSkeleton(float deltaTime)
        {
            PerformanceWarningTimer timer = new PerformanceWarningTimer("Fighter.AnimateSkeleton", 0.001f);

            if (Visuals.AnimationDictionary.Count > 0)
            {
                Animate_Preauthored(deltaTime);
            }
            else
            {
                switch (Fighter.GroundState)
                {
                    case Fighter.EGroundInteractionState.Running:
                        UpdateRunningAnimation(deltaTime);
                        break;
                    case Fighter.EGroundInteractionState.Sliding:
                        UpdateSlidingAnimation(deltaTime);
                        break;
                    case Fighter.EGroundInteractionState.Airbourne:
                        UpdateJumpingAnimation(deltaTime);
                        break;
                }

                if (RenderModel != null && Visuals.AnimationDictionary.Count <= 0)
                {
                    // Skeleton angles must first be written into the model's relative bone
                    // transforms, so that UpdateBones computes the final matrices from them.
                    ApplyBoneAnglesToRenderModel();

                    // update the bone transforms in the model, from the bone angles in the skeleton
                    RenderModel.UpdateBones();
                }
            }

            // Stored after the pose update, so the next frame's running animation compares against
            // this frame's facing.
            PreviousFacingDir = Fighter.FacingDir;

            timer.Stop();
        }

        /// <summary>
        /// Runs once per frame. It records the run slot's time, then sets targets for the idle,
        /// run, carry, slide and fall slots from the fighter's state. After advancing the stack
        /// through the render model or flipbook path, it compares run times to decide on a
        /// footstep. Slots not touched here keep their targets, so one-shot clips started by
        /// gameplay hooks carry on.
        /// </summary>
        private void Animate_Preauthored(float deltaTime)
        {
            bool bHasRunLowerAnim = HasAnimation("Run_Lower");
            bool bHasRunUpperAnim = HasAnimation("Run_Upper");
            bool bHasJumpAnim = HasBaseLayerAnimation(EBaseLayerAnim.Jump) || HasUpperBodyAnimation(EUpperBodyAnim.Jump);
            bool bHasFallAnim = HasBaseLayerAnimation(EBaseLayerAnim.Fall) || HasUpperBodyAnimation(EUpperBodyAnim.Fall);
            bool bHasJumpOrFallAnim = bHasJumpAnim || bHasFallAnim;
            bool bHoldingGrenade = Fighter.IsChargingWeapon();
            // Carry counts as available when the upper clip exists and either the lower clip
            // exists or the fighter draws through a flipbook sprite.
            bool bHasGrenadeCarryAnim = HasAnimation("GrenadeCarry_Upper") && (HasAnimation("GrenadeCarry_Lower") || null != Fighter.FlipbookSprite);
            const float minBlendDuration = 0.1f;

            GameWork.Animation.AnimFilterNode runningAnimNode = GetBaseLayerAnimNode(EBaseLayerAnim.Run);
            // Run time before this frame's advance; the footstep check at the end compares it with
            // the time after.
            float startingAnimTime = runningAnimNode != null ? runningAnimNode.AnimationTime : 0.0f;

            // Without a render model the stack is advanced here with the real frame time; the
            // flipbook path later updates it again with only a near-zero step.
            if (RenderModel == null)
            {
                AnimStack.Update(Fighter, Visuals.AnimationDictionary, deltaTime);
            }

            SetToBindPose();

            PlayIdleAnimation();

            // Speed along the fighter's right vector; its sign depends on direction, so Abs is
            // used wherever only pace matters.
            float facingVelocity2D = Vector2.Dot(Fighter.Velocity2D, Fighter.Right);

            // Run clips are driven while running faster than 0.1. After a landing, waiting until
            // TimeSinceNotRunning exceeds 0.2 seconds lets the landing clip show. That wait is
            // skipped when there are no jump or fall clips, or no render model.
            if (Fighter.GroundState == Fighter.EGroundInteractionState.Running && Math.Abs(facingVelocity2D) > 0.1f &&
                (Fighter.TimeSinceNotRunning > 0.2f || !bHasJumpOrFallAnim || RenderModel == null))
            {
                // This is a simple way to force the animation to always start with the runCycleLeg foot. There may be a cleaner way to do this.
                float runAnimTime = Math.Abs(facingVelocity2D) / Fighter.Controller.Settings.RunSpeed;
                float timeToBlendAnims = minBlendDuration;
                // weight is passed below in the time position: the sentinel keeps the run clip's
                // current time, while 0 restarts it from the start when the run slot had faded
                // out.
                float weight = UseDefaultAnimationValue;
                const float targetWeight = 1;

                // only set animation time if this is the first time calculating motion
                if (AnimStack.Layers[(int)EBodyLayer.Base].Nodes[(int)EBaseLayerAnim.Run].Weight < 0.001f)
                {
                    weight = 0.0f;
                }

                // Forward
                if (bHasRunLowerAnim)
                {
                    // The arguments land as time = weight, speed = runAnimTime and weight =
                    // sentinel. The slot keeps its weight and targets 1 over at least 0.1 seconds
                    // or the clip's BlendInTime. Playback rate follows pace: at
                    // Controller.Settings.RunSpeed the clip plays at 1.0, and at half that pace at
                    // 0.5.
                    BlendAnimation((int)EBodyLayer.Base, (int)EBaseLayerAnim.Run, "Run_Lower", weight, runAnimTime, UseDefaultAnimationValue, targetWeight, Math.Max(timeToBlendAnims, Visuals.GetAnimation("Run_Lower").BlendInTime));
                }
                if (bHasRunUpperAnim)
                {
                    BlendAnimation((int)EBodyLayer.Upper, (int)EUpperBodyAnim.Run, "Run_Upper", weight, runAnimTime, UseDefaultAnimationValue, targetWeight, Math.Max(timeToBlendAnims, Visuals.GetAnimation("Run_Upper").BlendInTime));
                }

                // The carry clips use the same pace-scaled speed; the lower one may restart along
                // with the run clip, while the upper one always keeps its time.
                if (bHoldingGrenade && bHasGrenadeCarryAnim)
                {
                    BlendAnimation((int)EBodyLayer.Base, (int)EBaseLayerAnim.Carry, "GrenadeCarry_Lower", weight, runAnimTime, UseDefaultAnimationValue, targetWeight, timeToBlendAnims);
                    BlendAnimation((int)EBodyLayer.Upper, (int)EUpperBodyAnim.Carry, "GrenadeCarry_Upper", UseDefaultAnimationValue, runAnimTime, UseDefaultAnimationValue, targetWeight, timeToBlendAnims);
                }
            }
            else
            {
                // By default the run slots fade out and keep their time. When off the ground with
                // no jump or fall clips, the run clips instead target full weight and are set back
                // to time zero each frame, holding them near their start.
                float runBlendOut = 0.0f;
                float animTime = UseDefaultAnimationValue;
                if (Fighter.GroundState != Fighter.EGroundInteractionState.Running && !bHasJumpOrFallAnim)
                {
                    runBlendOut = 1.0f;
                    animTime = 0.0f;
                }

                const float minBlendOutDuration = 0.1f;
                if (bHasRunLowerAnim)
                {
                    BlendAnimation((int)EBodyLayer.Base, (int)EBaseLayerAnim.Run, "Run_Lower", UseDefaultAnimationValue, animTime, UseDefaultAnimationValue, runBlendOut, Math.Max(minBlendOutDuration, Visuals.GetAnimation("Run_Lower").BlendOutTime));
                }
                if (bHasRunUpperAnim)
                {
                    BlendAnimation((int)EBodyLayer.Upper, (int)EUpperBodyAnim.Run, "Run_Upper", UseDefaultAnimationValue, animTime, UseDefaultAnimationValue, runBlendOut, Math.Max(minBlendOutDuration, Visuals.GetAnimation("Run_Upper").BlendOutTime));
                }

                // The upper carry slot uses the idle carry clip when one exists. Its speed is 0,
                // freezing the pose, unless the fighter is running above 0.1; in this branch that
                // happens only during the post-landing wait.
                if (bHoldingGrenade && bHasGrenadeCarryAnim)
                {
                    float animSpeed = 0.0f;

                    string animName = HasAnimation("GrenadeCarry_Idle_Upper") ? "GrenadeCarry_Idle_Upper" : "GrenadeCarry_Upper";

                    if (Fighter.GroundState == Fighter.EGroundInteractionState.Running && Math.Abs(facingVelocity2D) > 0.1f)
                    {
                        animSpeed = Visuals.GetAnimation(animName).Speed;
                    }

                    BlendAnimation((int)EBodyLayer.Upper, (int)EUpperBodyAnim.Carry, animName, UseDefaultAnimationValue, animSpeed, UseDefaultAnimationValue, 1.0f, 0.05f);
                }
            }

            // Carry slots fade out over 0.1 seconds once charging stops, keeping their clips.
            if (!bHoldingGrenade && bHasGrenadeCarryAnim)
            {
                BlendBaseAnimation(EBaseLayerAnim.Carry, null, 0.0f, 0.1f);
                BlendUpperBodyAnimation(EUpperBodyAnim.Carry, null, 0.0f, 0.1f);
            }

            // Null names keep the Slide slots' default clips. The target flips between 1 and 0
            // with the ground state, and since no speed is given, speed is reset to 1.0.
            if (Fighter.GroundState == Fighter.EGroundInteractionState.Sliding)
            {
                BlendAnimation((int)EBodyLayer.Base, (int)EBaseLayerAnim.Slide, null, UseDefaultAnimationValue, UseDefaultAnimationValue, UseDefaultAnimationValue, 1.0f, 0.05f);
                BlendAnimation((int)EBodyLayer.Upper, (int)EUpperBodyAnim.Slide, null, UseDefaultAnimationValue, UseDefaultAnimationValue, UseDefaultAnimationValue, 1, 0.05f);
            }
            else
            {
                BlendAnimation((int)EBodyLayer.Base, (int)EBaseLayerAnim.Slide, null, UseDefaultAnimationValue, UseDefaultAnimationValue, UseDefaultAnimationValue, 0.0f, 0.05f);
                BlendAnimation((int)EBodyLayer.Upper, (int)EUpperBodyAnim.Slide, null, UseDefaultAnimationValue, UseDefaultAnimationValue, UseDefaultAnimationValue, 0, 0.05f);
            }

            // The fall clips fade in only while airborne and no non-looped clip such as a jump or
            // attack is playing; once that clip stops, the fall takes over.
            if (Fighter.GroundState == Fighter.EGroundInteractionState.Airbourne && !IsPlayingOneShotAnimation())
            {
                BlendBaseAnimation(EBaseLayerAnim.Fall, "Fall_Lower", 1.0f, 0.1f);
                BlendUpperBodyAnimation(EUpperBodyAnim.Fall, "Fall_Upper", 1.0f, 0.1f);
            }
            else
            {
                BlendBaseAnimation(EBaseLayerAnim.Fall, null, 0.0f, 0.1f);
                BlendUpperBodyAnimation(EUpperBodyAnim.Fall, null, 0.0f, 0.1f);
            }

            // The render model advances the stack with the real frame time; without one, the
            // flipbook sprite is driven from the stack instead.
            if (RenderModel != null)
            {
                RenderModel.UpdateAnimation(Visuals.AnimationDictionary, deltaTime);
            }
            else
            {
                UpdateFlipbookAnimation(deltaTime);
            }

            GameWork.Animation.AnimationEntry baseAnimEntry;
            // Footsteps are counted in whole FootstepIntervals of run-clip time, shifted by
            // FootstepOffset; an interval of 0 turns them off. A sound plays when the count
            // changes across this frame.
            if (runningAnimNode != null && Visuals.AnimationDictionary.TryGetValue(GetBaseLayerAnimName(EBaseLayerAnim.Run), out baseAnimEntry))
            {
                FighterVisualProperties visualsAsset = Fighter.CharacterDef.Asset.Visuals.Asset;
                float footstepInterval = visualsAsset.FootstepInterval;
                if (0 != footstepInterval)
                {
                    float footstepOffset = visualsAsset.FootstepOffset;
                    float endingAnimTime = runningAnimNode.AnimationTime;
                    // A negative product means time moved against the playback direction, as when
                    // a looped clip wraps, so one clip length is added. Example: clip length 1,
                    // interval 0.25, offset 0; going from 0.95 to 0.05 becomes 1.05, the counts
                    // are 3 and 4, and a footstep plays.
                    if ((endingAnimTime - startingAnimTime) * runningAnimNode.AnimationSpeed < 0.0f)
                    {
                        endingAnimTime += baseAnimEntry.GetEndTime() - baseAnimEntry.GetStartTime();
                    }

                    int startingFootstepCount = (int)((startingAnimTime - footstepOffset) / footstepInterval);
                    int footstepCount = (int)((endingAnimTime - footstepOffset) / footstepInterval);
                    if (startingFootstepCount != footstepCount)
                    {
                        Fighter.Controller.PlaySound("footstep");
                    }
                }
            }
        }

        /// <summary>
        /// Searches the flipbook stack's active nodes from the last down and returns the first
        /// whose clip is in the dictionary, or null for both. The casts throw InvalidCastException
        /// if AnimStack is not a flipbook stack or the entry is not a flipbook entry.
        /// </summary>
        private void GetCurrentFlipbookAnimation(out GameWork.Animation.AnimFilterNodeFlipbook activeFlipbookNode, out GameWork.Animation.AnimationEntryFlipbook flipbookEntry)
        {
            GameWork.Animation.AnimationStackFlipbook animStackFlipbook = (GameWork.Animation.AnimationStackFlipbook)AnimStack;

            for (int nodeIndex = animStackFlipbook.ActiveNodeStack.Count - 1; nodeIndex >= 0; --nodeIndex)
            {
                GameWork.Animation.AnimFilterNodeFlipbook filterNode = animStackFlipbook.ActiveNodeStack[nodeIndex];

                GameWork.Animation.AnimationEntry anim;
                if (Visuals.AnimationDictionary.TryGetValue(filterNode.AnimationName, out anim))
                {
                    activeFlipbookNode = filterNode;
                    flipbookEntry = (GameWork.Animation.AnimationEntryFlipbook)anim;
                    return;
                }
            }

            activeFlipbookNode = null;
            flipbookEntry = null;
        }

        /// <summary>
        /// Turns the chosen flipbook node's time into normalized progress and pushes it to the
        /// sprite; with no matching clip, the sprite is left as it was.
        /// </summary>
        private void UpdateFlipbookAnimation(float deltaTime)
        {
            // we need to update the stack once with 0 time to actually activate the correct animations
            AnimStack.Update(Fighter, Visuals.AnimationDictionary, /*deltaTime=*/0.000001f);

            GameWork.Animation.AnimFilterNodeFlipbook activeFlipbookNode;
            GameWork.Animation.AnimationEntryFlipbook flipbookEntry;
            GetCurrentFlipbookAnimation(out activeFlipbookNode, out flipbookEntry);
            if (flipbookEntry == null)
            {
                return;
            }

            float startTime = flipbookEntry.GetStartTime();
            float endTime = flipbookEntry.GetEndTime();
            float t = activeFlipbookNode.AnimationTime;
            // The 0.00001 floor avoids dividing by zero for a zero-length clip. Example: start 0,
            // end 2 and time 0.5 give progress 0.25.
            float animProgress = (t - startTime) / Math.Max(endTime - startTime, 0.00001f);

            ApplyFlipbookAnim(flipbookEntry, animProgress, deltaTime);
        }

        /// <summary>
        /// Copies the clip's sheet layout, looping and progress onto the fighter's sprite; the
        /// asserts expect an active sprite with the no-interpolation flipbook technique.
        /// </summary>
        private void ApplyFlipbookAnim(GameWork.Animation.AnimationEntryFlipbook flipbookAnim, float animProgress, float deltaTime)
        {
            Logger.Assert(null != flipbookAnim, "ApplyFlipbookAnim: null animation");
            Logger.Assert(Fighter.FlipbookSprite.bActive, "Fighter flipbook sprite is not active when ApplyFlipbookAnim is called");
            Logger.Assert(Fighter.FlipbookSprite.Material.Technique == "TransparentNoInterpFlipbookTechnique", "Fighter flipbook sprite does not have the correctg shader technique");
            Fighter.FlipbookSprite.TextureName = flipbookAnim.Filename;
            Fighter.FlipbookSprite.TilesX = flipbookAnim.FramesX;
            Fighter.FlipbookSprite.TilesY = flipbookAnim.FramesY;
            Fighter.FlipbookSprite.AnimationProgress = animProgress;
            // A rate of 0 keeps the sprite from advancing on its own, so the frame shown comes
            // only from AnimationProgress.
            Fighter.FlipbookSprite.AnimationRate = 0;
            Fighter.FlipbookSprite.bLooping = flipbookAnim.IsLooped;

            // Make NoInterp animations advance to the next frame, even if they would end up matching the current frame.
            // This is because NoInterp animations need to be able to show several frames during a single frame of real time.
            bool bUsesNoInterpShader = (Fighter.FlipbookSprite.Material != null) && Fighter.FlipbookSprite.Material.Technique.Contains("NoInterp");
            int framesToRenderThrough = flipbookAnim.FrameCount;
            // For example, a 4-frame clip is rendered through 5 frames, while a 1-frame clip stays
            // at 1.
            if (bUsesNoInterpShader && (framesToRenderThrough > 1))
            {
                framesToRenderThrough += 1;
            }
            Fighter.FlipbookSprite.InitAnimation(flipbookAnim.FramesX, flipbookAnim.FramesY, flipbookAnim.StartFrame, framesToRenderThrough);

            // A zero RelativeSize is treated as unset and falls back to unit scale.
            if (flipbookAnim.RelativeSize != Vector2.Zero)
            {
                Fighter.FlipbookRelativeScale = flipbookAnim.RelativeSize;
            }
            else
            {
                Fighter.FlipbookRelativeScale = new Vector2(1.0f);
            }

            if (flipbookAnim.SnapOffset)
            {
                Fighter.FlipbookRelativeOffset = flipbookAnim.RelativeOffset;
            }
            else
            {
                // Eases toward the clip's offset by a factor of deltaTime * 20, clamped to 0..1.
                // At deltaTime 0.0167 about a third of the gap closes per frame; at 0.05 or more
                // it snaps.
                Fighter.FlipbookRelativeOffset = Vector2.Lerp(Fighter.FlipbookRelativeOffset, flipbookAnim.RelativeOffset, (float)MiscMath.Clamp(deltaTime * 20.0f, 0, 1));
            }
            // Hides the sprite when the clip supplies no texture name.
            Fighter.FlipbookSprite.bVisible = (null != Fighter.FlipbookSprite.TextureName);
            Fighter.UpdateFlipbookSpriteTransform(/*newFacing=*/GetFacing());
        }

        /// <summary>
        /// With a flipbook sprite, the active clip's Facing replaces the base result. The base
        /// facing is used when there is no sprite or no matching clip. A sprite paired with a
        /// skeletal stack would throw in the cast inside GetCurrentFlipbookAnimation.
        /// </summary>
        public override float GetFacing()
        {
            if (Fighter.FlipbookSprite == null)
            {
                return base.GetFacing();
            }

            GameWork.Animation.AnimFilterNodeFlipbook activeFlipbookNode;
            GameWork.Animation.AnimationEntryFlipbook flipbookEntry;
            GetCurrentFlipbookAnimation(out activeFlipbookNode, out flipbookEntry);
            if (flipbookEntry == null)
            {
                return base.GetFacing();
            }
            return flipbookEntry.Facing;
        }

        /// <summary>
        /// Checks the clip the slot holds now, so once a blend assigns another name, the answer
        /// reflects that clip.
        /// </summary>
        public bool HasBaseLayerAnimation(EBaseLayerAnim anim)
        {
            return HasAnimation(GetCurrentBaseLayerAnimName(anim));
        }

        public bool HasUpperBodyAnimation(EUpperBodyAnim anim)
        {
            return HasAnimation(GetCurrentUpperBodyAnimName(anim));
        }

        /// <summary>
        /// False without a stack or a name; otherwise true when Visuals.GetAnimation returns an
        /// entry.
        /// </summary>
        public bool HasAnimation(string name)
        {
            if (AnimStack == null || name == null)
            {
                return false;
            }

            GameWork.Animation.AnimationEntry animEntry = Visuals.GetAnimation(name);
            return null != animEntry;
        }

        public string GetBaseLayerAnimName(EBaseLayerAnim animSlot)
        {
            return (AnimStack == null) ? null : AnimStack.Layers[(int)EBodyLayer.Base].Nodes[(int)animSlot].AnimationName;
        }

        public string GetUpperBodyAnimName(EUpperBodyAnim animSlot)
        {
            return (AnimStack == null) ? null : AnimStack.Layers[(int)EBodyLayer.Upper].Nodes[(int)animSlot].AnimationName;
        }

        /// <summary>
        /// A null name replays whatever clip the slot holds.
        /// </summary>
        public void PlayBaseAnimation(EBaseLayerAnim animSlot, string name = null)
        {
            int layerSlotIndex = (int)EBodyLayer.Base;
            int animSlotIndex = (int)animSlot;
            if (name == null)
            {
                name = AnimStack.Layers[layerSlotIndex].Nodes[animSlotIndex].AnimationName;
            }
            PlayAnimation(layerSlotIndex, animSlotIndex, name);
        }

        public void PlayUpperBodyAnimation(EUpperBodyAnim animSlot, string name = null)
        {
            int layerSlotIndex = (int)EBodyLayer.Upper;
            int animSlotIndex = (int)animSlot;
            if (name == null)
            {
                name = AnimStack.Layers[layerSlotIndex].Nodes[animSlotIndex].AnimationName;
            }
            PlayAnimation(layerSlotIndex, animSlotIndex, name);
        }

        /// <summary>
        /// Restarts a clip from its entry's starting time and speed, targeting full weight; unknown
        /// names do nothing. The weight starts at 1 when BlendInTime is zero or less, so the clip
        /// appears at once, and otherwise at 0. Example: BlendInTime 0.2 starts at 0 and reaches 1
        /// over 0.2 seconds.
        /// </summary>
        void PlayAnimation(int layerIndex, int animIndex, string name)
        {
            GameWork.Animation.AnimationEntry animationEntry;
            if (!Visuals.AnimationDictionary.TryGetValue(name, out animationEntry))
            {
                return;
            }

            int instantPlay = (animationEntry.BlendInTime <= 0.0f) ? 1 : 0;

            BlendAnimation(layerIndex, animIndex, name, animationEntry.StartingTime, animationEntry.Speed, instantPlay, 1.0f, animationEntry.BlendInTime);
        }

        /// <summary>
        /// The assert stops a base slot from being handed an upper-body clip; a null name passes
        /// and reuses the slot's clip.
        /// </summary>
        public void BlendBaseAnimation(EBaseLayerAnim animSlot, string name, float targetWeight, float weightBlendDuration)
        {
            int layerSlotIndex = (int)EBodyLayer.Base;
            int animSlotIndex = (int)animSlot;
            Logger.Assert(name == null || name.EndsWith("Lower"), "Base layer animation name does not contain 'Lower'");
            BlendAnimation(layerSlotIndex, animSlotIndex, name, targetWeight, weightBlendDuration);
        }

        public void BlendUpperBodyAnimation(EUpperBodyAnim animSlot, string name, float targetWeight, float weightBlendDuration)
        {
            int layerSlotIndex = (int)EBodyLayer.Upper;
            int animSlotIndex = (int)animSlot;
            Logger.Assert(name == null || name.EndsWith("Upper"), "Upper body animation name does not contain 'Upper'");
            BlendAnimation(layerSlotIndex, animSlotIndex, name, targetWeight, weightBlendDuration);
        }

        /// <summary>
        /// Blends a slot toward a target from its current weight. A name missing from the
        /// dictionary aborts with no change. A null name keeps the slot's clip and time, and speed
        /// is reset to 1.0 by the overload below.
        /// </summary>
        void BlendAnimation(int layerSlotIndex, int animSlotIndex, string name, float targetWeight, float weightBlendDuration)
        {
            GameWork.Animation.AnimationEntry animEntry = null;
            if (name != null && !Visuals.AnimationDictionary.TryGetValue(name, out animEntry))
            {
                return;
            }

            float weight = AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].Weight;
            float animTime = UseDefaultAnimationValue;
            float animSpeed = UseDefaultAnimationValue;
            if (animEntry != null)
            {
                // A looping clip already playing in this slot keeps its time, so blending it every
                // frame does not rewind it.
                if (!animEntry.IsLooped || weight <= 0.0f || name != AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].AnimationName)
                {
                    animTime = animEntry.StartingTime;
                }
                animSpeed = animEntry.Speed;
            }
            BlendAnimation(layerSlotIndex, animSlotIndex, name, animTime, animSpeed, weight, targetWeight, weightBlendDuration);
        }

        /// <summary>
        /// Writes the slot's clip, target and blend duration, and sets NodeType to BlendInAnim and
        /// clears Animation2Name whatever the slot held. A sentinel time or weight leaves that
        /// field alone, while a sentinel speed sets 1.0.
        /// </summary>
        void BlendAnimation(int layerSlotIndex, int animSlotIndex, string name, float animTime, float animSpeed, float weight, float targetWeight, float weightBlendDuration)
        {
            if (name == null)
            {
                name = AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].AnimationName;
            }

            // A slot with no clip at all is left untouched.
            if (name == null)
            {
                return;
            }

            Logger.Assert(name.EndsWith("Lower") || name.EndsWith("Upper"), "animation name does not specify Upper or Lower");

            AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].NodeType = GameWork.Animation.AnimFilterNode.ENodeType.BlendInAnim;
            AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].AnimationName = name;
            AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].Animation2Name = null;

            if (UseDefaultAnimationValue != weight)
            {
                AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].Weight = weight;
            }
            AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].TargetWeight = targetWeight;
            AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].WeightBlendDuration = weightBlendDuration;

            if (UseDefaultAnimationValue != animSpeed)
            {
                AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].AnimationSpeed = animSpeed;
            }
            else
            {
                AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].AnimationSpeed = 1.0f;
            }

            if (UseDefaultAnimationValue != animTime)
            {
                AnimStack.Layers[layerSlotIndex].Nodes.Data[animSlotIndex].AnimationTime = animTime;
            }
        }

        /// <summary>
        /// Spreads the arms and legs from the bind pose over 0.4 seconds, then holds them, since
        /// progress is clamped at 1. Example: 0.2 seconds after a reset, progress is 0.5, and the
        /// left arm turns by 0.15π and the right by -0.15π.
        /// </summary>
        private void UpdateJumpingAnimation(float deltaTime)
        {
            SetToBindPose();

            float armAnimProgress = MiscMath.Clamp(TorsoAnimProgress, 0, 1);
            float armAnimAmount = MiscMath.Lerp(0, 0.3f, armAnimProgress);
            IncrementBoneAngle(FighterSkeleton.EFighterBone.LeftArm, armAnimAmount * (float)Math.PI);
            IncrementBoneAngle(FighterSkeleton.EFighterBone.RightArm, -armAnimAmount * (float)Math.PI);

            float legAnimProgress = MiscMath.Clamp(LegsAnimProgress, 0, 1);
            float legAnimAmount = MiscMath.Lerp(0, 0.05f, legAnimProgress);
            IncrementBoneAngle(FighterSkeleton.EFighterBone.LeftLeg, legAnimAmount * (float)Math.PI);
            IncrementBoneAngle(FighterSkeleton.EFighterBone.RightLeg, -legAnimAmount * (float)Math.PI);

            float armAnimDuration = 0.4f;
            float legAnimDuration = 0.4f;
            TorsoAnimProgress += deltaTime / armAnimDuration;
            LegsAnimProgress += deltaTime / legAnimDuration;
        }

        /// <summary>
        /// Replaces the angle, whereas IncrementBoneAngle adds to it; procedural updates start from
        /// SetToBindPose so the increments do not pile up across frames.
        /// </summary>
        private void SetBoneAngle(FighterSkeleton.EFighterBone bone, float angle)
        {
            Skeleton.Bones[(int)bone].Angle = angle;
        }

        private void IncrementBoneAngle(FighterSkeleton.EFighterBone bone, float angle)
        {
            Skeleton.Bones[(int)bone].Angle += angle;
        }

        /// <summary>
        /// Finds the model bone named like the fighter bone by a linear scan; -1 means there is no
        /// render model or no match, and the caller then skips that bone.
        /// </summary>
        private int GetModelBoneIndex(FighterSkeleton.EFighterBone fighterBone)
        {
            if (RenderModel == null)
            {
                return -1;
            }

            string boneName = BaseBoneNames[(int)fighterBone];

            // The model's Tag must hold SkinningData, or this cast throws.
            SkinningData skinningData = (SkinningData)RenderModel.Model.Tag;
            for (int boneIndex = 0; boneIndex < skinningData.BoneNames.Length; ++boneIndex)
            {
                if (skinningData.BoneNames[boneIndex].Equals(boneName))
                {
                    return boneIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Rebuilds the slide pose from the bind pose each frame: a torso lean on a sine, faster
        /// arm pumps and fixed leg angles. Both counters gain deltaTime / 0.5, so one lean cycle
        /// takes 0.5 seconds.
        /// </summary>
        private void UpdateSlidingAnimation(float deltaTime)
        {
            SetToBindPose();

            // Progress is exactly zero only right after a reset or ground change, so the lean
            // direction is drawn once per slide, from the parity of the next deterministic random
            // number.
            if (0.0f == TorsoAnimProgress)
            {
                LeanDir = 1.0f - 2.0f * (MiscMath.DeterministicRandomNumberGenerator.Next() % 2);
            }

            // lean
            float leanSineGized = (float)Math.Sin(TorsoAnimProgress * 2.0f * Math.PI);
            // Maps the sine from -1..1 to 0..1 as a lerp factor; the torso lean then runs between
            // -0.1π and -0.25π, signed by LeanDir and offset by 0.5π.
            leanSineGized = leanSineGized * 0.5f + 0.5f;
            float torsoLean = MiscMath.Lerp(-0.1f, -0.25f, leanSineGized);
            SetBoneAngle(FighterSkeleton.EFighterBone.Torso, (LeanDir * torsoLean + 0.5f) * (float)Math.PI);
            SetBoneAngle(FighterSkeleton.EFighterBone.Neck, (-0.15f + LeanDir * 0.05f) * (float)Math.PI);

            // pump arms
            float pumpSineGized = (float)Math.Sin(TorsoAnimProgress * 7 * Math.PI);
            // sin(7πp) repeats every 2/7 of a progress unit, giving 3.5 pumps per lean cycle, each
            // adding up to 0.2π to both arms in the same direction.
            pumpSineGized = pumpSineGized * 0.5f + 0.5f;
            float pumpArmAmount = MiscMath.Lerp(0.0f, 0.2f, pumpSineGized);
            IncrementBoneAngle(FighterSkeleton.EFighterBone.LeftArm, pumpArmAmount * (float)Math.PI);
            IncrementBoneAngle(FighterSkeleton.EFighterBone.RightArm, pumpArmAmount * (float)Math.PI);

            // stretch legs
            SetBoneAngle(FighterSkeleton.EFighterBone.LeftLeg, (-0.3f) * (float)Math.PI);
            SetBoneAngle(FighterSkeleton.EFighterBone.RightLeg, (-0.5f) * (float)Math.PI);

            float legAnimDuration = 0.5f;
            float torsoAnimDuration = 0.5f;

            TorsoAnimProgress += deltaTime / torsoAnimDuration;
            LegsAnimProgress += deltaTime / legAnimDuration;
        }

        /// <summary>
        /// Builds a run cycle from the bind pose. Leg and arm pairs swing on sines half a cycle
        /// apart, stride and lean settle over the first progress unit, and progress advances with
        /// pace. Near-zero pace switches to a rest pose instead.
        /// </summary>
        private void UpdateRunningAnimation(float deltaTime)
        {
            SetToBindPose();

            // A negative product means the facing flipped since the last frame, so the cycle
            // restarts from zero.
            if (PreviousFacingDir * Fighter.FacingDir < 0)
            {
                TorsoAnimProgress = 0.0f;
                LegsAnimProgress = 0.0f;
            }

            float torsoCycleDuration = 0.5f;
            float legCycleDuration = 0.5f;
            const float legMoveBoneRange = 0.15f;
            const float torsoMoveBoneRange = 0.05f;
            const float torsomoveBoneOffset = 0.05f;
            const float armMoveBoneAngle = 0.25f;
            const float armMoveBoneOffset = 0.05f;
            const float neckBoneAngle = -0.1f;

            float facingVelocity2D = Vector2.Dot(Fighter.Velocity2D, Fighter.Right);
            float facingDir = 1.0f;
            // Below 0.1 pace, the counters stay at zero and the arms are lowered by 0.5π, or 0.35π
            // with a wide stance; the method then returns without touching the legs or torso.
            if (Math.Abs(facingVelocity2D) < 0.1f)
            {
                TorsoAnimProgress = 0.0f;
                LegsAnimProgress = 0.0f;

                float armAngleOffset = 0.35f;
                if (!Fighter.CharacterDef.Asset.Visuals.Asset.WideStance)
                {
                    armAngleOffset = 0.5f;
                }
                IncrementBoneAngle(FighterSkeleton.EFighterBone.LeftArm, armAngleOffset * (float)Math.PI);
                IncrementBoneAngle(FighterSkeleton.EFighterBone.RightArm, -armAngleOffset * (float)Math.PI);
                return;
            }

            float legAnimProgress = MiscMath.Clamp(LegsAnimProgress, 0, 1);
            // Squaring eases the stride change in: legAngle goes from 0.1 toward -0.1, and
            // progress 0.5 gives factor 0.25, so legAngle is 0.05.
            legAnimProgress *= legAnimProgress;
            float legAngle = MiscMath.Lerp(0.1f, -0.1f, legAnimProgress);
            float legAngle0 = (facingDir * (legAngle - legMoveBoneRange) - 0.5f) * (float)Math.PI;
            float legAngle1 = (facingDir * (legAngle + legMoveBoneRange) - 0.5f) * (float)Math.PI;

            float leg0Sinewave = (float)Math.Sin(LegsAnimProgress * 2.0f * Math.PI);
            leg0Sinewave = leg0Sinewave * 0.5f + 0.5f;
            SetBoneAngle(FighterSkeleton.EFighterBone.LeftLeg, MiscMath.Lerp(legAngle0, legAngle1, leg0Sinewave));

            // The +0.5 phase puts the right leg half a cycle from the left, so one swings forward
            // while the other swings back.
            float leg1Sinewave = (float)Math.Sin((LegsAnimProgress + 0.5f) * 2.0f * Math.PI);
            leg1Sinewave = leg1Sinewave * 0.5f + 0.5f;
            SetBoneAngle(FighterSkeleton.EFighterBone.RightLeg, MiscMath.Lerp(legAngle0, legAngle1, leg1Sinewave));

            //---------------------
            //calculate torso and arm pose

            float torsoBlend = MiscMath.Clamp(TorsoAnimProgress, 0, 1);
            // torsoLean grows from 1 to 2 over the first progress unit, pushing both arm limits
            // back, while armSwing widens the forward limit from 0.05 to 0.25.
            float torsoLean = 1.0f + torsoBlend * 1.0f;

            // Left and right arm are phase shifted by 0.5
            float armAngle0 = (facingDir * (-armMoveBoneAngle) - 0.5f * facingDir * torsoLean) * (float)Math.PI;
            float armSwing = MiscMath.Lerp(armMoveBoneOffset, armMoveBoneAngle, torsoBlend);
            float armAngle1 = (facingDir * armSwing - 0.5f * facingDir * torsoLean) * (float)Math.PI;

            float arm0Sinewave = (float)Math.Sin((TorsoAnimProgress + 0.5f) * 2.0f * Math.PI);
            arm0Sinewave = arm0Sinewave * 0.5f + 0.5f;
            SetBoneAngle(FighterSkeleton.EFighterBone.LeftArm, MiscMath.Lerp(armAngle0, armAngle1, arm0Sinewave));

            float arm1Sinewave = (float)Math.Sin((TorsoAnimProgress) * 2.0f * Math.PI);
            arm1Sinewave = arm1Sinewave * 0.5f + 0.5f;
            SetBoneAngle(FighterSkeleton.EFighterBone.RightArm, MiscMath.Lerp(armAngle0, armAngle1, arm1Sinewave));

            //apply torso and neck angles
            float torsoLeanAmount = MiscMath.Clamp(TorsoAnimProgress, 0, 1);
            torsoLeanAmount *= torsoLeanAmount;
            // The lean goes from 0.15 toward -0.2 with squared progress, and the torso then
            // oscillates between lean0 and lean1 in step with the right arm's sine.
            float torsoAngle = MiscMath.Lerp(0.15f, -0.2f, torsoLeanAmount);
            float lean0 = (facingDir * (torsoAngle - torsoMoveBoneRange) + 0.5f) * (float)Math.PI;
            float lean1 = (facingDir * (torsoAngle + torsomoveBoneOffset) + 0.5f) * (float)Math.PI;

            float torso0SineWave = (float)Math.Sin((TorsoAnimProgress) * 2.0f * Math.PI);
            torso0SineWave = torso0SineWave * 0.5f + 0.5f;
            SetBoneAngle(FighterSkeleton.EFighterBone.Torso, MiscMath.Lerp(lean0, lean1, torso0SineWave));

            SetBoneAngle(FighterSkeleton.EFighterBone.Neck, neckBoneAngle * facingDir);

            //------------------
            // animate the progress held in the class, based on the absolute velocity
            float progressMagnitude = Math.Abs(facingVelocity2D / 10.0f) * deltaTime;

            // Progress per second is |pace| / 10 / 0.5, so pace 10 gives 2 cycles per second and
            // pace 5 gives 1.
            TorsoAnimProgress += progressMagnitude / torsoCycleDuration;
            LegsAnimProgress += progressMagnitude / legCycleDuration;
        }

        /// <summary>
        /// Puts the skeleton (with the visuals' stance) and the model back in bind pose, and
        /// ensures idle plays for flipbook sprites, so each frame's pose starts from a known base.
        /// </summary>
        private void SetToBindPose()
        {
            // reset all the rotations to identity
            if (Skeleton != null)
            {
                Skeleton.SetToBindPose(Fighter.CharacterDef.Asset.Visuals.Asset.WideStance);
            }

            if (RenderModel != null)
            {
                RenderModel.SetToBindPose();
            }

            if (Fighter.FlipbookSprite != null)
            {
                PlayIdleAnimation();
            }
        }

        /// <summary>
        /// Restarts idle only when its slot has no weight or holds a different clip, so an idle
        /// that already has weight is not rewound by repeated calls.
        /// </summary>
        void PlayIdleAnimation()
        {
            GameWork.Animation.AnimFilterNode idleAnimNode = GetBaseLayerAnimNode(EBaseLayerAnim.Idle);
            if (idleAnimNode.Weight <= 0.0f || !idleAnimNode.AnimationName.Equals("Idle_Lower"))
            {
                PlayBaseAnimation(EBaseLayerAnim.Idle, "Idle_Lower");
            }
        }

        /// <summary>
        /// Rotates each mapped model bone so its absolute angle in the XY plane matches the
        /// skeleton's. The skeleton angle is the bone's angle plus all its parents' angles. The
        /// model angle is read from the Right vector after composing relative transforms child
        /// first, as XNA row-vector matrices do.
        /// </summary>
        private void ApplyBoneAnglesToRenderModel()
        {
            Matrix[] relTransforms = RenderModel.RelativeBoneTransforms;

            // Walks the enum from Torso to Neck in numeric order; because relTransforms is edited
            // in place, later bones compose with any earlier ancestor's corrected transform.
            for (FighterSkeleton.EFighterBone skelBone = FighterSkeleton.EFighterBone.Torso; skelBone <= FighterSkeleton.EFighterBone.Neck; ++skelBone)
            {
                int modelBoneIndex = GetModelBoneIndex(skelBone);
                if (modelBoneIndex >= 0)
                {
                    float bindPoseAngle = Skeleton.Bones[(int)skelBone].Angle;
                    int parentIndex = Skeleton.Bones[(int)skelBone].ParentIndex;
                    while (parentIndex >= 0)
                    {
                        bindPoseAngle += Skeleton.Bones[parentIndex].Angle;
                        parentIndex = Skeleton.Bones[parentIndex].ParentIndex;
                    }

                    Matrix absTransform = relTransforms[modelBoneIndex];
                    for (parentIndex = RenderModel.SkinData.SkeletonHierarchy[modelBoneIndex]; parentIndex >= 0; parentIndex = RenderModel.SkinData.SkeletonHierarchy[parentIndex])
                    {
                        Matrix parentTransform = relTransforms[parentIndex];
                        absTransform *= parentTransform;
                    }

                    double absAngle = Math.Atan2(absTransform.Right.Y, absTransform.Right.X);
                    double angleDiff = (bindPoseAngle - absAngle);
                    // The difference is applied about Z, with its sign set by Forward.Z, and
                    // placed before the relative transform. Example: target 0.5π and current 0.3π
                    // give a difference of 0.2π, applied as -0.2π or 0.2π depending on that sign.
                    Matrix zFlipBase = Matrix.CreateRotationZ((float)-angleDiff * Math.Sign(absTransform.Forward.Z));

                    relTransforms[modelBoneIndex] = zFlipBase * relTransforms[modelBoneIndex];
                }
            }
        }
    }
}
