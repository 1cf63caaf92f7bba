using System;
using GameWork.Graphics;
using GameWork.Collision;

using Microsoft.Xna.Framework;

using Inversion2D;
using GameWork.Graphics;

namespace Inversion2D.Physics
{
    public static class PhysicsHelpers
    {
        /// <summary>
        /// This helper returns the factor by which the current velocity should be scaled to apply friction.  It is
        /// a helper function for figuring out how to calclulate the stopping distance, velocity, and time that an object
        /// will turn and stop.
        /// </summary>
        /// <param name="massRelativeNormalForce">massRelativeNormalForce is the resulting normal force of gravity on the object relative to its mass.</param>
        /// <param name="halfLife">halfLife is the time in seconds until the object on a ramp will stop when there is no other force.</param>
        /// <param name="deltaTime">deltaTime is the timestep of the simulation.  This value effects the stopping time and speed, and helps determine how rapidly an object will accelerate.</param>
        /// <returns>Returns a factor that the velocity should be multiplied by.</returns>
        static public float GetFrictionCoefficent(float massRelativeNormalForce, float halfLife, float deltaTime)
        {
            // Dividing by the normal force shortens the half-life as the force grows; a zero force
            // makes this infinite, giving a factor of 1.
            float numTimeStepsToStop = halfLife / massRelativeNormalForce;
            // Halves velocity once per effective half-life, e.g. deltaTime equal to it gives 0.5,
            // so the decay is independent of frame rate.
            float velocityModifier = (float)Math.Pow( 0.5, deltaTime / numTimeStepsToStop );

            return velocityModifier;
        }
    }
}
