/*
 * Control-side proxy for a particle simulation that renders only in the simulation pass. It holds
 * emitter settings, a reset request and a queue of spawn batches that are filled on the control
 * side. Propagate copies the particle count to the GpuParticleSimulation made by
 * CreateRenderObject, resets that simulation once when asked, and hands over the queued spawn
 * batches. Update only runs the subclass's CPU simulation when CPU simulation was chosen at
 * construction.
 */
using System;
using GameWork.Threading;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GameWork.Graphics
{
    public abstract class GpuParticleSimulationControlProxy : RenderControlProxy
    {
        // properties for emitter settings
        private Int32 _ParticleCount;
        public Int32 ParticleCount
        {
            get
            {
                return _ParticleCount;
            }

            set
            {
                // Values above the capacity fixed at construction are ignored and the old count
                // stays; with a maximum of 1000, setting 1500 leaves the count unchanged.
                if (value <= MaxParticleCount)
                {
                    _ParticleCount = value;
                }
            }
        }

        public String InitializationEffectName
        {
            get;
            private set;
        }

        public String SimulationEffectName
        {
            get;
            private set;
        }

        public String DrawingEffectName
        {
            get;
            private set;
        }

        public String NoiseTextureName
        {
            get;
            private set;
        }

        public readonly Int32 DataSetCount;

        public readonly Boolean bCPUSimulation;

        // physical limits for gpu arrays
        public readonly Int32 MaxParticleCount;

        // run-time emitting state
        public Boolean bNeedsReset;

        public DynamicArray<GpuParticleSimulation.SpawnBatch> SpawnBatches = new DynamicArray<GpuParticleSimulation.SpawnBatch>(32);
        protected Object World;

        public GpuParticleSimulationControlProxy(Boolean bUseCPUSimulation,
            Int32 particleCount,
            String initializationEffectName,
            String simEffectName, 
            String drawingEffectName, 
            String noiseTextureName,
            Int32 numDataSets,
            Scene scene,
            Object world)
            : base(scene)
        {
            bCPUSimulation = bUseCPUSimulation;

            // MaxParticleCount must be set before ParticleCount because the setter compares
            // against it. While the readonly field is still zero, any positive count would be
            // rejected.
            MaxParticleCount = particleCount;
            ParticleCount = particleCount;

            DataSetCount = numDataSets;

            InitializationEffectName = initializationEffectName;
            SimulationEffectName = simEffectName;
            DrawingEffectName = drawingEffectName;
            NoiseTextureName = noiseTextureName;

            World = world;

            // Clears the Regular pass and adds Simulation, so this object takes part only in the
            // simulation pass.
            RenderFlags.SupportedRenderPasses &= ~RenderCamera.ERenderPass.Regular;
            RenderFlags.SupportedRenderPasses |= RenderCamera.ERenderPass.Simulation;
        }

        public void Update(float deltaTime)
        {
            if (bCPUSimulation)
            {
                UpdateCPUSimulation(deltaTime);
            }
        }

        public abstract void UpdateCPUSimulation(float deltaTime);

        public override GameWork.Graphics.ThreadedRenderObject CreateRenderObject()
        {
            return new GpuParticleSimulation(this);
        }

        public override void Propagate(IThreadedControlObject o)
        {
            base.Propagate(o);

            GpuParticleSimulation threaded = (GpuParticleSimulation)o;

            threaded.ParticleCount = ParticleCount;

            if (bNeedsReset)
            {
                threaded.ResetSimulation();
                // The request is consumed, so each set of bNeedsReset causes exactly one reset on
                // the render object.
                bNeedsReset = false;
            }

            // swap queues instad of copy.
            DynamicArray<GpuParticleSimulation.SpawnBatch> tmp = threaded.SpawnBatches;
            threaded.SpawnBatches = SpawnBatches;
            SpawnBatches = tmp;
            // The array taken over from the render object becomes the new local queue, and setting
            // Count to zero drops its old batches so new spawns start from empty.
            SpawnBatches.Count = 0;
        }
    }
}
