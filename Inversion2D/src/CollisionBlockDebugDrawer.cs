using System;
using GameWork;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Types;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D {
	public class CollisionBlockDebugDrawer {

		private Scene		Scene;
		public PolygonListControlProxy		Collisuals;
		public int[][]		CollisualVertexIndices;
		public DynamicArray<ScreenTextControlProxy> VertexIndexVisuals; // The numeric visual for every vertex of the collision mesh.
		public CollisionBlockDebugDrawer(Scene scene) {
			this.Scene = scene;

			if (scene != null) {
				this.Collisuals = new PolygonListControlProxy(scene, "ArenaCollisionBlock Collisuals");
			}
		}
		protected CollisionBlockDebugDrawer(){}//for RRLS

		public void SetScene(Scene scene) {
			this.Scene = scene;

			if (scene != null) {
				if (this.Collisuals == null) {
					this.Collisuals = new PolygonListControlProxy(scene, "ArenaCollisionBlock Collisuals");
				} else {
					this.Collisuals.SetScene(scene);
				}
			} else if (scene == null && this.Collisuals != null) {
				this.Collisuals.Destroy();
				this.Collisuals = null;
			}
		}
		public Scene GetScene() {
			return this.Scene;
		}

		public void Destroy() {
			this.Scene = null;

			if (this.Collisuals != null) {
				this.Collisuals.Destroy();
				this.Collisuals = null;
			}

			this.DestroyVertexIndexVisuals();
		}

		public void Clear() {
			// Empties the polygon list but keeps it allocated, so later AddCollisionDebugMesh
			// calls refill it. This throws if Collisuals is null, which is the case after
			// SetScene(null) or Destroy.
			this.Collisuals.Polygons.Count = 0;
		}

		public void SetColor(Color color) {
			this.Collisuals.SetColor(color);
		}

		public void SetMaterial(Material mat) {
			this.Collisuals.Material = mat;
		}

		public void SetRenderPasses(RenderCamera.ERenderPass supportedPasses) {
			this.Collisuals.RenderFlags.SupportedRenderPasses = supportedPasses;
		}

		public void Tick(Arena.CollisionBlock block, float deltaTime) {
			// If numeric visuals are being used as originally retrieved, they will be appropriately positioned as
			// they are in zero transform space but need to be updated to float around with the block. The issue is that
			// a block is a singleton and so this is inefficient - the block should not have to care about who or what
			// is watching it - so I am just updating the visuals at runtime if they are currently visible.
			if (this.VertexIndexVisuals != null && this.VertexIndexVisuals[0].bVisible) {
				foreach (ScreenTextControlProxy vertexVisual in this.VertexIndexVisuals) {
					vertexVisual.Transform = block.CollisionMesh.TransformMatrix;
				}
			}
		}

		public void AddCollisionDebugMesh(DynamicArray<DynamicArray<MeshLineSegment>> collisionPolys, Vector3[] vertices, Matrix transform, Arena.BlockMaterial material) {
			this.Collisuals.Transform = transform;
			this.Collisuals.SetColor(Color.White);

			// One index array per collision polygon, in the same order as the polygons are added
			// to Collisuals.
			this.CollisualVertexIndices = new int[collisionPolys.Count][];

			int idx = 0;
			foreach (DynamicArray<MeshLineSegment> poly in collisionPolys) {
				// Create an array of vertex indices in segment order.
				DynamicArray<int> vecIndices = new DynamicArray<int>(poly.Count);
				foreach (MeshLineSegment line in poly) {
					// A polygon's line segments share endpoints, so each vertex index is added
					// only once. For example, segments (0,2), (2,1) and (1,0) give the indices 0,
					// 2, 1, the polygon's winding.
					ArrayHelpers.AddUniqueInteger(vecIndices, line.StartIndex);
					ArrayHelpers.AddUniqueInteger(vecIndices, line.EndIndex);
				}

				this.CollisualVertexIndices[idx] = new int[vecIndices.Count];
				Array.Copy(vecIndices.Data, this.CollisualVertexIndices[idx], vecIndices.Count);

				RenderPolygon renPoly = new RenderPolygon(poly.Count);
				renPoly.bClosed = true;

				foreach (int index in vecIndices) {
					Vector3 vec = vertices[index];
					renPoly.AddPoint(vec);
				}

				this.Collisuals.Polygons.Add(renPoly);
				// Recomputes texture coordinates for every polygon added so far, not just the new
				// one.
				this.UpdateTextureCoordinates(material);

				++idx;
			}
		}

		public void UpdateTextureCoordinates(Arena.BlockMaterial material) {
			if (this.Collisuals == null || this.Collisuals.Polygons == null) {
				return;
			}

			var textureCoordTransform = material.TextureTransform;
			foreach (RenderPolygon poly in this.Collisuals.Polygons) {
				for (int index = 0; index < poly.Count; ++index) {
					Vector3 vertexPos = poly.Data[index].Position;

					// Vertex positions are local, so they go through the debug transform first.
					// The texture transform is then applied in world space, which lets the
					// material tile across blocks.
					Vector2 worldPos = Vector2.Transform(new Vector2(vertexPos.X, vertexPos.Y), this.Collisuals.Transform);
					Vector2 textureCoord = Vector2.Transform(worldPos, textureCoordTransform);
					poly.Data[index].TextureCoordinate = textureCoord;
				}
			}
		}

		public void GenerateVertexIndexVisuals(Arena.CollisionBlock block) {
			// The vertices in the collision mesh are the vertices currently being used by the collisuals. The collisuals may not
			// be complete or actual collision geometry, but they show which vertices are actually in use since all vertex visuals
			// will have to be referenced by the correct indices for the pre-modified collisuals. Also, the vertex indices are
			// determined using the vertices from the collision mesh. This is because the collision mesh verts are guaranteed to
			// all be in use to define at least one collision line.
			int numPoints = block.CollisionMesh.NumPoints;
			// New visuals are appended to any existing array. Callers only generate visuals when
			// the array is null, so each point gets a single label.
			if (this.VertexIndexVisuals == null) {
				this.VertexIndexVisuals = new DynamicArray<ScreenTextControlProxy>(numPoints);
			}

			Vector3[] points = block.CollisionMesh.Points;

			for (int pointIndex = 0; pointIndex < numPoints; ++pointIndex) {
				Vector3 point = points[pointIndex];
				float textSize = 1.0f; // 1 ortho-projected meter per character side length is too big, but we need to use ortho projections so they don't get distorted at edge of screen.

				// Find a suitable size so that indices do not overlap which is a serious problem when there are a lot of lines and vertex indices on screen.
				// Since we're using ortho projections, this doesn't need to take distance from camera into consideration since
				// it will always be at origin.
				ScreenTextControlProxy eachVis = new ScreenTextControlProxy(this.Scene);
				eachVis.Transform = block.CollisionMesh.TransformMatrix;
				eachVis.bVisible = false; // In order to prevent tons of unnecessary allocations, I am delaying assigning actual control. It is assigned once the command to show it is sent.

				eachVis.Text = pointIndex.ToString();

				// Compute the text's width to be less than the smaller of the two surrounding lines.
				int prevIndex = (pointIndex - 1 + numPoints) % numPoints;
				int nextIndex = (pointIndex + 1) % numPoints;
				Vector3 vec1 = point - points[prevIndex];
				float dist1 = vec1.Length();
				float dist2 = (point - points[nextIndex]).Length();
				float minDist = Math.Min(dist1, dist2);

				// The size is capped at one unit. For example, with neighbours 0.5 and 2 away, the
				// size is min(0.4, 1) = 0.4.
				float size = Math.Min(minDist * 0.8f, textSize); // This 0.8f is a multiplier so that text is slightly inset from lines at min size.

				// Only the width is set; -1 is passed for the height.
				eachVis.Size = new Vector2(size, -1f);
				eachVis.SetPosition(new Vector2(point.X, point.Y));

				eachVis.Justification = GameWork.Graphics.EImageAlignment.Center;
				this.VertexIndexVisuals.Add(eachVis);
			}
		}

		private void DestroyVertexIndexVisuals() {
			if (this.VertexIndexVisuals == null) {
				return;
			}

			foreach (ScreenTextControlProxy vis in this.VertexIndexVisuals) {
				vis.Destroy();
			}
			this.VertexIndexVisuals = null;
		}
		public void SetVertexIndexVisualsVisibility(Arena.CollisionBlock block, bool bVisible) {
			if (this.VertexIndexVisuals == null) {
				if (bVisible) {
					this.GenerateVertexIndexVisuals(block);
				}

				// Hiding visuals that were never generated creates nothing.
				if (this.VertexIndexVisuals == null) {
					return;
				}
			}

			foreach (ScreenTextControlProxy text in this.VertexIndexVisuals) {
				text.bVisible = bVisible;
			}
		}
		public void ToggleVertexIndexVisualsVisibility(Arena.CollisionBlock block) {
			bool bVisible = false;
			// With no visuals yet, they count as hidden, so the first toggle shows them.
			if (this.VertexIndexVisuals != null && this.VertexIndexVisuals.Count > 0) {
				bVisible = this.VertexIndexVisuals[0].bVisible;
			}
			this.SetVertexIndexVisualsVisibility(block, !bVisible);
		}
	}
}
