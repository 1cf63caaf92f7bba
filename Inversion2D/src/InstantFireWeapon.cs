/*
 * Hitscan weapon. Each shot runs the base shot, then casts one line trace from the muzzle along
 * the weapon's right axis against fighters, the arena and the owner's collision layers. A
 * physics-object hit takes priority over an arena hit, and a fighter hit also receives a damage
 * event. Either kind of hit draws a red line from the muzzle to the hit point and spawns the
 * template's matching squib, while a miss draws and spawns nothing. The line material is one
 * static object, built on first use.
 */
using System;
using GameWork;
using GameWork.Graphics;
using GameWork.Geometry;
using GameWork.Streaming;
using Microsoft.Xna.Framework;
using Inversion2D.Physics;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
    public class InstantFireWeapon : ShootingWeapon
    {
        /// <summary>
        /// Stays null until GetLineMaterial first runs.
        /// </summary>
        protected static Material LineMaterial;

        public override ScriptableObject Shoot(Fighter owner, GameWorld world)
        {
            // The base shot's result is returned unchanged at the end.
            ScriptableObject shot = base.Shoot(owner, world);

            // Throws InvalidCastException if the template is not an InstantFireWeaponTemplate.
            InstantFireWeaponTemplate weap = (InstantFireWeaponTemplate)Template;

            Matrix owningFighterTransform = owner.GetShootingWeaponTransform(this);
            // The 2D muzzle offset gets z 0 and is moved into world space by the weapon transform.
            Vector3 traceStart = Vector3.Transform(new Vector3(Template.muzzleOffset, 0.0f), owningFighterTransform);
            // Trace runs along the weapon's right axis from the muzzle.
            Vector3 traceOffset = owningFighterTransform.Right * weap.TraceSize.X;

            LineSegment trace = new LineSegment( traceStart, traceStart + traceOffset );
            CollisionResult result = world.CollisionWorld.TraceLine( trace, CollisionQueryFlags.Fighters | CollisionQueryFlags.Arena | CollisionQueryFlags.PlayerFighters | owner.LayersToCollideAgainst, CollisionGroup, owner );

            // A new ID is drawn on every shot, even a miss, but only a fighter hit uses it.
            uint attackID = world.GetNextAttackID();

            // Only the first physics object hit is considered; a non-fighter still stops the trace
            // and shows its squib.
            bool bValid = (null != result.PhysObjectResult && false == result.PhysObjectResult[0].MeshResult.ConvexResult.BaseResult.IntersectTime.IsInvalid());
            // Read only when no physics object was hit.
            bool bWorldValid = false == result.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.IsInvalid();

            if (bValid)
            {
                if (result.PhysObjectResult[0].Obj.IsA(typeof(Fighter)))
                {
                    DamageEvent de = new DamageEvent();
                    de.Source = owner;
                    de.AttackID = attackID;
                    de.DamageDesc = weap.Damage;
                    de.DamageScale = 1.0f;
                    // The origin is the muzzle, not the hit point.
                    de.Origin = traceStart;

                    Fighter fighter = (Fighter)result.PhysObjectResult[0].Obj;
                    fighter.TryTakeDamage(ref de, world);
                }

                // IntersectTime.Min is a fraction of the trace; e.g. 0.25 on a 10-unit trace hits
                // 2.5 units out.
                Vector3 hitLocation = traceStart + traceOffset * result.PhysObjectResult[0].MeshResult.ConvexResult.BaseResult.IntersectTime.Min;

                DrawTraceLine(trace.Start, hitLocation, world);

                SpawnSquib( ref weap.HitEntitySquib, hitLocation, traceOffset, world );
            }
            else if (bWorldValid)
            {
                Vector3 hitLocation = traceStart + traceOffset * result.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min;

                DrawTraceLine(trace.Start, hitLocation, world);

                SpawnSquib( ref weap.HitWorldSquib, hitLocation, traceOffset, world );
            }

            // Runs on every path, hit or miss, after the last read of the result.
            result.Cleanup();

            return shot;
        }

        protected void SpawnSquib( ref SimpleSpriteAnimationTemplate template, Vector3 hitLocation, Vector3 traceVector, GameWorld world )
        {
            // A squib with no texture is skipped.
            if( null == template.Texture )
            { return; }

            // Z is dropped, so the squib lies in the XY plane at the hit point.
            Vector2 hit = new Vector2( hitLocation.X, hitLocation.Y );
            Vector2 trace = new Vector2( traceVector.X, traceVector.Y );
            // Squib is oriented along the trace in 2D.
            trace.Normalize();

            // Spawned on the Effect render layer with the template's size, passes, material,
            // texture, colour and duration.
            world.Scene.SpawnAnimatingSprite( hit, 
                template.Size, trace, 
                template.RenderPasses, 
                (uint)RenderLayers.Effect, template.Material, template.Texture, 
                template.Color, template.AnimationDuration, false, 1, 1 );
        }

        /// <summary>
        /// Draws one red segment as a two-vertex LineList, ignoring Z.
        /// </summary>
        protected void DrawTraceLine(Vector3 traceStart, Vector3 traceHit, GameWorld world)
        {
            Vector2 start = new Vector2(traceStart.X, traceStart.Y);
            Vector2 end = new Vector2(traceHit.X, traceHit.Y);

            world.GeometryBatcher.BeginBatch( GetLineMaterial(), null, PrimitiveType.LineList );
            world.GeometryBatcher.AddVertex( new GeometryBatcher2D.SimpleVertex( start, Color.Red, Vector2.Zero ) );
            world.GeometryBatcher.AddVertex( new GeometryBatcher2D.SimpleVertex( end, Color.Red, Vector2.Zero ) );
            world.GeometryBatcher.EndBatch();
        }

        /// <summary>
        /// Created once on first use and shared by all instances.
        /// </summary>
        protected static Material GetLineMaterial()
        {
            if (null != LineMaterial)
            { return LineMaterial; }

            // Effect and technique select untextured opaque drawing, matching the null texture
            // DrawTraceLine passes.
            LineMaterial = new Material();
            LineMaterial.Effect = "SpriteBatcher.fx";
            LineMaterial.Technique = "NoTextureOpaqueTechnique";
            return LineMaterial;
        }
    }

}
