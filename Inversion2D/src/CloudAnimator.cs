/*
 * Moves the arena's authored cloud sprites across the sky each frame and keeps the view filled by
 * recycling clouds that have left the camera or by spawning copies of them. Init must run first.
 * It gives each authored cloud a random velocity, records the Y span of every layer that holds
 * clouds, and derives the average spacing used to time spawns. UpdateClouds then spawns, animates
 * and culls, in that order. CloudVelocities is shared by every step: it holds the authored clouds'
 * velocities first, then one entry per dynamically spawned cloud, in the same order as
 * DynamicallySpawnedClouds.
 */
using System;
using System.Collections.Generic;
using GameWork;
using GameWork.Graphics;
using Microsoft.Xna.Framework;

namespace Inversion2D {
	public class CloudAnimator {
		public Vector2		CloudDriftRate;
		/// <summary>
		/// Indexed by authored cloud index, then by clouds.Count plus the dynamic cloud index.
		/// Every add to or remove from either cloud list has to be mirrored here.
		/// </summary>
		private DynamicArray<Vector2> CloudVelocities = new DynamicArray<Vector2>(50);

		public Vector2		CloudVelocityMin;
		public Vector2		CloudVelocityMax;
		public int			ReserveCloudCount = 10;

		private bool		bInitialized = false;
		/// <summary>
		/// Counts down by frame time, and a spawn happens at zero or below, so the first update
		/// spawns immediately.
		/// </summary>
		private float		TimeUntilNextCloudSpawn = 0f;
		/// <summary>
		/// In world units along X. Init replaces this default with the camera width divided by the
		/// authored cloud count.
		/// </summary>
		private float			AvgDistanceBetweenClouds = 10f;

		private DynamicArray<GameSprite> DynamicallySpawnedClouds = new DynamicArray<GameSprite>(30);
		/// <summary>
		/// Per layer index, X holds the lowest authored cloud Y and Y holds the highest. Spawned
		/// clouds pick a height in this range.
		/// </summary>
		private DynamicArray<Vector2> LayerMinMaxYCoordinates = new DynamicArray<Vector2>(16);
		/// <summary>
		/// Holds one entry per authored cloud, so a random pick favors layers with more clouds and
		/// never picks a layer without any.
		/// </summary>
		private DynamicArray<uint> CloudLayers = new DynamicArray<uint>(30);

		public void Init(GameWorld world) {
			if (bInitialized) {
				return;
			}

			CloudDriftRate = world.TheArena.Properties.CloudDriftRate;
			CloudVelocityMin = world.TheArena.Properties.CloudVelocityMin;
			CloudVelocityMax = world.TheArena.Properties.CloudVelocityMax;

			DynamicArray<GameSprite> clouds = world.TheArena.CloudSprites;
			// Returning here leaves bInitialized false, so a later call tries again.
			if (clouds == null) {
				return;
			}

			CloudVelocities.Count = clouds.Count + DynamicallySpawnedClouds.Count;

			// Get the min and max height for each layer. Clouds that spawn should only spawn onto layers that they were authored to spawn on.
			LayerMinMaxYCoordinates.Count = world.TheArena.Layers.Layers.Count;
			for (int layerIndex = 0; layerIndex < LayerMinMaxYCoordinates.Count; ++layerIndex) {
				// Starting at (MaxValue, MinValue) lets the first cloud on a layer set both bounds
				// through Min and Max.
				LayerMinMaxYCoordinates[layerIndex] = new Vector2(float.MaxValue, float.MinValue);
			}

			this.CloudLayers.Capacity = clouds.Count;
			for (int cloudIndex = 0; cloudIndex < clouds.Count; ++cloudIndex) {
				GameSprite cloud = clouds[cloudIndex];

				this.CloudLayers.Add(cloud.Layer);

				this.CloudVelocities[cloudIndex] = this.ComputeRandomCloudVelocity();

				int layerIdx = (int)cloud.Layer;
				LayerMinMaxYCoordinates.Data[layerIdx].X = Math.Min(LayerMinMaxYCoordinates[layerIdx].X, cloud.Location.Y);
				LayerMinMaxYCoordinates.Data[layerIdx].Y = Math.Max(LayerMinMaxYCoordinates[layerIdx].Y, cloud.Location.Y);
			}

			// Compute the average distance between clouds. It's used during spawning
			BoundingBox bounds = ComputeCameraBounds(world);
			// Example: a camera 40 units wide with 4 clouds gives a spacing of 10. With a single
			// cloud the whole width is used.
			if (clouds.Count > 1) {
				this.AvgDistanceBetweenClouds = Math.Max(bounds.Max.X - bounds.Min.X, 1f) / clouds.Count;
			} else {
				this.AvgDistanceBetweenClouds = bounds.Max.X - bounds.Min.X;
			}
			this.bInitialized = true;
		}

		private Vector2 ComputeRandomCloudVelocity() {
			Vector2 velocity = Vector2.Lerp(this.CloudVelocityMin, this.CloudVelocityMax, (float)MiscMath.NonDeterministicRandomNumberGenerator.NextDouble());
			return velocity;
		}

		public void UpdateClouds(GameWorld world, float deltaTime) {
			DynamicArray<ArenaLayerDesc> layers = world.TheArena.Layers.Layers;
			DynamicArray<GameSprite> clouds = world.TheArena.CloudSprites;
			// Returning on an empty list also keeps SpawnCloud from taking a modulo or random
			// index over zero clouds.
			if (clouds == null || clouds.Count == 0) {
				return;
			}

			BoundingBox cameraBounds = ComputeCameraBounds(world);

			this.SpawnClouds(world, deltaTime, cameraBounds, clouds);
			this.AnimateClouds(deltaTime, cameraBounds, layers, clouds, 0);
			this.AnimateClouds(deltaTime, cameraBounds, layers, this.DynamicallySpawnedClouds, clouds.Count);
			// Culling after animating removes clouds that just moved out of view in the same
			// frame.
			this.KillClouds(world, deltaTime, cameraBounds, clouds);
		}

		private static BoundingBox ComputeCameraBounds(GameWorld world) {
			CameraControlProxy camera = world.Scene.GetCameraControlProxy(0);

			// I have to compute the matrices manually since we are not guaranteed to be within a render pass.
			Matrix view = camera.Data.GetViewMatrix();
			// A fixed 1280x720 viewport sets the aspect ratio, so the bounds follow it rather than
			// the real window size.
			Matrix proj = camera.Data.ComputeProjectionMatrix(new Vector2(1280f, 720f));
			Matrix fullXform = view * proj;

			Matrix invViewProj = Matrix.Invert(fullXform);
			// Unprojecting opposite corners of normalized device space at depth zero gives the
			// visible rectangle's corners in world space.
			Vector3 a = Vector3.Transform(new Vector3(-1, -1, 0), invViewProj);
			Vector3 b = Vector3.Transform(new Vector3(1, 1, 0), invViewProj);

			// Non-ortho projection matrices behave non-linearly.
			if (!camera.Data.bOrthoProjection) {
				// For perspective cameras, X and Y of both corners are scaled by the camera
				// distance taken from the view translation's Z.
				float z = Math.Abs(camera.Data.ViewMatrix.Translation.Z);
				a.X *= z;
				a.Y *= z;
				b.X *= z;
				b.Y *= z;
			}

			BoundingBox cameraBounds = new BoundingBox(Vector3.Min(a, b), Vector3.Max(a, b));
			return cameraBounds;
		}

		private void AnimateClouds(float deltaTime, BoundingBox cameraBounds, DynamicArray<ArenaLayerDesc> layers, DynamicArray<GameSprite> clouds, int velocityOffset) {
			for (int cloudIndex = 0; cloudIndex < clouds.Count; ++cloudIndex) {
				GameSprite cloud = clouds[cloudIndex];
				int velocityIndex = velocityOffset + cloudIndex;
				// Dividing by the layer distance, clamped to at least 1, makes far layers scroll
				// slower. Example: a velocity of (2, 0), a distance of 4 and a 0.5 s frame move
				// the cloud 0.25 units in X.
				cloud.Location += this.CloudVelocities[velocityIndex] * (deltaTime / Math.Max(layers[(int)cloud.Layer].Distance, 1f));

				Vector2 randomVector = new Vector2((float)(MiscMath.NonDeterministicRandomNumberGenerator.NextDouble() * 2 - 1), (float)(MiscMath.NonDeterministicRandomNumberGenerator.NextDouble() * 2 - 1));
				// Each component drifts by up to CloudDriftRate per second in either direction,
				// and the clamp below keeps the velocity inside the min and max box.
				Vector2 driftAmount = this.CloudDriftRate * randomVector * deltaTime;

				Vector2 newVelocity = this.CloudVelocities[velocityIndex] + driftAmount;
				newVelocity = Vector2.Max(newVelocity, this.CloudVelocityMin);
				newVelocity = Vector2.Min(newVelocity, this.CloudVelocityMax);

				this.CloudVelocities.Data[velocityIndex] = newVelocity;
			}
		}

		private void KillClouds(GameWorld world, float deltaTime, BoundingBox cameraBounds, DynamicArray<GameSprite> baseClouds) {
			BoundingBox cameraBounds2d = cameraBounds;
			// Flattening Z to zero makes the intersection test compare only X and Y, matching
			// cloud boxes built at Z zero.
			cameraBounds2d.Min.Z = cameraBounds2d.Max.Z = 0f;

			for (int cloudIndex = 0; cloudIndex < this.DynamicallySpawnedClouds.Count; ++cloudIndex) {
				GameSprite cloud = this.DynamicallySpawnedClouds[cloudIndex];

				BoundingBox cloudBounds = new BoundingBox(new Vector3(cloud.Location - cloud.Size * 0.5f, 0), new Vector3(cloud.Location + cloud.Size * 0.5f, 0));
				// Only dynamically spawned clouds are culled. Authored clouds stay and are
				// recycled by SpawnCloud instead.
				if (!cameraBounds2d.Intersects(cloudBounds)) {
					// Don't have to update velocities since the kill removal swaps them (like the clouds).
					world.Scene.StopAnimatingSprite(cloud);
					this.DynamicallySpawnedClouds.Remove(cloudIndex);

					// The velocity is removed at the matching offset past the authored clouds so
					// both lists stay paired.
					int index = baseClouds.Count + cloudIndex;
					this.CloudVelocities.Remove(index);
				}
			}
		}

		private void SpawnClouds(GameWorld world, float deltaTime, BoundingBox cameraBounds, DynamicArray<GameSprite> baseClouds) {
			this.TimeUntilNextCloudSpawn -= deltaTime;

			if (this.TimeUntilNextCloudSpawn <= 0f) {
				GameSprite theSpawnedCloud = this.SpawnCloud(world, baseClouds, cameraBounds);
				// Adding the delay instead of assigning it carries any overshoot over. Example: a
				// timer at -0.05 and a delay of 2 leave 1.95.
				this.TimeUntilNextCloudSpawn += this.ChooseNextCloudSpawnDelay(world, theSpawnedCloud, this.CloudVelocities.Last());
			}
		}

		private float ChooseNextCloudSpawnDelay(GameWorld world, GameSprite lastSpawnedCloud, Vector2 velocity) {
			DynamicArray<ArenaLayerDesc> layers = world.TheArena.Layers.Layers;

			// Dot product against vector (1, 0) cancels out.
			float relativeVelocity = velocity.X / Math.Max(layers[(int)lastSpawnedCloud.Layer].Distance, 1f);
			// Example: a spacing of 10, an X velocity of 2 and a layer distance of 4 give a
			// relative speed of 0.5 and a 20 second wait, which the next line spreads to between
			// 12 and 28 seconds.
			float returnValue = Math.Abs(this.AvgDistanceBetweenClouds / relativeVelocity);

			returnValue = (float)MiscMath.NonDeterministicRandDouble(returnValue * .6f, returnValue * 1.4f);	// This adjusts the average wait time to be between 0.6 and 1.4 fold of the average.
			return returnValue;
		}

		// This function searches for a cloud that fits in the view area. If none exist, a new one will be spawned according to cloud rules.
		private GameSprite SpawnCloud(GameWorld world, DynamicArray<GameSprite> baseClouds, BoundingBox cameraBounds) {
			GameSprite validCloudToSpawn = null;
			int cloudIndex = -1;

			BoundingBox cloudBounds;
			BoundingBox cameraBounds2d = cameraBounds;
			cameraBounds2d.Min.Z = cameraBounds2d.Max.Z = 0f;

			// Starting at a random index and wrapping with the modulo keeps the same authored
			// cloud from always being checked first.
			int firstIndex = MiscMath.NonDeterministicRand(baseClouds.Count);
			for (int offsetIndex = 0; offsetIndex < baseClouds.Count; ++offsetIndex) {
				int index = (firstIndex + offsetIndex) % baseClouds.Count;
				GameSprite cloud = baseClouds[index];
				cloudBounds = new BoundingBox(new Vector3(cloud.Location - cloud.Size * 0.5f, 0), new Vector3(cloud.Location + cloud.Size * 0.5f, 0));

				// A cloud can be respawned when it's not visible to the camera and is currently within bounds along its velocity direction.
				if (!cameraBounds2d.Intersects(cloudBounds)) {
					float maxX = cameraBounds2d.Max.X;
					float minX = cameraBounds2d.Min.X;

					// A cloud qualifies only after it has passed the edge it is moving toward, so
					// clouds still drifting into view are left alone.
					if ((cloud.Location.X > maxX && this.CloudVelocities[index].X > 0 )||
						(cloud.Location.X < minX && this.CloudVelocities[index].X < 0)) {
					validCloudToSpawn = cloud;
					cloudIndex = index;
					break;
					}
				}
			}

			// None exist, spawn a new one only if all clouds are currently unusable.
			if (validCloudToSpawn == null) {
				// The new velocity slot is the current end of CloudVelocities, which the count
				// increment below creates.
				cloudIndex = this.CloudVelocities.Count; // Store for reference after the loop.
				GameSprite baseCloud = baseClouds[MiscMath.NonDeterministicRand(baseClouds.Count)];
				// The copy takes the look of a random authored cloud. Its location, layer and
				// velocity are set after this block.
				validCloudToSpawn = (GameSprite)world.Scene.SpawnAnimatingSprite(
					new Vector2(),
					baseCloud.Size,
					baseCloud.XAxis,
					baseCloud.RenderPasses,
					baseCloud.Layer,
					baseCloud.Material,
					baseCloud.TextureName,
					baseCloud.Color,
					1.0f / baseCloud.AnimationRate,
					baseCloud.bLooping,
					1,
					1);

				this.DynamicallySpawnedClouds.Add(validCloudToSpawn);
				++this.CloudVelocities.Count;
			}

			//Update the velocities and push the cloud towards its velocity direction.
			Vector2 newVelocity = this.ComputeRandomCloudVelocity();
			this.CloudVelocities[cloudIndex] = newVelocity;

			float halfSpriteWidth =	validCloudToSpawn.Size.X * 0.5f;
			// Math.Sign of zero counts as moving right. Offsetting by half the sprite width places
			// the cloud just outside the camera, on the side opposite its motion.
			if (Math.Sign(newVelocity.X) >= 0) {
				validCloudToSpawn.Location.X = cameraBounds.Min.X - halfSpriteWidth;
			} else {
				validCloudToSpawn.Location.X = cameraBounds.Max.X + halfSpriteWidth;
			}

			// Assign Y
			uint chosenLayer = this.CloudLayers[MiscMath.NonDeterministicRand(this.CloudLayers.Count)];
			validCloudToSpawn.Layer = chosenLayer;
			Vector2 heightRange = this.LayerMinMaxYCoordinates[(int)chosenLayer];
			validCloudToSpawn.Location.Y = (float)MiscMath.NonDeterministicRandDouble(heightRange.X, heightRange.Y);

			return validCloudToSpawn;
		}
	}
}
