/*
 * A GPU dust particle effect is split into two objects. The control proxy holds the tunable
 * colors, velocity ranges, size, gravity, velocity-field and respawn settings, creates the
 * render-side simulation and copies those settings onto it in Propagate. The proxy rejects CPU
 * simulation. The render-side class hands the settings to shader effects: a spawn box around the
 * camera origin, per-batch spawn data, simulation inputs and drawing inputs. The simulation inputs
 * include gravity taken from the view matrix, a matrix that undoes view rotation since the last
 * frame, a drifting noise offset and a respawn threshold. It keeps the previous view rotation
 * between simulation calls and reads the particle state from the A or B textures according to the
 * ping-pong flag.
 */
using System;

using GameWork.Graphics;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
public class Dust2DParticleSimulationControlProxy : GpuParticleSimulationControlProxy
{
    /// <summary>
    /// RGBA components in the 0..1 range; the last component is alpha.
    /// </summary>
    public Vector4 RegularParticleColor = new Vector4(0.8235294f, 0.7058824f, 0.54901963f, 0.6f);
    public Vector4 InversionParticleColor = new Vector4(1.0f);
    /// <summary>
    /// Sent as SpawnVelocityRange for per-batch spawns, while RespawnVelocityRange is sent for the
    /// general spawn box.
    /// </summary>
    public Vector2 BatchSpawnVelocityRange = new Vector2(5.0f, 10.0f);
    public Vector2 RespawnVelocityRange = new Vector2(1.0f, 1.0f);
    public float ParticleSize = 0.12f;
    public float GravityScale = 6.0f;
    public float VelocityFieldScale = 60.0f;
    /// <summary>
    /// Sent to the simulation as RespawnThreshold = 1 - RespawnFraction, so 0.01 becomes 0.99.
    /// </summary>
    public float RespawnFraction = 0.01f;

    /// <summary>
    /// The simulation's StateTextureCount is handed to the base so it allocates matching particle
    /// state textures.
    /// </summary>
    public Dust2DParticleSimulationControlProxy(bool bUseCPUSimulation, int particleCount, string initializationEffectName, 
                                                string simEffectName, string drawingEffectName, string noiseTextureName, 
                                                Scene scene, GameWorld world) 
        : base(bUseCPUSimulation, particleCount, initializationEffectName, simEffectName, drawingEffectName,
               noiseTextureName, Dust2DParticleSimulation.StateTextureCount, scene, world)
    {
    }

    public override ThreadedRenderObject CreateRenderObject()
    {
        return new Dust2DParticleSimulation(this);
    }

    /// <summary>
    /// The base copy runs first; the cast throws InvalidCastException unless o is a
    /// Dust2DParticleSimulation.
    /// </summary>
    public override void Propagate(GameWork.Threading.IThreadedControlObject o)
    {
        base.Propagate(o);

        Dust2DParticleSimulation particleSim = (Dust2DParticleSimulation)o;

        particleSim.RegularParticleColor = RegularParticleColor;
        particleSim.InversionParticleColor = InversionParticleColor;
        particleSim.RespawnVelocityRange = RespawnVelocityRange;
        particleSim.BatchSpawnVelocityRange = BatchSpawnVelocityRange;
        particleSim.ParticleSize = ParticleSize;
        particleSim.GravityScale = GravityScale;
        particleSim.VelocityFieldScale = VelocityFieldScale;
        particleSim.RespawnFraction = RespawnFraction;
    }

    /// <summary>
    /// Any call throws; the ink proxy overrides this to provide a CPU path.
    /// </summary>
    public override void UpdateCPUSimulation(float deltaTime)
    {
        throw new NotImplementedException("Dust2DParticleSimulation does not support CPU simulation");
    }
}

public class Dust2DParticleSimulation : GpuParticleSimulation
{
    private const string StateTextureParamName1 = "ParticleStateTexture1";

    public const int StateTextureCount = 2;

    /// <summary>
    /// Holds the inverse of last frame's rotation-only view matrix; it starts as identity, so on
    /// the first frame the delta equals the current rotation.
    /// </summary>
    private Matrix PreviousViewRotationInverse;
    /// <summary>
    /// Rewritten on every simulation frame as Transform times the game view-projection matrix.
    /// </summary>
    private Matrix PreviousWorldViewProjection;

    public Vector4 RegularParticleColor;
    public Vector4 InversionParticleColor;
    public Vector2 BatchSpawnVelocityRange;
    public Vector2 RespawnVelocityRange;
    public float GravityScale;
    public float VelocityFieldScale;
    public float RespawnFraction;
    public float ParticleSize;

    public Dust2DParticleSimulation(RenderControlProxy proxy)
        : base(proxy)
    {
        PreviousViewRotationInverse = Matrix.Identity;
        PreviousWorldViewProjection = Matrix.Identity;
    }

    public override void Destroy()
    {
        base.Destroy();
    }

    public override void OnGraphicsDeviceLost(object sender, EventArgs args)
    {
        base.OnGraphicsDeviceLost(sender, args);
    }

    public override void OnGraphicsDeviceRestored(object sender, EventArgs args)
    {
        base.OnGraphicsDeviceRestored(sender, args);
    }

    protected override void SetParticleSpawnParameters(GameWork.Graphics.RenderSettings settings, Effect effect)
    {
        base.SetParticleSpawnParameters(settings, effect);

        // The spawn area is a fixed 75 by 75 world-unit square tied to the camera origin.
        var worldSize = new Vector2(75.0f, 75.0f);
        // Y scales by the fraction of particles in use. If ParticleCount is half of
        // MaxParticleCount, cellSize is (75,150) and the center moves up by 37.5. At full count,
        // cellSize equals worldSize and the center is the camera origin.
        var effectiveSize = new Vector2(1.0f, ParticleCount / (float)MaxParticleCount);
        var cellSize = worldSize / effectiveSize;
        var origin = settings.Camera.Data.GetOrigin();

        var center = new Vector2(origin.X, origin.Y) - (worldSize - cellSize) * 0.5f;

        // SetSpawnBox turns this center into the box's minimum corner before sending it.
        SetSpawnBox(effect, center, cellSize);

        // The general respawn velocity; per-batch calls replace it with BatchSpawnVelocityRange.
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "SpawnVelocityRange", RespawnVelocityRange);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "CollisionTexture", settings.Camera.CollisionRenderTarget.Resource);
    }

    /// <summary>
    /// Runs per spawn batch and sends batch.Center as SpawnOrigin directly, not converted to a
    /// minimum corner as SetSpawnBox does. Parameter0's XY is passed as the spawn up vector.
    /// </summary>
    protected override void SetPerBatchSpawnParameters(Effect effect, ref GpuParticleSimulation.SpawnBatch batch)
    {
        base.SetPerBatchSpawnParameters(effect, ref batch);

        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "SpawnOrigin", batch.Center);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "SpawnPositionRange", batch.Extents);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "SpawnVelocityRange", BatchSpawnVelocityRange);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "SpawnUpVector", new Vector2(batch.Parameter0.X, batch.Parameter0.Y));
    }

    protected void SetSpawnBox(Effect effect, Vector2 center, Vector2 spawnBoxSize)
    {
        // Center (0,0) with size (75,75) gives origin (-37.5,-37.5) and range 75.
        var halfSize = 0.5f * spawnBoxSize;
        var bmin = new Vector2(center.X, center.Y) - halfSize;

        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "SpawnOrigin", bmin);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "SpawnPositionRange", spawnBoxSize);
    }

    protected override void SetParticleInitParameters(GameWork.Graphics.RenderSettings settings, Effect effect)
    {
        base.SetParticleInitParameters(settings, effect);

        // The initialization pass spawns with percentage 1.0.
        var spawnPercentage = 1.0f;
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(effect, "SpawnPercentage", spawnPercentage);
    }

    protected override void SetSimulationEffectParameters(Effect simEffect, GameWork.Graphics.RenderSettings settings)
    {
        base.SetSimulationEffectParameters(simEffect, settings);

        // This runs after the base call, so values set here override any same-named parameters the
        // base set.
        this.SetEffectParameters(simEffect, settings);

        // Game time ticks are in units of 100ns; convert them to seconds
        var deltaSeconds = (float)(settings.CurrentTime.ElapsedGameTime.Ticks / 1e7f);
        // The total game time drives the noise drift below.
        var gameTimeSec  = (float)(settings.CurrentTime.TotalGameTime.Ticks / 1e7f);

        // Gravity points opposite the view's up column, so identity view with GravityScale 6 gives
        // (0,-6): dust falls toward the bottom of the screen.
        var g = -GravityScale * new Vector2(settings.GameViewMatrix.M12, settings.GameViewMatrix.M22);

        //Get view matrix without translation component on active axes
        var currentViewRotationInverse = settings.GameViewMatrix;
        // Clearing translation leaves the rotation only, despite the variable name; its inverse is
        // what is stored for the next frame.
        currentViewRotationInverse.Translation = default(Vector3);
        var invertedViewRotation = Matrix.Invert(currentViewRotationInverse);

        //Get transformation to transform previous frame's inverse view into current frame's view
        var viewRotationDelta = currentViewRotationInverse * this.PreviousViewRotationInverse;
        var inverseRotationDelta = Matrix.Invert(viewRotationDelta);

        // Wrapping the inverse delta in opposite translations makes it pivot about the negated
        // view translation instead of the world origin.
        var translationInverse = Matrix.CreateTranslation(settings.GameViewMatrix.Translation) * 
                                 inverseRotationDelta * 
                                 Matrix.CreateTranslation(-settings.GameViewMatrix.Translation);

        // This must follow the delta computation, which still needs last frame's value.
        this.PreviousViewRotationInverse = invertedViewRotation;
        this.PreviousWorldViewProjection = this.Transform * settings.GameViewProjectionMatrix;

        // The ping-pong flag chooses which state set the simulation reads; drawing reads the
        // opposite set.
        var stateTexture1 = this.bStatePingPong ? this.ParticleStateB[1] : this.ParticleStateA[1];

        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "ParticleStateTexture1", stateTexture1);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "CollisionTexture", settings.Camera.CollisionRenderTarget.Resource);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "ViewRotationReversal", translationInverse);

        // This is set through the Parameters collection directly rather than through the helper.
        simEffect.Parameters["DeltaTime"].SetValue(deltaSeconds);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "Gravity", new Vector2(g.X, g.Y));
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "VelocityFieldScale", VelocityFieldScale);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "Bounciness", 0.025f);

        var noiseTexture = GraphicsResourceManager<Texture2D>.Get(NoiseTextureName);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "NoiseTexture", noiseTexture);
        // The noise lookup drifts by 0.01 UV per second of game time, reaching 1.0 after 100
        // seconds.
        var curlOffset = gameTimeSec * 0.01f;
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "NoiseUVffset", new Vector2(curlOffset, curlOffset));
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect, "VelocityNoiseScale", 0.02f);

        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(simEffect,"RespawnThreshold", 1.0f - this.RespawnFraction);

        // Spawn box, velocity and collision inputs are also set on the simulation effect so
        // respawning particles use them.
        SetParticleSpawnParameters(settings, simEffect);
    }

    protected override void SetDrawingEffectParameters(GameWork.Graphics.RenderSettings settings, Effect drawingEffect)
    {
        base.SetDrawingEffectParameters(settings, drawingEffect);

        // The GPU state textures are only bound when the simulation runs on the GPU.
        if(!bCPUSimulation)
        {
            // This is the reverse of the simulation's pick.
            Texture2D stateTexture2 = bStatePingPong ? ParticleStateA[1] : ParticleStateB[1];

            drawingEffect.Parameters[StateTextureParamName1].SetValue(stateTexture2);
        }

        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(drawingEffect, "ParticleSize", this.ParticleSize);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(drawingEffect, "RegularParticleColor", this.RegularParticleColor);
        GameWork.Graphics.GraphicsHelpers.SetEffectParameter(drawingEffect, "InversionParticleColor", this.InversionParticleColor);
    }
}

}//namespace Inversion2D
