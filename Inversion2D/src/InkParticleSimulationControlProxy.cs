/*
 * Ink splat particles extend the dust proxy. The constructor chooses render passes, sort order and
 * larger speed and size defaults, and in CPU mode allocates one particle struct per possible
 * particle. On the CPU path, UpdateCPUSimulation first turns queued spawn batches into particles
 * written over consecutive state rows that wrap around. It then integrates motion, damping and
 * collisions against the game's collision world. Propagate forces gravity to zero and copies the
 * ink settings to the render object. In CPU mode it also expands each live particle into four quad
 * vertices and sets the draw count. RemainingDrawTime is raised on each update and counts down
 * during simulation.
 */
using System;
using System.Linq;

using GameWork;
using GameWork.Graphics;

using Inversion2D.Physics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
    public class InkParticleSimulationControlProxy : Dust2DParticleSimulationControlProxy
    {
        /// <summary>
        /// X and Y are the lerp bounds for particle size.
        /// </summary>
        private Vector2 SizeRange = new Vector2(0.1f, 3);
        /// <summary>
        /// LifeLeft drains at 0.1 per second, so a lifespan of 0.15 lasts 1.5 seconds.
        /// </summary>
        private Vector2 LifespanRange = new Vector2(0.05f, 0.15f);

        //Particles below this size won't bounce off of objects
        private float MinBounceSize = 0.5f;
        /// <summary>
        /// On a bounce the reversed velocity is multiplied by this.
        /// </summary>
        private float Bounciness = 0.5f;     // lose this velocity factor when bounced
        /// <summary>
        /// The time in seconds for free-flying velocity to halve at full viscosity.
        /// </summary>
        private float ViscosityHalfLife = 0.1f;

        /// <summary>
        /// Counts down in simulation and is copied to the render object only in CPU mode.
        /// </summary>
        private float RemainingDrawTime;
        /// <summary>
        /// The state-texture row where the next splat starts; it wraps modulo the number of usable
        /// rows.
        /// </summary>
        private int NextSpawnRow;

        //CPU Simulation only
        private struct InkParticle
        {
            public Vector2 Position;
            public Vector2 Velocity;
            public float   Alpha;
            public float   Size;
            public float   LifeLeft;

            /// <summary>
            /// Set true after a step outside every collision mesh; it decides whether a collision
            /// stops the particle or bounces it.
            /// </summary>
            public bool HasBeenFree;
        }

        /// <summary>
        /// Allocated only in CPU mode, with MaxParticleCount entries.
        /// </summary>
        private InkParticle[] CpuParticles;

        public InkParticleSimulationControlProxy(bool bUseCPUSimulation, int particleCount, string initializationEffectName, 
                                                 string simEffectName, string drawingEffectName, string noiseTextureName, 
                                                 Scene scene, GameWorld world) 
            : base(bUseCPUSimulation, particleCount, initializationEffectName, simEffectName, drawingEffectName, 
                   noiseTextureName, scene, world)
        {
            this.RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.Simulation | RenderCamera.ERenderPass.Regular;
            if(bUseCPUSimulation)
            {
                // In CPU mode only the Simulation pass remains.
                this.RenderFlags.SupportedRenderPasses &= ~RenderCamera.ERenderPass.Regular;
            }
            this.RenderFlags.SortOrder = 8388607;

            // These replace the dust defaults set by the base constructor.
            this.VelocityFieldScale = 10.0f;
            this.BatchSpawnVelocityRange = new Vector2(5.0f, 40.0f);
            this.ParticleSize = 1.2f;

            if(bUseCPUSimulation)
            {
                // Sized to MaxParticleCount, although the loops only visit the first ParticleCount
                // entries.
                this.CpuParticles = new InkParticle[MaxParticleCount];
            }
        }

        public override ThreadedRenderObject CreateRenderObject()
        {
            return new InkParticleSimulation(this);
        }

        public override void Propagate(GameWork.Threading.IThreadedControlObject o)
        {
            // Zeroed before the base copy, so the render side gets no gravity and the CPU path at
            // SimulateCPUParticles also uses zero.
            this.GravityScale = 0.0f;

            base.Propagate(o);

            var particleSim = (InkParticleSimulation)o;

            particleSim.SizeRange         = this.SizeRange;
            particleSim.LifespanRange     = this.LifespanRange;
            particleSim.MinBounceSize     = this.MinBounceSize;
            particleSim.Bounciness        = this.Bounciness;
            particleSim.ViscosityHalfLife = this.ViscosityHalfLife;

            if(this.bCPUSimulation)
            {
                particleSim.RemainingDrawTime = this.RemainingDrawTime;
            }

            if(this.bCPUSimulation)
            {
                PropagateCPUParticles(particleSim);
            }
        }

        public override void UpdateCPUSimulation(float deltaTime)
        {
            // Spawning first lets new particles move in the same frame.
            ProcessSpawnBatchesOnCPU();
            SimulateCPUParticles(deltaTime);
        }

        /* For sake of simplicity, this paints a splat until it runs out of free rows in
           a cyclic fashion. */
        private void ProcessSpawnBatchesOnCPU()
        {
            int particlesPerRow, stateTextureRowCount;
            GpuParticleSimulation.ComputeTextureSizes(this.MaxParticleCount, out particlesPerRow, out stateTextureRowCount);

            // Usable whole rows: particlesPerRow 256 with ParticleCount 1000 gives 3. The wrap at
            // the end of each batch uses % cycleLength, so a count below one row divides by zero
            // and throws.
            int cycleLength = this.ParticleCount / particlesPerRow;

            //Remember to draw as long as the ink is in play
            this.RemainingDrawTime = Math.Max(this.RemainingDrawTime, this.LifespanRange.Y * 10.02f);

            // RemainingDrawTime was just raised to at least 1.503 s (0.15 × 10.02), enough for the
            // longest lifespan at 0.1 drain per second, even when no batches are queued.
            for(int batchIndex = 0; batchIndex < this.SpawnBatches.Count; ++batchIndex)
            {
                var batch = this.SpawnBatches[batchIndex];

                //Get number of rows to paint for this splat
                int rowsToPaint = batch.Count / particlesPerRow;
                
                //Compute range in state texture to paint
                float normalizedStartY = (float)this.NextSpawnRow / (float)stateTextureRowCount;
                float normalizedTextureHeight = rowsToPaint / (float)stateTextureRowCount;

                // The painted range must stay within the fraction of the texture that
                // ParticleCount covers.
                GameWork.Logger.Assert(normalizedStartY + normalizedTextureHeight - 0.00001f < this.ParticleCount / (float)this.MaxParticleCount,
                                       "Splatted particles past end of usable range");

                Vector4 randomSeedVector = new Vector4();
                randomSeedVector.X = (float)MiscMath.NonDeterministicRandDouble();
                randomSeedVector.Y = (float)MiscMath.NonDeterministicRandDouble();
                randomSeedVector.Z = (float)MiscMath.NonDeterministicRandDouble();
                randomSeedVector.W = (float)MiscMath.NonDeterministicRandDouble();

                // Extents X and Y are used as the minimum and maximum spawn radius.
                var splatDimensions = batch.Extents;

                int stateWriteStart = this.NextSpawnRow * particlesPerRow;
                int stateWriteEnd   = stateWriteStart + batch.Count;

                GameWork.Logger.Assert(stateWriteEnd <= this.ParticleCount, 
                                       "Particle CPU simulation wrote past end of valid vertex buffer region");

                for(int particle = stateWriteStart; particle < stateWriteEnd; ++particle)
                {
                    float rand4 = (float)MiscMath.NonDeterministicRandDouble();
                    float rand6 = (float)MiscMath.NonDeterministicRandDouble();
                    float rand7 = (float)MiscMath.NonDeterministicRandDouble();

                    // Z of the seed adds one shared angle offset for the whole batch on top of
                    // each particle's random angle.
                    float theta = (rand4 + randomSeedVector.Z) * 3.14159f * 2.0f;
                    var thetaVector = new Vector2((float)Math.Cos(theta), (float)Math.Sin(theta));

                    //Paint particles appropriately for each pixel in the splat
                    Vector2 particlePosition = thetaVector * MiscMath.Lerp(splatDimensions.X, splatDimensions.Y, rand7) +
                                               batch.Center;


                    // Radius and speed share rand7, so outer particles move faster: range (5,40)
                    // with rand7 0.5 gives speed 22.5.
                    float maxSpeed = MiscMath.Lerp(this.BatchSpawnVelocityRange.X,
                                                   this.BatchSpawnVelocityRange.Y,
                                                   rand7);

                    // The outer 15 percent get a second speed draw added, reaching up to 80 with
                    // the constructor's range.
                    if(rand7 > 0.85f)
                    {
                        maxSpeed += MiscMath.Lerp(this.BatchSpawnVelocityRange.X,
                                                  this.BatchSpawnVelocityRange.Y,
                                                  rand6);
                    }

                    Vector2 particleVelocity = thetaVector * maxSpeed;

                    //smaller radii get more size
                    float sizeInterp = 1.0f - rand7;

                    //smaller radii get shorter lifespan
                    float lifeInterp = rand7 * rand7;

                    // With rand7 0.5, size is 1.55 and lifespan 0.075; outer particles come out
                    // smaller and longer-lived.
                    float size     = MiscMath.Lerp(this.SizeRange.X,     this.SizeRange.Y,     sizeInterp);
                    float lifespan = MiscMath.Lerp(this.LifespanRange.X, this.LifespanRange.Y, lifeInterp);

                    this.CpuParticles[particle].Position = particlePosition;
                    this.CpuParticles[particle].Velocity = particleVelocity;
                    this.CpuParticles[particle].Size     = size;
                    this.CpuParticles[particle].LifeLeft = lifespan;
                    // Starting with HasBeenFree false means a large particle that spawns inside a
                    // mesh bounces back instead of sticking.
                    this.CpuParticles[particle].HasBeenFree = false;
                }

                // Cycle 3, current row 2 and 2 rows painted give next row 1.
                this.NextSpawnRow = (this.NextSpawnRow + rowsToPaint) % cycleLength;
            }

            //Clear the now-processed splat queue
            this.SpawnBatches.Count = 0;
        }

        private void SimulateCPUParticles(float deltaTime)
        {
            // Clamped so the countdown stops at zero.
            this.RemainingDrawTime = Math.Max(this.RemainingDrawTime - deltaTime, 0.0f);

            var   world = (GameWorld)this.World;
            var   collisionWorld = world.CollisionWorld;
            var   gravity = -GravityScale * new Vector2(0, 1);

            // derived from exponential decay solving for percentage of change to get 50% of at halflife
            // that is, solving for x: y * 0.5 = y * x^halflife. x is viscosity factor
            float viscosityFactor = (float)Math.Pow(0.5, MiscMath.Clamp(deltaTime / this.ViscosityHalfLife, 0.0f, 1.0f));

            // Viscosity example: deltaTime 0.05 and half-life 0.1 give 0.5^0.5 ≈ 0.707. The ratio
            // is clamped to 1, so damping never exceeds halving in one frame.
            for(int i = 0; i < ParticleCount; ++i)
            {
                var particle = CpuParticles[i];
                float rand = (float)MiscMath.NonDeterministicRandDouble();

                //Particle is dead!
                if(particle.LifeLeft <= 0)
                {
                    // Dead particles keep their stored state untouched and are skipped by
                    // PropagateCPUParticles.
                    continue;
                }

                // Kept so a bounce can return the particle to its previous position.
                var lastPos = particle.Position;

                particle.Velocity = particle.Velocity + gravity * deltaTime;
                particle.Position = particle.Position + particle.Velocity * deltaTime;
                // Alpha fades in over 0.2 seconds; LifeLeft is clamped to [0,1], so spawn
                // lifespans above 1 would be cut down.
                particle.Alpha    = MiscMath.Clamp(particle.Alpha + deltaTime * 5.0f, 0.0f, 1.0f);
                particle.LifeLeft = MiscMath.Clamp(particle.LifeLeft - deltaTime * 0.1f, 0.0f, 1.0f);

                // The point is tested at z = 0 against any mesh in the collision world.
                bool bCollidingWithRegularPhysics = collisionWorld.IsPointInsideAnyMesh(new Vector3(particle.Position, 0),
                                                                                        CollisionQueryFlags.Default, 0, null);

                if (bCollidingWithRegularPhysics)
                {
                    // A particle that was outside every mesh on its previous step, or is below
                    // MinBounceSize, stops dead. Otherwise it is reflected at Bounciness and moved
                    // back to lastPos.
                    if(particle.HasBeenFree || particle.Size < MinBounceSize)
                    {
                        particle.Velocity = Vector2.Zero;
                    }
                    else
                    {
                        particle.Velocity = -particle.Velocity * Bounciness;
                        particle.Position = lastPos;
                    }
                    particle.HasBeenFree = false;
                }
                else
                {
                    // Damping blends by size: size 0 uses (v+1)/2 and size 1 or more uses v. With
                    // v ≈ 0.707, small drops keep about 0.854 of their speed per frame and large
                    // ones 0.707.
                    particle.Velocity = particle.Velocity * (float)MiscMath.Lerp((viscosityFactor + 1.0f) * 0.5, viscosityFactor, 
                                                                                 MiscMath.Clamp(particle.Size,
                                                                                                (float)0.0,
                                                                                                (float)1.0));
                    particle.HasBeenFree = true;
                }

                //Reassign struct
                CpuParticles[i] = particle;
            }
        }

        /* Propagate to vertex buffer */
        private void PropagateCPUParticles(InkParticleSimulation sim)
        {
            // The buffer must hold four entries per live particle; dead ones are skipped, so live
            // quads are packed from the start.
            InkParticleSimulation.InkParticleCPUVertex[] userVertexBuffer = sim.UserVertexBuffer;

            int vertex = 0;

            for(int i = 0; i < ParticleCount; ++i)
            {
                var particle = this.CpuParticles[i];

                if(particle.LifeLeft <= 0)
                {
                    continue;
                }

                userVertexBuffer[vertex].Center   = particle.Position;
                // Corners are written in the order (-1,1), (-1,-1), (1,-1), (1,1).
                userVertexBuffer[vertex].Offset   = new Vector2(-1, 1);
                userVertexBuffer[vertex].Size     = particle.Size;
                userVertexBuffer[vertex].Alpha    = particle.Alpha;
                userVertexBuffer[vertex].LifeLeft = particle.LifeLeft;
                ++vertex;

                userVertexBuffer[vertex].Center   = particle.Position;
                userVertexBuffer[vertex].Offset   = new Vector2(-1, -1);
                userVertexBuffer[vertex].Size     = particle.Size;
                userVertexBuffer[vertex].Alpha    = particle.Alpha;
                userVertexBuffer[vertex].LifeLeft = particle.LifeLeft;
                ++vertex;

                userVertexBuffer[vertex].Center   = particle.Position;
                userVertexBuffer[vertex].Offset   = new Vector2(1, -1);
                userVertexBuffer[vertex].Size     = particle.Size;
                userVertexBuffer[vertex].Alpha    = particle.Alpha;
                userVertexBuffer[vertex].LifeLeft = particle.LifeLeft;
                ++vertex;

                userVertexBuffer[vertex].Center   = particle.Position;
                userVertexBuffer[vertex].Offset   = new Vector2(1, 1);
                userVertexBuffer[vertex].Size     = particle.Size;
                userVertexBuffer[vertex].Alpha    = particle.Alpha;
                userVertexBuffer[vertex].LifeLeft = particle.LifeLeft;
                ++vertex;
            }

            // Four vertices per particle, so this is the number of live particles written.
            sim.CPUDrawCount = vertex / 4;
        }

    }

}//namespace Inversion2D
