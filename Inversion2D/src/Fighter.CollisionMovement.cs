using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Performance;
using Inversion2D.Physics;
using Steamworks;

namespace Inversion2D
{		
	public partial class Fighter : ScriptableObject
	{
		public bool MoveWithCollision(GameWorld world, Vector2 translation, float deltaTime, ScriptableObject ignoreEntity, out MoveCollisionData moveCollisionData)
		{
			var moveTimer = new GameWork.Performance.PerformanceWarningTimer("Fighter.MoveWithCollision", 0.001f);
			SynchOrientationToGravity(deltaTime);
			CollisionMesh collisionMesh = CollisionMesh;
			bool bTouchedBlock = false;
			
			CollisionQueryFlags pickupFlags = CollisionQueryFlags.Pickups;
			CollisionQueryFlags blockFlags = CollisionQueryFlags.AllBlockers | LayersToCollideAgainst;
			CollisionQueryFlags physObjectFlags = CollisionQueryFlags.PhysObjects | CollisionQueryFlags.Flags;
			MeshCollisionQuery query = new MeshCollisionQuery(CollisionMesh, new Vector3(translation, 0), 1.0f, pickupFlags, ignoreEntity);
			CollisionResult collisionResult = world.CollisionWorld.GetCollision(query);
			if (collisionResult.PickupResult.TouchedPickup != null)
			{
				collisionResult.PickupResult.TouchedPickup.OnTouch(this, world);
			}
			collisionResult.Cleanup();

			query.Flags = blockFlags;
			CollisionResult arenaCollisionResult = world.CollisionWorld.GetCollision(query);
			if (arenaCollisionResult.PhysObjectResult != null && arenaCollisionResult.PhysObjectResult[0].MeshResult.ConvexResult.BaseResult.IntersectTime.Overlaps(new Interval(0, 1)))
			{
				ToggleCollisualColor();
			}
			// Back up the initial collision data
			moveCollisionData = new MoveCollisionData(arenaCollisionResult.ArenaResult.MeshResult.ConvexResult);
			LastCollisionResult = arenaCollisionResult.ArenaResult;

			arenaCollisionResult.Cleanup();

			query.Flags = physObjectFlags;
			CollisionResult physObjectCollisionResult = world.CollisionWorld.GetCollision(query);
			if (physObjectCollisionResult.PhysObjectResult != null)
			{
				for (int i = 0; i < physObjectCollisionResult.PhysObjectResult.Length; ++i)
				{
					PhysObjectCollisionResult resultEntry = physObjectCollisionResult.PhysObjectResult[i];
					if (!resultEntry.IsValid)
					{
						break;
					}
					Projectile projectile = resultEntry.Obj as Projectile;
					if (projectile != null)
					{
						// Projectiles ignore their owner
						if (this != projectile.Owner)
						{
							projectile.TryHandleCollision(world, this, ref resultEntry.MeshResult.ConvexResult.Plane);
						}
					}
					TouchComponent comp = resultEntry.Obj.GetComponent<TouchComponent>();
					if (comp != null)
					{
						comp.OnTouch(resultEntry.Obj, this, world);
					}
				}
			}
			physObjectCollisionResult.Cleanup();

			// Attachments are treated the same as terrain blocks in terms of collision detection
			if (AttachedBlocks != null)
			{
				for (int i = 0; i < AttachedBlocks.Count; ++i)
				{
					query.Flags = blockFlags;
					query.Mesh = AttachedBlocks[i].Block.CollisionMesh;
					CollisionResult blockResult = world.CollisionWorld.GetCollision(query);
					if (blockResult.ArenaResult.Block != null && blockResult.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min < moveCollisionData.IntersectTime.Min)
					{
						arenaCollisionResult = blockResult;
						moveCollisionData = new MoveCollisionData(blockResult.ArenaResult.MeshResult.ConvexResult);
						collisionMesh = query.Mesh;
						LastCollisionResult = blockResult.ArenaResult;
						bTouchedBlock = true;
					}
					blockResult.Cleanup();
				}
			}

			float moveFraction;
			float contactStartTime = Math.Max(moveCollisionData.IntersectTime.Min, 0);
			bool bContact = moveCollisionData.IntersectTime.Min <= 1 && moveCollisionData.IntersectTime.Max >= 0;
			if (bContact)
			{
				moveCollisionData.ContactStartTime = contactStartTime;
				moveFraction = Math.Max(Math.Min(contactStartTime, 1), 0);
			}
			else
			{
				// Normally do not contact
				moveFraction = 1.0f;
			}
			Vector2 moveTranslation = translation*moveFraction;
			Move(moveTranslation);

			moveCollisionData.MoveTime = deltaTime*moveFraction;
			moveCollisionData.ContactStartTime = bContact ? moveCollisionData.MoveTime : 0;
						
			if (bContact)
			{
				Vector3 n;
				moveCollisionData.Penetration = CollisionUtils.FindSurfaceOfLeastPenetration(
					collisionMesh, ref arenaCollisionResult, out n);
				moveCollisionData.Plane = arenaCollisionResult.ArenaResult.MeshResult.ConvexResult.Plane;
				moveCollisionData.CollisionNormal = arenaCollisionResult.ArenaResult.MeshResult.ConvexResult.BaseResult.Normal;
				if (moveCollisionData.Plane.Normal.LengthSquared() != 0)
				{
					LastCollisionPlane = moveCollisionData.Plane;
				}

				if (LastCollisionResult.Block != null && !bTouchedBlock)
				{
					// The block didn't get added if we found a better interval time on an attachment
					AddTouchingBlock(LastCollisionResult.Block, world);
				}
			}

			moveTimer.Stop();
			return bContact;
		}

		void ToggleCollisualColor()
		{
			Vector4 col1 = Color.Red.ToVector4();
			Vector4 col2 = Color.Blue.ToVector4();
			if (Collisual.ObjectColor != col1)
			{
				Collisual.SetColor(col1);
			} else
			{
				Collisual.SetColor(col2);
			}
		}		
		
		void UpdateLateralVelocity(float deltaTime, 
							float maxControlSpeed,
							float accel,
							float maxSpeed)
		{
			if (EGroundInteractionState.Running != GroundState)
			{
				CurrentLateralSpeed = Vector2.Dot(Velocity2D, Right);
			}
			if (bInverting)
			{
				// The player cannot change lateral direction during an inversion
				if (!Controller.Settings.bAllowLateralMovementWhileInverting || PlaybackSystem.ThePlaybackSystem.IsPlayingOldRecording(0.103f))
				{
					DesiredLateralMovement = 0;
				}
			}
			float nomSpeed = DesiredLateralMovement * maxControlSpeed;
			Logger.Assert(accel >= 0, "Negative acceleration is invalid");
			float halfLife = 1 / (accel + 3.0517578e-05f);
			float correction = 1.0f - (float)Math.Pow(0.5f, deltaTime / halfLife);
			Logger.Assert(MiscMath.IsFinite(correction), "Invalid laterial velocity interpolation value");
			float speedCorrection = correction * (nomSpeed - CurrentLateralSpeed);
			if (EGroundInteractionState.Running != GroundState)
			{
				// We don't want to apply lateral velocity when we're not running on the ground
				// *Unless* we're accelerating faster than we currently are. This prevents
				// the player from slamming into a wall to reduce speed, causing possibly
				// invalid position solves.
				if (Math.Abs(nomSpeed) < 0.9f || nomSpeed*CurrentLateralSpeed < nomSpeed*nomSpeed)
				{
					CurrentLateralSpeed += speedCorrection;
					Velocity2D += speedCorrection * Right;
				}
			}
			else
			{
				CurrentLateralSpeed += speedCorrection;
				Vector2 dir = ComputeRunningEdgeDir();
				Velocity2D = dir*CurrentLateralSpeed;
			}
			if (!Controller.bAllowRunningFasterThanMax)
			{
				Vector2 tmp = Velocity2D;
				if (tmp.LengthSquared() > maxSpeed*maxSpeed)
				{
					Velocity2D = Velocity2D*(maxSpeed/Velocity2D.Length());
				}
			}
		}


		bool StandingUprightWouldCauseCollisionPenetration(CollisionSet world, Vector2 newGravDir) 
		{
			Matrix backupTransform = GroundedCollisionMesh.TransformMatrix;
			Matrix backupInvTransform = GroundedCollisionMesh.InvTransformMatrix;

			// Test the goal transform
			Matrix newTransform = CreateOrientedTransform(new Vector2(-newGravDir.Y, newGravDir.X), -newGravDir);
			newTransform.Translation -= new Vector3(newGravDir, 0)*0.015625f;
			GroundedCollisionMesh.SetTransform(ref newTransform);
			CollisionQueryFlags arenaBlockLayers = CollisionQueryFlags.Arena | LayersToCollideAgainst;
			MeshCollisionQuery upwardQuery = new MeshCollisionQuery(GroundedCollisionMesh, new Vector3(-newGravDir, 0), 1.0f / 2048, arenaBlockLayers, this);
			ObjectCollisionInfo penetratingBlock = world.TheArena.BlockOverlapCheck(GroundedCollisionMesh,
				LayersToCollideAgainst, true, true);
			if (penetratingBlock.Block != null)
			{
				// If something is too close, squeeze as far away as we can
				newTransform.Translation -= penetratingBlock.Plane.Normal * 0.015625f;
				GroundedCollisionMesh.SetTransform(ref newTransform);
				penetratingBlock = world.TheArena.BlockOverlapCheck(GroundedCollisionMesh,
					LayersToCollideAgainst, true, true);
			}

			// Reset the collision mesh back to where it should be
			GroundedCollisionMesh.SetTransform(ref backupTransform, ref backupInvTransform);

			if (penetratingBlock.Block != null)
			{
				return true;
			}
			return false;
		}

		void DetermineGroundedness(GameWorld world, float deltaTime, bool bFinalStep)
		{
			Arena TheArena = world.TheArena;
			var fpTimer = new GameWork.Performance.PerformanceWarningTimer("Fighter.DetermineGroundedness1", 0.001f);

			Vector2 newGravityDir = new Vector2();
			bool bFoundGround = false, bFoundInversionTarget = false;

			FootCollisionMesh.SetTransform(ref Transform);
			FootPlanes.Count = 0;
			CollisionUtils.OverlapCheck(TheArena.Blocks,
									    FootCollisionMesh,
									    CollisionQueryFlags.Arena | LayersToCollideAgainst,    // Note we explicitly ignore the running edge assumptions here
									    this,
									    CollisionMesh.CollisionGroup,
									    false, 
									    FootPlanes);
			fpTimer.Stop();

			fpTimer = new GameWork.Performance.PerformanceWarningTimer("Fighter.DetermineGroundedness2", 0.001f);
			fpTimer.Start();
			for (int i = 0; i < FootPlanes.Count; ++i)
			{
				ObjectCollisionInfo footPlane = FootPlanes[i];
				Vector2 plnNormal = new Vector2(footPlane.Plane.Normal.X, footPlane.Plane.Normal.Y);

				if (Vector2.Dot(plnNormal, GravityDirection) < 0) 
				{
					FootPlanes.Remove(i);
					i--;
					continue;
				}

				Vector2 closestFootPoint = GetClosestFootPoint(ref footPlane);
				// Add a little leeway that prevents becoming airbourne when running over crests in the arena
				Vector2 pt = closestFootPoint - GravityDirection*FootCollisionMesh.LocalSpaceBoundingSphere.Radius;
				LineSegment traceLine = new LineSegment(new Vector3(pt, 0), new Vector3(closestFootPoint, 0));
				CollisionQueryFlags traceFlags = CollisionQueryFlags.Arena | LayersToCollideAgainst;
				CollisionResult hitTest = world.CollisionWorld.TraceLine(traceLine, traceFlags, CollisionMesh.CollisionGroup, this);
				if (hitTest.ArenaResult.Block == null || (hitTest.ArenaResult.Block == footPlane.Block && hitTest.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min >= 0.9999695f))
				{
					bool bVertError;
					bool bInvError;
					GetGroundParameters(ref plnNormal, out bVertError, out bInvError);

					if (bVertError)
					{
						// Normals are combined geometrically, by selecting the one
						// that's closest to the gravity direction
						if (bFoundGround)
						{
							if (Vector2.Dot(plnNormal, GravityDirection) > GroundPlane.Plane.DotNormal(new Vector3(GravityDirection, 0)))
							{
								GroundPlane = footPlane;
							}
						}
						else
						{
							GroundPlane = footPlane;
						}

						float MaxSlideDuration = Math.Max(Controller.Settings.SlideMaxDuration, world.TheArena.Properties.SlideMaxDuration);
						if (bCanReorient && MaxSlideDuration > 0 && TimeSliding >= MaxSlideDuration)
						{
							bInvError = true;
						}
					}
					if (!bInvError)
					{
						// The edge is too steep for the character to stand on, or would
						// impinge on the character's invertibility
						FootPlanes.Remove(i);
						i--;
					}
					bFoundGround = bFoundGround || bVertError;
					bFoundInversionTarget = bFoundInversionTarget || bInvError;
				}
				else
				{
					// Got blocked? Not a contacting edge
					FootPlanes.Remove(i);
					i--;
				}

				hitTest.Cleanup();
			}

			if (bFoundInversionTarget)
			{
				int currentRunningEdge = -1;
				Arena.CollisionBlock currentRunningSurface = null;
				DetermineCurrentRunningEdge(TheArena, ref currentRunningSurface, ref currentRunningEdge);
				if (currentRunningEdge != -1)
				{
					if (bFinalStep || GroundState != EGroundInteractionState.Running)
					{
						// We use the normal of the new supporting edge to determine new gravity
						CollisionMesh.EdgePlaneMapping mapping = currentRunningSurface.CollisionMesh.EdgeMap[currentRunningEdge];
						Vector3 storage = currentRunningSurface.CollisionVolumes[mapping.VolumeIndex].Planes[mapping.PlaneIndex].plane.Normal;
						storage = Vector3.TransformNormal(storage, currentRunningSurface.CollisionMesh.TransformMatrix);
						newGravityDir = new Vector2(storage.X, storage.Y);
						newGravityDir.Normalize();
						if (GroundState != EGroundInteractionState.Running && StandingUprightWouldCauseCollisionPenetration(world.CollisionWorld, newGravityDir))
						{
							TransitionToSlidingState(deltaTime);
							SetRunningEdge(null, -1, null);
						}
						else
						{
							GroundState = EGroundInteractionState.Running;
							bSlideSticking = false;
							SlideStickiness = 0;
							SetRunningEdge(currentRunningSurface, currentRunningEdge, world);
						}
					}
				}
				else
				{
					// We didn't actually find a running edge
					bFoundInversionTarget = false;
				}
			}
			if (!bFoundInversionTarget)
			{
				if (bFoundGround)
				{
					TransitionToSlidingState(deltaTime);
					SetRunningEdge(null, -1, null);
				}
				else
				{
					TimeSinceGrounded += deltaTime;
					const float graceTime = 0.05f;
					if (TimeSinceGrounded > graceTime)
					{
						SetAirbourne();
					}
				}
			}

			Right.X = -GravityDirection.Y;
			Right.Y = GravityDirection.X;
			fpTimer.Stop();
		}

		Vector2 GetClosestFootPoint(ref ObjectCollisionInfo footPlane)
		{			
			Arena.CollisionBlock block = footPlane.Block;
			Vector3[] pts = block.CollisionMesh.Points;
			Vector3 start = Vector3.Transform(pts[footPlane.EdgeIndex], block.CollisionMesh.TransformMatrix);
			Vector3 end = Vector3.Transform(pts[(footPlane.EdgeIndex + 1) % block.CollisionMesh.NumPoints], 
				                            block.CollisionMesh.TransformMatrix);

			Vector3 gravDir = new Vector3(GravityDirection, 0);
			Vector3 left = new Vector3(-gravDir.Y, gravDir.X, 0);

			// We need to downshift the character a little bit to define the intended
			// contact edge, because sometimes it'll be a lateral edge, otherwise
			// we have to do something complex like intelligently pick the bottom half
			// of the collision mesh
			Vector3 movedLocation = new Vector3(Location - GravityDirection*(0.5f*FootCollisionMesh.WorldSpaceBoundingSphere.Radius), 0);

			// Find how close each contact edge point is to the line along the character's running
			// direction that it's actually running along:
			float d1radial = Vector3.Dot(left, start - movedLocation);
			float d2radial = Vector3.Dot(left, end - movedLocation);
			// The line is defined so that if the character is on the ground the intersection
			// between the line and the footplane will be precisely in the middle of the foot.
			if (d1radial * d2radial < 0)
			{
				// If the points are intersected by the line segment, figure out where along that 
				// edge they hit, and move the player there (ignore any points along the Right dir,
				// which prevents pushing the character away from the wall)
				LineSegment runningLine = new LineSegment(movedLocation, movedLocation + gravDir*Math.Max(block.CollisionMesh.WorldSpaceBoundingSphere.Radius, FootCollisionMesh.WorldSpaceBoundingSphere.Radius) * 2);
				LineSegment edge = new LineSegment(start, end);
                Vector2 ret = LineSegmentCollision.GetIntersectionPoint2D(edge, runningLine);
				return ret;
			}
			else 
			{
				// If the line doesn't intersect the edge of the foot then the character is slightly
				// off of the edge of the platform, and we're in the air, so just move him to the nearer
				// end point after moving the ends a little bit towards the centre of the edge.
				// Doing this means that exiting a running edge will turn off the running portion
				// of the collision meshes, which is generally desired.
				Vector3 p;
				if (Math.Abs(d1radial) <= Math.Abs(d2radial))
				{
					p = start + (end - start)*3.0517578e-05f;
				}
				else
				{
					p = end + (start - end) * 3.0517578e-05f;
				}
				return new Vector2(p.X, p.Y);
			}
		}


		void TransitionToSlidingState(float deltaTime)
		{
			if (EGroundInteractionState.Sliding == GroundState && !bSlideSticking)
			{
				return;
			}

			if (bSlideSticking)
			{
				// Update the timer
				StickingTime += deltaTime;
				if (StickingTime >= Controller.Settings.SlideStickTime)
				{
					bSlideSticking = false;
					StickingTime = 0;
					SlideStickiness = 0;
				}
			}
			else
			{
				if (Controller.Settings.SlideStickTime > 0 && Vector2.Dot(PreCollisionVelocity, GravityDirection) > -0.00048828125f)
				{
					// Check to see whether we should stick to the current surface for longer
					// Parameters are configurable in PlayerSettings
					float maxSpeed = Math.Max(Controller.Settings.RunSpeed, Controller.Settings.AirControlSpeed);
					float velocityRun = Controller.Settings.SlideStickFactor_Velocity * Vector2.Dot(Right, PreCollisionVelocity) / maxSpeed;
					Vector2 plnNormal = new Vector2(GroundPlane.Plane.Normal.X, GroundPlane.Plane.Normal.Y);
					float dotProd = Vector2.Dot(Right, plnNormal);
					float stickiness = velocityRun * dotProd + 0.00048828125f;
					stickiness += Controller.Settings.SlideStickFactor_Input * DesiredLateralMovement * Math.Sign(dotProd);
					stickiness += Controller.Settings.SlideStickinessOffset;
					if (stickiness > 0)
					{
						SlideStickiness = MiscMath.Clamp(stickiness, 0, 1);
						bSlideSticking = true;
						StickingTime = 0;
					}
				}

				GroundState = EGroundInteractionState.Sliding;
			}
		}

		void DetermineCurrentRunningEdge(Arena TheArena, ref Arena.CollisionBlock runningSurface, ref int runningEdge)
		{
			runningSurface = null;
			runningEdge = -1;
			if (FootPlanes.Count > 0)
			{
				Vector2 downOffset = GravityDirection * PhysicalSize.Y * 0.5f;
				// Line along the wall, from front of foot to back
				LineSegment runningLine = new LineSegment(new Vector3(Location - downOffset, 0), new Vector3(Location + downOffset, 0));
				// In the following steps, we determine where the footplane intersects the line determined above
				// The intersection point that's furthest back is selected
				for (int i = 0; i < FootPlanes.Count; ++i)
				{
					ObjectCollisionInfo contactEdge = FootPlanes[i];
					Arena.CollisionBlock block = contactEdge.Block;
					Vector3[] pts = block.CollisionMesh.Points;
					int NumPoints = pts.Length;
					LineSegment edge = new LineSegment(pts[FootPlanes[i].EdgeIndex], pts[(FootPlanes[i].EdgeIndex + 1) % NumPoints]);
					edge.Start = Vector3.Transform(edge.Start, block.CollisionMesh.TransformMatrix);
					edge.End = Vector3.Transform(edge.End, block.CollisionMesh.TransformMatrix);

					Vector2 intersection = LineSegmentCollision.GetIntersectionPoint2D(runningLine, edge);
					if (!float.IsInfinity(intersection.X))
					{
						runningSurface = block;
						runningEdge = FootPlanes[i].EdgeIndex;
						runningLine.End = new Vector3(intersection, 0);
					}
				}
				// If none of the found edges cross the central running line, use a more
				// general approach: For all the edges, find the edge whose midpoint is closest
				// to the player character's centre, radially. In the event of a tie or nearly
				// so, choose the edge whose tangential distance is lowest.
				// This covers a lot of what might be bizare situations:
				// 1) If the floor curves upwards under the character, none of the edges will be
				// intersected by the running line. One of those surfaces is probably at radial
				// distance of about radius/2, while the other is radius*sqrt(3)/2, away. Thus
				// the running surface will be set correctly.
				// 2) If the character is already on a wall with more than one supporting edge, 
				// (A and B) with a greater radial (and usually tangential) distance than some 
				// third edge (C), we want to select (A) or (B) because otherwise the character
				// would switch surfaces when jumping to (C) and then reorient for (C), which
				// feels disorienting.
				if (-1 == runningEdge)
				{
					Vector3 testLocation = new Vector3(Location, 0);
					Vector3 edgeOffsetDir = new Vector3(-downOffset.Y, downOffset.X, 0);
					float edgeRadialDistance = float.MaxValue;
					Vector3 edgeMidpoint = new Vector3();
					for (int i = 0; i < FootPlanes.Count; ++i)
					{
						ObjectCollisionInfo contactEdge = FootPlanes[i];
						Arena.CollisionBlock block = contactEdge.Block;
						Vector3[] pts = block.CollisionMesh.Points;
						int NumPoints = pts.Length;
						LineSegment edge = new LineSegment(pts[FootPlanes[i].EdgeIndex], pts[(FootPlanes[i].EdgeIndex + 1) % NumPoints]);
						edge.Start = Vector3.Transform(edge.Start, block.CollisionMesh.TransformMatrix);
						edge.End = Vector3.Transform(edge.End, block.CollisionMesh.TransformMatrix);
						
						float d1 = Math.Abs(Vector3.Dot(edgeOffsetDir, edge.Start - testLocation));
						float d2 = Math.Abs(Vector3.Dot(edgeOffsetDir, edge.End - testLocation));
						float dist = Math.Min(d1, d2);
						bool bUseThisEdge = false;
						if (dist < edgeRadialDistance)
						{
							bUseThisEdge = true;
						}
						else if (dist == edgeRadialDistance)
						{
							// If points have the same radial distance, use the tangential
							// distance to break the tie.
							Vector3 newEdgeMidPoint = 0.5f*(edge.Start + edge.End);
							float newTanDist = Math.Abs(Vector3.Dot(edgeOffsetDir, newEdgeMidPoint - testLocation));
							float oldTanDist = Math.Abs(Vector3.Dot(edgeOffsetDir, edgeMidpoint - testLocation));
							if (newTanDist < oldTanDist)
							{
								bUseThisEdge = true;
							}
						}
						if (bUseThisEdge)
						{
							runningSurface = block;
							runningEdge = FootPlanes[i].EdgeIndex;
							edgeRadialDistance = dist;
							edgeMidpoint = (edge.Start + edge.End)*0.5f;
						}
					}
				}
			}
		}

		void FollowEdges(GameWorld world)
		{
			float edgePos = ComputeEdgePosition();

			// If the player's at the beginning or end of an edge, then
			// check to see if they should move along to the next edge,
			// or whether there isn't any edge in that direction and they
			// should become airbourne
			bool bPointingForward = edgePos > 0;
			EEdgeRunnability newRunnability = GetNextEdgeRunnability(bPointingForward);
			if (edgePos < 0 ||
				edgePos > 1)
			{
				if (EEdgeRunnability.Runnable == newRunnability)
				{
					AdjustToNextRunningPlane(world, bPointingForward);
				}
				else if (EEdgeRunnability.TooSteepUp == newRunnability)
				{
					// Fail-safe to prevent guys from climbing over peaks
					if (DesiredLateralMovement < 0 && bPointingForward)
					{
						DesiredLateralMovement = 0;
					}
					else if (DesiredLateralMovement > 0 && !bPointingForward)
					{
						DesiredLateralMovement = 0;
					}
				}
			}
			else
			{
				// Allow a little leeway so that we don't get stuck on peaks
				PopToSurface(0.001f);
			}
		}

		void SetRunningEdge(Arena.CollisionBlock surface, int edge, GameWorld world)
		{
			CurrentRunningSurface = surface;
			CurrentRunningEdge = edge;
			if (edge >= 0)
			{				
				CollisionMesh.EdgePlaneMapping mapping = surface.CollisionMesh.EdgeMap[edge];
				Plane tmp = surface.CollisionVolumes[mapping.VolumeIndex].Planes[mapping.PlaneIndex].plane;
				tmp = GeometryMath.TransformPlane(tmp, surface.CollisionMesh.TransformMatrix);
				GroundPlane = new ObjectCollisionInfo(surface, edge, tmp);

				if (bCanReorient)
				{
					GravityDirection = -GetSurfaceNormal();
				}
				Right = new Vector2(-GravityDirection.Y, GravityDirection.X);

				AddTouchingBlock(CurrentRunningSurface, world);
				SynchOrientationToGravity(0);
			}
			else
			{
				Detach();
			}
		}

		void AdjustToNextRunningPlane(GameWorld world, bool bForward)
		{
			Arena.CollisionBlock surface = CurrentRunningSurface;
			CollisionMesh mesh = surface.CollisionMesh;
			int numPts = mesh.Points.Length;
			int nextEdge;
			if (bForward)
			{
				nextEdge = (CurrentRunningEdge + 1) % numPts;
			}
			else
			{
				nextEdge = (CurrentRunningEdge - 1 + numPts) % numPts;
			}
			if (StandingUprightWouldCauseCollisionPenetration(world.CollisionWorld, -GetSurfaceNormal(CurrentRunningSurface, nextEdge)))
			{
				return;
			}

			SetRunningEdge(CurrentRunningSurface, nextEdge, world);

			PopToSurface(0.001f);
		}

		Plane GetSurfacePlane(Arena.CollisionBlock surface, int edgeIndex)
		{
			if (surface == null && PlaybackSystem.ThePlaybackSystem.IsActive())
			{
				return new Plane();
			}
			CollisionMesh.EdgePlaneMapping mapping = surface.CollisionMesh.EdgeMap[edgeIndex];
			Plane ret = surface.CollisionVolumes[mapping.VolumeIndex].Planes[mapping.PlaneIndex].plane;
			return GeometryMath.TransformPlane(ret, surface.CollisionMesh.TransformMatrix);
		}

		Vector2 GetSurfaceNormal(Arena.CollisionBlock surface, int edgeIndex)
		{
			var plane = GetSurfacePlane(surface, edgeIndex);
			return new Vector2(-plane.Normal.X, -plane.Normal.Y);
		}

		Vector2 GetSurfaceNormal()
		{
			if (EGroundInteractionState.Airbourne == GroundState && GroundPlane.Block == null) 
			{
				return -GravityDirection;
			}

			GroundPlane.Plane = GetSurfacePlane(GroundPlane.Block, GroundPlane.EdgeIndex);
			Vector2 ret = new Vector2(-GroundPlane.Plane.Normal.X, -GroundPlane.Plane.Normal.Y);
			if (EGroundInteractionState.Running == GroundState)
			{
				var runningSurfNormal = GetSurfaceNormal(CurrentRunningSurface, CurrentRunningEdge);
			}
			return ret;
		}

		public EEdgeRunnability GetNextEdgeRunnability(bool bForward)
		{
			return GetNextEdgeRunnability(CurrentRunningSurface, CurrentRunningEdge, bForward);
		}

		public EEdgeRunnability GetNextEdgeRunnability(Arena.CollisionBlock surface, int edgeIndex, bool bForward)
		{
			Vector3[] pts = surface.CollisionMesh.Points;
			int NumPoints = pts.Length;
			Vector3 a, b, c;
			if (bForward)
			{
				a = pts[edgeIndex];
				b = pts[(edgeIndex + 1) % NumPoints];
				c = pts[(edgeIndex + 2) % NumPoints];
			}
			else
			{
				a = pts[(edgeIndex - 1 + NumPoints) % NumPoints];
				b = pts[edgeIndex];
				c = pts[(edgeIndex + 1) % NumPoints];
			}

			Vector3 v1 = b - a;
			v1.Normalize();
			Vector3 v2 = c - b;
			v2.Normalize();

			// Get signed angle between runnable surfaces
			float dot = Vector3.Dot(v1, v2);
			float threshold = GetHillClimbThreshold();
			if (dot >= threshold)
			{
				return EEdgeRunnability.Runnable;
			}
			float cross = Vector3.Cross(v1, v2).Z;
			if (cross > 0 )
			{				
				return EEdgeRunnability.TooSteepDown;
			}
			return EEdgeRunnability.TooSteepUp;
		}

		public bool MovedLastFrame(float threshold)
		{
			int lastMovedIndex = (LocationHistoryIndex - 1 + LocationHistoryDepth) % LocationHistoryDepth;
			int lastFrameIndex = (LocationHistoryIndex - 2 + LocationHistoryDepth) % LocationHistoryDepth;
			return (LocationHistory[lastMovedIndex].LocalLocation - LocationHistory[lastFrameIndex].LocalLocation).LengthSquared() >= threshold * threshold;
		}

		bool IsWedged()
		{
			if (EGroundInteractionState.Sliding != GroundState)
			{
				return false;
			}

			int stillFrameLimit = World.TheGameType.GameMode == GameLaunching.EGameType.OldCampaign ? 15 : 5;
			return HasNotMoved(stillFrameLimit);
		}

		public bool HasNotMoved(int numFramesToCheck)
		{
			// We need to handle this case special in order to capture
			// wedging on deployable gates or anything else that expands/contracts
			bool bSearchVelocity = null != GroundPlane.Block && GroundPlane.Block.bActiveMovement;
			// Subtract one from LocationHistoryIndex so that we start at the most
			// recent one
			int locationIndex = (LocationHistoryIndex - 1 + LocationHistoryDepth) % LocationHistoryDepth;
			Vector2 p = bSearchVelocity ? LocationHistory[locationIndex].LocalLocation : LocationHistory[locationIndex].WorldLocation;
			BoundingBox bounds = new BoundingBox(new Vector3(p, 0), new Vector3(p, 0));
			for (int k = 2; k <= numFramesToCheck; ++k)
			{
				int arrayInd = (LocationHistoryIndex - k + LocationHistoryDepth) % LocationHistoryDepth;
				Vector2 frameLoc = bSearchVelocity ? LocationHistory[arrayInd].LocalLocation : LocationHistory[arrayInd].WorldLocation;
				CollisionHelpers.UpdateBoundingBoxForPoint(ref bounds.Min, ref bounds.Max, frameLoc);
			}
			// We perform a squarish length check, although we probably
			// ought to use an ellipsoid := radius.x/2 == radius.y
			return (bounds.Max - bounds.Min).LengthSquared() < 0.00024414062f;
		}

		void CheckWedgy(GameWorld world, float deltaTime)
		{
			if (IsWedged())
			{
				bUnwedging = true;
			}
			else if (EGroundInteractionState.Sliding != GroundState)
			{
				// We're on the ground, but haven't been wedged for a while
				bUnwedging = false;
			}

			if (bUnwedging)
			{
				DoUnwedgeStep(world, deltaTime);
			}
		}

		void DoUnwedgeStep(GameWorld world, float deltaTime)
		{
			// Want to move along the surface of least absolute penetration
			float radius = CollisionMesh.LocalSpaceRotationallyInvariantBoundingSphere.Radius;
			Vector3 move = new Vector3(Right, 0);
			float direction = Math.Sign(Vector3.Dot(move, GroundPlane.Plane.Normal));
			Vector3 newMove = MiscMath.OrthoNormalize(move, GroundPlane.Plane.Normal) * direction;
			newMove -= GroundPlane.Plane.Normal * 0.00048828125f;
			Vector2 moveOut = new Vector2(newMove.X, newMove.Y) * radius;
			Vector2 deltaMove = moveOut * deltaTime;
			MoveCollisionData data;
			MoveWithCollision(world, deltaMove, deltaTime, this, out data);

			// Check orientation
			// Max of 45 degrees per second
			float rotation = Vector3.Dot(GroundPlane.Plane.Normal, new Vector3(GravityDirection, 0));
			float radians = (float)Math.Acos(Math.Max(0x0, Math.Min(0x1, rotation)));
			float newAngle = Math.Min((float)Math.PI / 4 * deltaTime, Math.Abs(radians)) * Math.Sign(radians);
			newAngle = newAngle * -Math.Sign(Vector3.Cross(GroundPlane.Plane.Normal, new Vector3(GravityDirection, 0)).Z);
			Matrix zRot = Matrix.CreateRotationZ(newAngle);
			Vector2 newGravity = Vector2.TransformNormal(GravityDirection, zRot);
			// See if the new gravity will cause penetration, if so stop rotating
			if (StandingUprightWouldCauseCollisionPenetration(world.CollisionWorld, newGravity))
			{
				return;
			}

			if (bCanReorient)
			{
				GravityDirection = newGravity;
			}
			Right = MiscMath.OrthoNormalize(Right, GravityDirection);
			SynchOrientationToGravity(deltaTime);
		}

		float GetMinInversionDistance() { return (GroundState == EGroundInteractionState.Airbourne) ? 0.0f : RunningEdgeHeight*1.1f; }
        float GetMaxInversionDistance() { return !Controller.Settings.bInversionTargetsRestricted ? 1000.0f : Controller.Settings.MaxInversionDistance; }
    }
}
