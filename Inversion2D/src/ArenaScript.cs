using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using GameWork;

namespace Inversion2D
{
	/// <summary>
	/// Intent: Provide level designer entry points for challenge matches (all simple things like round start and round end).
	/// Scenario: A level designer wants to setup events or create GameWorld objects when challenge match events happen.
	/// Limitations: ONLY useful in challenge matches, it is only initialized for instantiated challenges, meaning player vs. player and player vs. AI challenges and quickplay.
	/// </summary>
	public class ArenaScript
	{
		/// <summary>
		/// The four animators are created once per script and are set up in Start; Update assumes
		/// Start has already run on the same world.
		/// </summary>
		private CloudAnimator		Clouder = new CloudAnimator();
		private WaterAnimator		Waterer = new WaterAnimator();
		private BlockImageSquishifier Squishifier = new BlockImageSquishifier();
		private LavaBubbleSpawner	Bubbler = new LavaBubbleSpawner();
		
		public ArenaScript()
		{
		}

		/// <summary>
		/// Called when the match starts.
		/// </summary>
		public virtual void Start( GameWorld world )
		{
			// Every animator is initialised against the match world before its first per-frame
			// update.
			Clouder.Init( world );
			Waterer.Init( world );
			Squishifier.Init( world );
			Bubbler.Init( world );
		}

		/// <summary>
		/// Called when the match ends.
		/// </summary>
		public virtual void End( GameWorld world )
		{
		}

		/// <summary>
		/// Called each frame on an active match.
		/// </summary>
		public virtual void Update( GameWorld world, float deltaTime )
		{	
			Clouder.UpdateClouds( world, deltaTime );
			Waterer.UpdateWater( world, deltaTime );
			Squishifier.Update( world, deltaTime );
			Bubbler.Update( world, deltaTime );
		}
		
		/// <summary>
		/// Called after a fighter spawns. This function may be called multiple times per life (revives).
		/// </summary>
		public virtual void OnSpawn( Fighter fighter, GameWorld world )
		{
			// If a single player fighter spawns, clear all living AI and reset all AI spawn points.
			if ( GameLaunching.EGameType.OldCampaign == world.TheGameType.GameMode && !fighter.Controller.bLevelAI )
			{
				// kill all exisitng ai fighters.
				KillAI( world );
				
				// reset spawn points.
				ResetSpawnPoints( world );
				
				// Inverts are only allowed when there is no game type or the mode is not single player.
				bool bDisableLevelScriptRestrictions = false;
				if ( world.TheGameType == null || world.TheGameType.GameMode != GameLaunching.EGameType.OldCampaign )
				{
					bDisableLevelScriptRestrictions = true;
				}
				fighter.Controller.Settings.bInvertAllowed = bDisableLevelScriptRestrictions;
				fighter.Controller.Settings.bAirInvertAllowed = bDisableLevelScriptRestrictions;
			}
		}

		/// <summary>
		/// Called when a fighter dies.
		/// </summary>
		public virtual void OnDie( Fighter fighter, GameWorld world )
		{
		}
		
		/// <summary>
		/// Appends the fighter's location to the event text so that log lines can be tied to a
		/// place in the arena.
		/// </summary>
		public void LogFighterEvent( string eventDesc, Fighter fighter, GameWorld world )
		{
			world.Log( eventDesc + " @ " + fighter.Location );
		}
		
		public void KillAI( GameWorld world )
		{
			// One damage event with a single attack ID is shared by every AI kill in this pass.
			DamageEvent damage;
			damage = new DamageEvent();
			damage.AttackID = world.GetNextAttackID();
			damage.DamageDesc.Name = "ArenaScript.KillAI";
			damage.DamageScale = 1.0f;

			// Get total number of living AI fighters first, any fighters killed will remove themselves from this array.
			for (int index = world.TheArena.AIFighters.Count - 1; index >= 0; --index)
			{
				Fighter aiFighter = world.TheArena.AIFighters[index];
				// The loop runs backwards because each fighter that dies removes itself from
				// AIFighters. A forward walk would skip the entry that slides into the freed slot.
				aiFighter.TryDie( world, ref damage, 0 );
			}
		}
		
		public void ResetSpawnPoints( GameWorld world )
		{
			// Every spawn point is reset, including any that never spawned an AI.
			for ( int index = 0; index < world.TheArena.AISpawnPoints.Count; ++index )
			{
				AISpawnPoint aiSpawn = world.TheArena.AISpawnPoints[index];
				aiSpawn.Reset();
			}
		}

		/// <summary>
		/// The vertex order in newVerts must match the collision mesh, because
		/// CollisualVertexIndices maps each polygon corner to a mesh vertex. The array must reach
		/// the largest mapped index, or the call throws.
		/// </summary>
		public static void		UpdateBlockVisualVertices( Arena.CollisionBlock block, Vector3[] newVerts )
		{
			GameWork.Graphics.PolygonListControlProxy controlProxy = block.DebugDrawer.Collisuals;
			CollisionBlockDebugDrawer debugDrawer = block.DebugDrawer;
			
			// iterate through each polygon managed by debug drawer for this block.
			for ( int polygonIndex = 0; polygonIndex < controlProxy.Polygons.Count; ++polygonIndex )
			{
				// grab polygon for this index.
				GameWork.Graphics.RenderPolygon polygon = controlProxy.Polygons[polygonIndex];
				
				// grab our vertex indices.
				int[] vertexIndices = debugDrawer.CollisualVertexIndices[polygonIndex];
				
				// go through each poly vert.
				for ( int vertexIndex = 0; vertexIndex < polygon.Count; ++vertexIndex )
				{
					polygon.Data[vertexIndex].Position = newVerts[vertexIndices[vertexIndex]];
				}
				
				// mark dirty.
				polygon.bModified = true;
			}
		}
		
		/// <summary>
		/// Returns a separate copy, so later edits to the result leave the collision mesh points
		/// unchanged.
		/// </summary>
		public static Vector3[] CacheBlockVerts( Arena.CollisionBlock block )
		{
			GameWork.Collision.CollisionMesh mesh = block.CollisionMesh;
			Vector3[] points = mesh.Points;
			Vector3[] newVerts = new Vector3[points.Length];
			
			Array.Copy( points, newVerts, points.Length );
			
			return newVerts;
		}
		
		public static Vector3[] CacheBlockNormals( Arena.CollisionBlock block )
		{
			GameWork.Collision.CollisionMesh mesh = block.CollisionMesh;
			Vector3[] points = mesh.Points;
			int numPoints = points.Length;
			Vector3[] normals = new Vector3[numPoints];
			
			// Compute per-vertex normals!
			for (int pIndex = 0; pIndex < numPoints; ++pIndex)
			{
				// Find the normal for each point.
				Vector3 lhvPointDir	= points[(pIndex - 1 + numPoints) % numPoints];
				Vector3 focalPoint	= points[pIndex];
				Vector3 rhvPointDir	= points[(pIndex + 1) % numPoints];
				
				Vector3 inNormal	= Vector3.Normalize(focalPoint - lhvPointDir);
				Vector3 outNormal	= Vector3.Normalize(focalPoint - rhvPointDir);

				// For convex shapes this would normally be fine, but for reverse edges they generally produce a glitchy normal because the hard edges meet. We can overcome that by just *halving* the normals in that scenario.
				Vector3 faceNormal	= inNormal + outNormal;
				
				// In some cases with skinny lines, this normal may end up being zero.
				if ( 0.0f != faceNormal.LengthSquared() )
				{
					// The zero-length case is skipped, so a fully cancelled sum is stored as a
					// zero vector.
					faceNormal.Normalize();
				}
				
				// We want to push the normals are the mesh is 2D XY aligned.
				if ( Vector3.Cross( inNormal, faceNormal ).Z > 0.0f )
				{
					// Normals are flipped by the Z sign of the cross product so they all face the
					// same way relative to the outline's winding.
					faceNormal = -faceNormal;
				}
				
				// Store out the normal.
				normals[pIndex] = faceNormal;
			}
			
			return normals;
		}
	}
}
