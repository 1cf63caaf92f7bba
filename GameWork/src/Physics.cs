/*
 * Advances motion under constant acceleration by one time step, in 3D and 2D, either moving a
 * position in place or returning the displacement.
 */
using Microsoft.Xna.Framework;

namespace GameWork
{
	public static class Physics
	{
		/// <summary>
		/// Simulate with an acceleration across an arbitrary axis
		/// </summary>
		public static void ApplyAcceleration( Vector3 acceleration, float deltaTime, ref Vector3 velocity, ref Vector3 position )
		{
			// Displacement must use the velocity from before this step, so the velocity update
			// comes last: v=2, a=4, dt=0.5 gives 2*0.5 + 0.5*4*0.25 = 1.5, then v becomes 4.
			Vector3 deltaPos = velocity * deltaTime;
			deltaPos += acceleration * ( 0.5f * deltaTime * deltaTime );
			position += deltaPos;
			velocity += acceleration * deltaTime;
		}

		/// <summary>
		/// Updates only the velocity and returns the displacement for the caller to apply.
		/// </summary>
		public static Vector3 ApplyAcceleration( Vector3 acceleration, float deltaTime, ref Vector3 velocity )
		{
			Vector3 deltaPos = velocity * deltaTime;
			deltaPos += acceleration * ( 0.5f * deltaTime * deltaTime );
			velocity += acceleration * deltaTime;
			return deltaPos;
		}

		public static void ApplyAcceleration( Vector2 acceleration, float deltaTime, ref Vector2 velocity, ref Vector2 position )
		{
			Vector2 deltaPos = velocity * deltaTime;
			deltaPos += acceleration * ( 0.5f * deltaTime * deltaTime );
			position += deltaPos;
			velocity += acceleration * deltaTime;
		}

		public static Vector2 ApplyAcceleration( Vector2 acceleration, float deltaTime, ref Vector2 velocity )
		{
			Vector2 deltaPos = velocity * deltaTime;
			deltaPos += acceleration * ( 0.5f * deltaTime * deltaTime );
			velocity += acceleration * deltaTime;
			return deltaPos;
		}
	}
}
