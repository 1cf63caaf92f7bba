/*
 * Holds the firing state that every shooting weapon of a fighter shares. The press and release
 * handlers decide when a shot fires. Update advances the cooldown each frame, fires repeatedly
 * during continuous shooting and draws the gun sprite. CanShoot gates each shot on ammo and
 * cooldown. Shoot does the common work of a shot (ammo, sound, analytics, AI event, cooldown) and
 * returns null, so subclasses override it to spawn what they fire. All per-weapon data comes from
 * Template, which must be set before any method runs.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Graphics;

namespace Inversion2D
{
    public abstract class ShootingWeapon
    {
        public ShootingWeaponTemplate Template;
        public int CollisionGroup;      // The collision group that this projectile will be placed into.

        public float TimeTillNextShot;

        // Are we shooting continuously?
        public bool bContinuouslyShooting;
        public double LastUseTime;
     
        /// <summary>
        /// Records the press time and turns on continuous fire if the template asks for it. It
        /// fires at once unless the template is a charge shot; a charge shot fires on release in
        /// FinishShooting instead.
        /// </summary>
        public virtual void BeginShooting(Fighter owner, GameWorld world)
        {
            this.LastUseTime = world.CurrentTime;

            if (this.Template.bContinuousShooting)
            {
                this.bContinuouslyShooting = true;
            }

            if (!this.Template.bChargeShot && this.CanShoot(owner, world))
            {
                Shoot(owner, world);
            }
        }

        public virtual void FinishShooting(Fighter owner, GameWorld world)
        {
            if (this.Template.bContinuousShooting)
            {
                this.bContinuouslyShooting = false;
            }

            // Charge shots fire here, on release, and only if ammo and cooldown allow it at that
            // moment; a release while still cooling down fires nothing.
            if (this.Template.bChargeShot && this.CanShoot(owner, world))
            {
                Shoot(owner, world);
            }
        }

        /// <summary>
        /// This is called when a fighter swaps weapons but the player hasn't let go of the shoot button
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="world"></param>
        public virtual void CancelShooting(Fighter owner, GameWorld world)
        {
            // Only stops continuous fire; no pending charge shot is fired here.
            this.bContinuouslyShooting = false;
        }

        private const float ReloadedIndicatorDuration = 0.25f;
        /// <summary>
        /// Set to ReloadedIndicatorDuration when the weapon becomes ready again, then counted down
        /// in Update.
        /// </summary>
        private float ReloadIndicatorSpriteTimeRemaining;

        public virtual void Update(
            Fighter owner, GameWorld world, float deltaTime)
        {
            // Sampled before the cooldown moves, so the later CanShoot call in this method can
            // spot the frame on which the weapon becomes ready.
            bool bCanShoot = CanShoot(owner, world);
            if (bContinuouslyShooting)
            {
                // While firing continuously, the cooldown may dip below zero by at most one frame,
                // so the += in Shoot keeps the leftover. With TimeBetweenShots 0.1 and deltaTime
                // 0.016, the timer goes from 0.004 to -0.012, a shot fires and the timer becomes
                // 0.088. The -deltaTime floor stops blocked frames from banking extra shots.
                TimeTillNextShot = System.Math.Max(
                    TimeTillNextShot - deltaTime,
                    -deltaTime);

                // At most one shot per Update, so the fire rate is also capped by the frame rate.
                if (CanShoot(owner, world))
                {
                    Shoot(owner, world);
                }
            }
            else
            {
                // Outside continuous fire the cooldown stops at zero, so no remainder carries into
                // the next press.
                TimeTillNextShot = System.Math.Max(
                    TimeTillNextShot - deltaTime,
                    0);
            }

            if (Template.GunVisual.Texture != null)
            {
                // Draw the gun.
                Matrix shootTransform = owner.GetShootingWeaponTransform(this);
                Vector2 position = new Vector2(shootTransform.Translation.X, shootTransform.Translation.Y);
                Vector2 orientation = new Vector2(shootTransform.Right.X, shootTransform.Right.Y);

                Vector2 visualSize = this.Template.GunVisual.Size;
                // Flip the gun render if it's facing right
                if (Vector3.Dot(shootTransform.Right, owner.Transform.Right) < 0f)
                {
                    visualSize.Y = -visualSize.Y;
                }

                uint materialID = world.Scene.SpriteBatcher.RegisterMaterial(GetDefaultGunMaterial());
                uint texOffsetID = world.Scene.SpriteBatcher.RegisterTexture(this.Template.GunVisual.Texture);
                world.Scene.SpriteBatcher.DrawSprite(
                    materialID, texOffsetID, owner.GetRenderLayer() + 1, position,
                    visualSize,
                    orientation,
                    Template.GunVisual.Color,
                    new Vector4());
            }

            if (Template.bShowReloadedIndicator)
            {
                if (!bCanShoot && CanShoot(owner, world))
                {
                    // We just transitioned to canshoot and so activate the reloaded indicator
                    ReloadIndicatorSpriteTimeRemaining = ReloadedIndicatorDuration;
                }

            }

            if (ReloadIndicatorSpriteTimeRemaining > 0.0f)
            {
                ReloadIndicatorSpriteTimeRemaining -= deltaTime;
            }

        }
        public virtual bool CanShoot(Fighter owner, GameWorld world)
        {
            // During replay playback shots are never refused, so ammo and cooldown do not block
            // them.
            if (world.TheReplaySystem.IsPlayingBack())
            {
                return true;
            }
            // Check for sufficient ammo.
            int ammoCount = owner.Inventory.AmmoCount[(int)Template.AmmoType];
            // An ammo count of exactly -532471 skips this check, and Shoot never decrements it;
            // any other count below 1 blocks the shot.
            if (ammoCount != -532471 && ammoCount < 1)
            {
                return false;
            }

            // Check for timing requirements.
            if (this.TimeTillNextShot > 0.0f)
            {
                return false;
            }

            return true;
        }

        // Fire the gun.
        // Decrement any ammo and apply force in the gun's forward direction somewhere.
        // Return any ground objects spawned.
        public virtual ScriptableObject Shoot(Fighter owner, GameWorld world)
        {
            this.LastUseTime = world.CurrentTime;

            // Inform the owner so they can do any weapon specific responses to firing
            owner.OnShoot(world, this);

            // Decrement the ammo.
            int ammoCount = owner.Inventory.AmmoCount[(int)Template.AmmoType];
            if (ammoCount != -532471)
            {
                owner.Inventory.AmmoCount[(int)Template.AmmoType]--;
            }

            // Play the shooting sound.
            PlaySound("Shoot");

            // Send an event for the analytics
            LogShootingEvent(owner);

            // Broadcast an AI event that we are shooting
            AIBrain.EventData ev;
            ev.EventType = AIBrain.EEvent.Shoot;
            ev.Object = owner;
            ev.Payload = this;
            ev.Location = owner.GetCenter();
            ev.Time = world.CurrentTime;
            world.TheGameType.BroadcastAIEvent(world, ref ev);


            // Set the time until the next shot.
            this.TimeTillNextShot += Template.TimeBetweenShots;

            return null;
        }

        protected void PlaySound(string soundName)
        {
            // A missing sound table or asset makes the shot silent instead of failing.
            if (Template.Sounds == null || Template.Sounds.Asset == null)
            {
                // No sound table given.
                return;
            }

            Template.Sounds.Asset.PlayRandomSound(soundName, 1.0f);
        }

        protected virtual void DrawReloadedIndicator(Fighter owner, GameWork.Graphics.Scene scene)
        {
        }

        private void LogShootingEvent(Fighter owner)
        {
            // Records "Shoot:" plus the template name, an aim-angle tag with the angle truncated
            // to an integer, and the equipped weapon index as the value.
            System.Text.StringBuilder sb = StringHelpers.BorrowStringBuilder();
            sb.Append("Shoot:");
            sb.Append(Template.Name);

            System.Text.StringBuilder meta2 = StringHelpers.BorrowStringBuilder("AimAngle:");
            StringHelpers.AppendInt(meta2, (int)owner.AimAngle);

            Inversion2D.AnalyticsSystem.RecordFighterEvent(10, owner, sb, (float)owner.Inventory.EquippedShootingWeaponIndex, meta2);
        }

        protected static Material DefaultGunMaterial = null;
        /// <summary>
        /// Creates the material on the first call and caches it in a static field, so guns of every
        /// weapon share one instance.
        /// </summary>
        protected static Material GetDefaultGunMaterial()
        {
            if (DefaultGunMaterial != null)
            {
                return DefaultGunMaterial;
            }
            DefaultGunMaterial = new Material();
            DefaultGunMaterial.Effect = "SpriteBatcher.fx";
            DefaultGunMaterial.Technique = "TransparentTechnique";

            return DefaultGunMaterial;
        }
    }
}
