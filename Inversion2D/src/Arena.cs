/*
 * Holds one playable level, meaning its collision blocks, spawn and exit points, pickups,
 * entities, sprites and screen effects, and runs them each frame. The nested CollisionBlock builds
 * a collision mesh and outline from a vertex list and can move, rotate or spring in response to
 * the fighters attached to it. Update runs the arena script and then UpdateBlockMovement, which
 * advances active blocks in sub-steps: it finds the earliest collision time, moves every block
 * that far, records and answers the collisions, and repeats until the frame time is used or an
 * iteration cap is hit. Each block's per-frame collision fields and CollidingBlocksThisFrame carry
 * results between those steps and are cleared by ResetCollisionTags. After deserialization,
 * LoadDependencies and PostLoad must run before Start. PostLoad upgrades data from older
 * EArenaVersion values, rebuilds runtime-only arrays, GUIDs and attachments, and attaches the
 * script that Update and End call.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using GameWork;
using GameWork.Serialization;
using GameWork.Types;
using GameWork.Collision;
using Inversion2D.Physics;
using GameWork.Graphics;
using GameWork.Geometry;
using GameWork.Audio;
using GameWork.Performance;
using GameWork.Streaming;
using GameWork.NetWork;
using Steamworks;

namespace Inversion2D
{
    /// <summary>
    /// A level is saved through the disk serializer and can be deep-copied. It owns every block,
    /// point, pickup, entity and sprite, and drives their per-frame update and collision.
    /// </summary>
    [SerializerCountsBytes]
    public class Arena : GameStateObject, IDiskSerializable, IDuplicatable
    {
        #region CollisionBlock
        /// <summary>
        /// A polygonal piece of level geometry. Closed vertex lists give it a CollisionMesh for
        /// collision. Its movement fields let the Arena's sub-step loop slide it, spin it or hold
        /// it on a spring around its starting position.
        /// </summary>
        [SerializerCountsBytes]
        public class CollisionBlock: ScriptableObject
        {
            /// <summary>
            /// The Arena movement loop only tests, moves and answers collisions for blocks with
            /// this set. SetMovement and fighters attaching or detaching set it. A Stop response,
            /// or a spring block that has settled at its start, clears it.
            /// </summary>
            [DiskSerializable]
            public bool bActiveMovement = false;

            /// <summary>
            /// Used by ComputeNonSpringVelocity as the velocity change per second of time. With
            /// deltaTime 0.1, the velocity moves 8 units toward its target.
            /// </summary>
            public const float LinearAcceleration = 80.0f;
            [DiskSerializable]
            public float RotationsPerSecond = 0.0f;
            /// <summary>
            /// Converts rotations per second to radians per second for Matrix.CreateRotationZ. For
            /// example, 0.35 rotations per second gives 0.35 * 2π ≈ 2.2 radians per second.
            /// </summary>
            public float RotationRate_Rads => (float)(RotationsPerSecond * 2.0f * Math.PI);
            /// <summary>
            /// Spring steering rate used while fighters pull the block away from its start.
            /// SpringInwardAcceleration applies while it returns, and MaxSpeed caps both the spring
            /// and non-spring speeds.
            /// </summary>
            public const float SpringOutwardAcceleration = 120.0f;
            public const float SpringInwardAcceleration = 80.0f;
            public const float MaxSpeed = 50.0f;
            /// <summary>
            /// Rotations per second gained or lost each second in
            /// ComputeAngularVelocityBasedOnAttachedFighters. It is scaled down when only some of
            /// the attached fighters push the same way.
            /// </summary>
            public const float RotationalAcceleration = 0.75f;
            public const float MaxRotationsPerSecond = 0.35f;
            /// <summary>
            /// TestBlockTranslation adds these as StaticGeometry and DynamicGeometry query flags.
            /// TestAllBlocksMovementStep also uses them to choose which blocks a trial rotation may
            /// overlap.
            /// </summary>
            [DiskSerializable]
            public bool bCanCollideWithStaticBlocks = true;
            [DiskSerializable]
            public bool bCanCollideWithDynamicBlocks = true;

            /// <summary>
            /// Selects the branch taken in RespondToBlockCollision when the block's velocity has a
            /// positive component along the cached collision normal.
            /// </summary>
            [DiskSerializable]
            public EBlockCollisionResponse BlockCollisionResponse;
            /// <summary>
            /// Per sub-step collision state, reset by ResetCollisionTags. CollisionTime_ThisFrame
            /// holds the earliest time recorded by CacheBlockCollisionParameters, and
            /// CachedCollisionPlane holds the plane of that hit, oriented for this block.
            /// </summary>
            public bool bHadCollisionThisFrame = false;
            public float CollisionTime_ThisFrame;
            public Plane CachedCollisionPlane = new Plane();

            /// <summary>
            /// Bit flags. Collision decides whether the mesh gets CollideAgainstDecorative, and a
            /// block without it becomes a MeshVolumeZone in PostLoadBlocks.
            /// </summary>
            [BitField] public enum EBlockFlags { Collision = 0x01, TriggerZone = 0x02, SimpleFighterCollision = 0x04 };
            [DiskSerializable]
            public EBlockFlags Flags;

            /// <summary>
            /// Persisted copy of the block's identity. PatchOldGuid reconciles it with the
            /// inherited Guid so both hold the same value after load.
            /// </summary>
            [DiskSerializable]
            private System.Guid GUID;

            [DiskSerializable]
            public string Name;
            /// <summary>
            /// Semicolon-separated tag list. PostLoadBlocks lowercases it, and HasTag matches whole
            /// entries only.
            /// </summary>
            [DiskSerializable]
            public string Tags;
            [DiskSerializable]
            public BlockMaterial Material;
            public static readonly Color CollidableColor = Color.Tan;
            public static readonly Color NonCollidableColor = new Color(0,50,200, 255);
            /// <summary>
            /// The block's color. SetColor stores it and pushes it to the outline and debug drawer,
            /// and RefreshColor reapplies it after loading.
            /// </summary>
            [DiskSerializable]
            private Color ObjectColor = new Color(210, 180, 140, 255);//tan
            /// <summary>
            /// Editor source shape. ResizeCollisionBlocks scales these points in place, and
            /// SetSourceData replaces them together with Curves.
            /// </summary>
            [DiskSerializable]
            public Vector3[] ControlPoints;
            [DiskSerializable]
            public MeshLineSegment[] Curves;
            /// <summary>
            /// Refers to the current CollisionMesh's volume list. DetermineIntersectionEdge
            /// searches it to turn a hit volume into an index for the EdgeMap lookup.
            /// </summary>
            public DynamicArray<ConvexVolume> CollisionVolumes;

            /// <summary>
            /// Outline drawn on the debug layer. It is created only in the editor, so it is null in
            /// game and every use checks for that.
            /// </summary>
            public PolygonListControlProxy PolygonProxy;
            /// <summary>
            /// By default the block draws in both the collision and regular passes, on the arena
            /// layer, with the static-block sort order.
            /// </summary>
            [DiskSerializable]
            public GameWork.Graphics.RenderFlags RenderFlags = new GameWork.Graphics.RenderFlags(RenderCamera.ERenderPass.Collision | RenderCamera.ERenderPass.Regular, (uint)RenderLayers.Arena, ArenaSortOrder.BlockStatic);

            public CollisionBlockDebugDrawer DebugDrawer;
            [DiskSerializable]
            public DamageDescriptor InitialDamage;
            [DiskSerializable]
            public DamageDescriptor DamagePerSecond;

            /// <summary>
            /// Read only while loading. PostLoadBlocks moves it onto the CollisionMesh and then
            /// sets it to null.
            /// </summary>
            [DiskSerializable(bDeprecated = true)]
            public CollisionMesh.EdgePlaneMapping[] EdgeMap;

            /// <summary>
            /// When set, active blocks steer their velocity from the gravity of attached fighters,
            /// and attaching a fighter activates the block. The rotation flag below does the same
            /// for spin, and also reactivates the block on detach.
            /// </summary>
            [DiskSerializable]
            public bool bGravityChangesWithInteractions;
            [DiskSerializable]
            public bool bRotationRateChangesWithInteractions;

            /// <summary>
            /// A value above zero ties the block to its InitialTransform position within this
            /// radius, through ComputeSpringVelocity and ClampToSpring.
            /// </summary>
            [DiskSerializable]
            public float SpringDistance; // 0 for disabled
            /// <summary>
            /// Last combined gravity of the attached fighters. ComputeNonSpringVelocity keeps
            /// driving the block this way after every fighter has left.
            /// </summary>
            public Vector2 GravityDirection;

            // Purely visual
            [DiskSerializable]
            public float VisualExtrusion = 0.0f;

            // Replicated
            [DiskSerializable]
            public float Squishiness = 0.0f;
            [DiskSerializable]
            public float RunAngleSmoothing;
            [DiskSerializable]
            public float RunPositionSmoothing;

            /// <summary>
            /// Rest position used as the spring anchor. CacheInitialTransform sets it near the end
            /// of PostLoadBlocks, after every transform fix-up.
            /// </summary>
            public Matrix InitialTransform { get; private set; }

            public override void SetTransform(Matrix xform, Matrix inverseXform)
            {
                base.SetTransform(xform, inverseXform);
            }

            /// <summary>
            /// Advances the block by one step of its motion. The rotation for the step goes through
            /// the collision-aware Move with local motion. Attached objects are carried and other
            /// objects pushed by the translation before the block's own transform is updated. For
            /// example, Velocity (10,0,0) with deltaTime 0.1 gives a 1-unit move along X.
            /// </summary>
            public void Move(GameWorld world, float deltaTime)
            {
                Matrix angularMotion = Matrix.CreateRotationZ(RotationRate_Rads * deltaTime);
                // Passing true applies the rotation in the block's local frame, so it spins about
                // its own origin rather than the world origin.
                Move(world, angularMotion, true);

                Matrix moveOffscreenXform = Matrix.CreateTranslation(Velocity * deltaTime);
                // Attached objects are moved by the same offset as the block, which keeps fighters
                // standing on it in place relative to it.
                TranslateAttachedObjects(world, moveOffscreenXform.Translation);

                PushObjects(world, deltaTime);

                // Multiplying the translation on the right moves the block along world axes,
                // whatever its current rotation.
                Matrix desiredMat = Transform * moveOffscreenXform;
                SetTransform(desiredMat);
            }
            public void Move(GameWorld world, Matrix motion, bool bLocalMotion = false)
            {
                // Builds the query mask from dynamic, static and arena geometry plus the block's
                // own Layers, and hands it to the inherited Move overload.
                Move(world, CollisionQueryFlags.DynamicGeometry | CollisionQueryFlags.StaticGeometry | CollisionQueryFlags.Arena | Layers, motion, bLocalMotion);
            }
            /// <summary>
            /// Gives the block a velocity and spin and marks it active, so the next
            /// UpdateBlockMovement starts moving it.
            /// </summary>
            public void SetMovement(Vector3 velocity, float rotationRate)
            {
                Velocity = velocity;
                RotationsPerSecond = rotationRate;
                bActiveMovement = true;
            }

            /// <summary>
            /// Keeps the debug collision visuals and the editor outline aligned with the new
            /// Transform whenever the inherited transform changes.
            /// </summary>
            protected override void OnSetTransform()
            {
                base.OnSetTransform();

                if (DebugDrawer != null && DebugDrawer.Collisuals != null)
                {
                    DebugDrawer.Collisuals.Transform = Transform;
                }
                if (PolygonProxy != null)
                {
                    PolygonProxy.Transform = Transform;
                }
            }

            /// <summary>
            /// Snapshots the current transform as the spring anchor. ComputeSpringVelocity and
            /// ClampToSpring measure all distances from it.
            /// </summary>
            public void CacheInitialTransform()
            {
                InitialTransform = Transform;
            }

            /// <summary>
            /// Takes no scene and creates no visuals. SetScene and PostLoadBlocks create the
            /// DebugDrawer later when it is missing.
            /// </summary>
            protected CollisionBlock() : base(-1)
            { }

            /// <summary>
            /// With a scene, the editor gets an outline and the block gets an empty volume list.
            /// The DebugDrawer is created even when the scene is null.
            /// </summary>
            public CollisionBlock(GameWork.Graphics.Scene scene) : base(-1)
            {
                if (scene != null)
                {
                    if (EngineGlobalSettings.bEditor)
                    {
                        CreateOutline(scene);
                    }
                    CollisionVolumes = new DynamicArray<ConvexVolume>();
                }

                DebugDrawer = new CollisionBlockDebugDrawer(scene);
                // new Matrix() is all zeros, not the identity; texture placement comes from
                // whatever TextureTransform is assigned later.
                Material.TextureTransform = new Matrix();
            }

            private void CreateOutline(GameWork.Graphics.Scene scene)
            {
                PolygonProxy = new PolygonListControlProxy(scene, "ArenaCollisionBlock PolygonProxy");
                PolygonProxy.SetColor(Color.Sienna);
                PolygonProxy.RenderFlags.Layer = (uint)RenderLayers.Debug;
                PolygonProxy.RenderFlags.SortOrder = DebugSortOrder.ArenaBlocks;
            }

            /// <summary>
            /// Writes the transform straight to the mesh and visuals without going through the
            /// inherited SetTransform. PostLoadBlocks uses it to push a loaded transform out.
            /// </summary>
            public void SetTransform(ref Matrix xform)
            {
                CollisionMesh.SetTransform(ref xform);
                if (DebugDrawer != null)
                {
                    DebugDrawer.Collisuals.Transform = xform;
                }
                if (PolygonProxy != null)
                {
                    PolygonProxy.Transform = xform;
                }
            }
            /// <summary>
            /// Reads the transform from the CollisionMesh and copies it into the inherited
            /// Transform, so both agree. With no mesh, both become the identity.
            /// </summary>
            public override void GetTransform(out Matrix xform)
            {
                if (CollisionMesh == null)
                {
                    xform = Matrix.Identity;
                    Transform = Matrix.Identity;
                }
                else
                {
                    xform = CollisionMesh.TransformMatrix;
                    Transform = xform;
                }
            }
            /// <summary>
            /// Expects a CollisionMesh; unlike GetTransform there is no identity fallback.
            /// </summary>
            public override void GetInvTransform(out Matrix invXform)
            {
                invXform = CollisionMesh.InvTransformMatrix;
            }

            /// <summary>
            /// Moves the block's visuals into a scene. In the editor it creates a missing outline
            /// and aligns it with the mesh. Otherwise it moves the existing outline, then makes
            /// sure a DebugDrawer exists in the same scene with the block's RenderFlags.
            /// </summary>
            public override void SetScene(Scene scene)
            {
                base.SetScene(scene);

                if (PolygonProxy == null)
                {
                    if (EngineGlobalSettings.bEditor && scene != null)
                    {
                        CreateOutline(scene);
                        PolygonProxy.Transform = CollisionMesh.TransformMatrix;
                    }
                }
                else
                {
                    // Returning here also skips the DebugDrawer move and the RenderFlags copy
                    // below, which relies on the drawer having been placed with the outline.
                    if (scene == PolygonProxy.GetScene())
                    {
                        return;
                    }

                    PolygonProxy.SetScene(scene);
                }

                if (DebugDrawer == null)
                {
                    DebugDrawer = new CollisionBlockDebugDrawer(scene);
                }

                DebugDrawer.SetScene(scene);
                DebugDrawer.Collisuals.RenderFlags = RenderFlags;
            }

            /// <summary>
            /// Destroys and releases the outline and debug drawer. Later color, material and
            /// render-flag setters skip null visuals, but SetRenderingMode and
            /// UpdateTextureCoordinates use the drawer without a check.
            /// </summary>
            public void DestroyVisuals()
            {
                if (PolygonProxy != null)
                {
                    PolygonProxy.Destroy();
                    PolygonProxy = null;
                }
                if (DebugDrawer != null)
                {
                    DebugDrawer.Destroy();
                    DebugDrawer = null;
                }
            }

            protected override void OnActivated(GameWorld world)
            {
                base.OnActivated (world);

                // Writes a spawn event to the replay whenever the block becomes active. Start
                // writes the same event for blocks that were already active.
                world.TheReplaySystem.WriteBlockSpawnEvent(this);
            }

            public void RefreshColor()
            {
                SetColor(ObjectColor);
            }
            public void SetColor(Color color)
            {
                ObjectColor = color;
                if (PolygonProxy != null)
                {
                    PolygonProxy.SetColor(ObjectColor);
                }
                if (DebugDrawer != null)
                {
                    DebugDrawer.SetColor(ObjectColor);
                }
            }
            public Color GetColor()
            {
                return ObjectColor;
            }
            /// <summary>
            /// The whole BlockMaterial struct is copied into the block, then its MainMaterial is
            /// pushed to the debug drawer through the other overload.
            /// </summary>
            public void SetMaterial(BlockMaterial mat)
            {
                Material = mat;
                SetMaterial(mat.MainMaterial);
            }
            public void SetMaterial(Material mat)
            {
                Material.MainMaterial = mat;
                if (DebugDrawer != null)
                {
                    DebugDrawer.SetMaterial(mat);
                }
            }
            /// <summary>
            /// Stores the requested passes in RenderFlags. In the editor the drawer is always kept
            /// in the collision and regular passes, so hidden blocks stay editable.
            /// </summary>
            public void SetRenderPasses(RenderCamera.ERenderPass supportedPasses)
            {
                RenderFlags.SupportedRenderPasses = supportedPasses;
                if (DebugDrawer != null)
                {
                    if (EngineGlobalSettings.bEditor)
                    {
                        // Force visible in editor for editing
                        DebugDrawer.SetRenderPasses(RenderCamera.ERenderPass.Collision | RenderCamera.ERenderPass.Regular);
                    }
                    else
                    {
                        DebugDrawer.SetRenderPasses(supportedPasses);
                    }
                }
            }
            public void SetRenderLayer(uint layer)
            {
                RenderFlags.Layer = layer;
                if (DebugDrawer != null && DebugDrawer.Collisuals != null)
                {
                    DebugDrawer.Collisuals.RenderFlags.Layer = layer;
                }
            }
            public void SetSortOrder(int sortOrder)
            {
                RenderFlags.SortOrder = sortOrder;
                if (DebugDrawer != null && DebugDrawer.Collisuals != null)
                {
                    DebugDrawer.Collisuals.RenderFlags.SortOrder = sortOrder;
                }
            }
            public enum ERenderingMode { Solid, Wireframe };
            public void SetRenderingMode(ERenderingMode mode)
            {
                // Solid maps to the filled wireframe mode and Wireframe to plain lines;
                // DebugDrawer and Collisuals must exist.
                DebugDrawer.Collisuals.RenderMode = mode == ERenderingMode.Solid ? PolygonList.ERenderMode.WireframeFilled : PolygonList.ERenderMode.Wireframe;
            }
            /// <summary>
            /// In the editor, a block without the Collision flag may render solid only if its
            /// drawer has a material. Every other case allows solid.
            /// </summary>
            public bool AllowsSolidRenderingMode()
            {
                var bHasCollision = (Flags & EBlockFlags.Collision) != 0;
                // Parsed as (Material == null) == false, so it is true when the drawer has a
                // material.
                var bHasMaterial = DebugDrawer.Collisuals.Material == null == false;
                if (EngineGlobalSettings.bEditor && !bHasCollision)
                {
                    return bHasMaterial;
                }
                else
                {
                    return true;
                }
            }

            public bool DoesDamage()
            {
                // Compares the larger of the two damage amounts with zero. For example, initial 0
                // and per-second 5 gives 5, so the block does damage.
                return 0.0f != Math.Max(InitialDamage.DamageAmount, DamagePerSecond.DamageAmount);
            }

            /// <summary>
            /// Walks the semicolon-separated entries of Tags and reports whether one equals tag
            /// exactly. The comparison is case-sensitive, which is why both Tags and
            /// FindBlocksByTag lowercase first. A null or blank Tags gives false; a null tag throws
            /// when its Length is read.
            /// </summary>
            public bool HasTag(string tag)
            {
                if (string.IsNullOrWhiteSpace(Tags))
                {
                    return false;
                }

                int tagLength = tag.Length;
                int tagsLength = Tags.Length;
                int start = 0;
                while (start < tagsLength)
                {
                    // The end of the current entry is the next semicolon, or the end of the string
                    // for the last entry.
                    int end = Tags.IndexOf(';', start);
                    if (end < 0)
                    {
                        end = tagsLength;
                    }
                    // The entry must be as long as tag and tag must begin exactly at its start.
                    // For Tags "lava;spikes" and tag "spikes", the first entry has length 4, so it
                    // fails. The next starts at 5, has length 6, and IndexOf returns 5, so the
                    // result is true.
                    if (end - start == tagLength && Tags.IndexOf(tag, start) == start)
                    {
                        return true;
                    }
                    // Skips past the semicolon. A trailing semicolon ends the loop because start
                    // then equals the length.
                    start = end + 1;
                }
                return false;
            }

            /// <summary>
            /// Makes the inherited Guid and the persisted GUID agree. A non-empty Guid wins, then a
            /// non-empty GUID. If both are empty, a failure is logged and a fresh guid is generated
            /// for both.
            /// </summary>
            public void PatchOldGuid()
            {
                if (System.Guid.Empty != Guid)
                {
                    GUID = Guid;
                    return;
                }
                if (System.Guid.Empty != GUID)
                {
                    Guid = GUID;
                    return;
                }

                Logger.LogFailure("Patching guid to empty guid! Bad!");
                Guid = TypeHelpers.CreateGuid();
                GUID = Guid;
            }

            public override void SetOwningClient(NetworkClient client)
            {
                base.SetOwningClient(client);
            }

            /// <summary>
            /// Recomputes the drawer's texture coordinates from the current BlockMaterial, so the
            /// DebugDrawer must exist.
            /// </summary>
            public void UpdateTextureCoordinates()
            {
                DebugDrawer.UpdateTextureCoordinates(Material);
            }

            /// <summary>
            /// Copies the new control points and curves out of the dynamic arrays, storing an empty
            /// curve list as null, then rebuilds the outline and mesh. It returns false only for a
            /// closed shape with fewer than three vertices.
            /// </summary>
            public bool SetSourceData(DynamicArray<Vector3> newControlPoints, DynamicArray<MeshLineSegment> newCurves, DynamicArray<Vector3> newVertices, bool bClosed, Matrix transform)
            {
                ControlPoints = newControlPoints.CopyToNativeArray();
                Curves = newCurves.Count > 0 ? newCurves.CopyToNativeArray() : null;
                return GenerateDataFromMesh(newVertices, bClosed, transform);
            }

            /// <summary>
            /// Like SetSourceData, but it keeps the caller's arrays by reference, so later changes
            /// to them show in the block, and it uses the full vertex array length.
            /// </summary>
            public bool SetSourceData_Direct(Vector3[] newControlPoints, MeshLineSegment[] newCurves, 
                Vector3[] newVertices, bool bClosed, Matrix transform)
            {
                ControlPoints = newControlPoints;
                Curves = newCurves;
                return GenerateDataFromMesh(newVertices, newVertices.Length, bClosed, transform);
            }

            bool GenerateDataFromMesh(DynamicArray<Vector3> meshVertices, bool bClosed, Matrix transform)
            {
                return GenerateDataFromMesh(meshVertices.Data, meshVertices.Count, bClosed, transform);
            }
            /// <summary>
            /// Always clears the previous mesh and visuals first, so a failed or open rebuild
            /// leaves CollisionMesh null. The outline is rebuilt whenever one exists. Only a closed
            /// shape with at least three vertices gets a collision mesh; for example, a closed
            /// two-vertex shape returns false.
            /// </summary>
            bool GenerateDataFromMesh(Vector3[] meshVertices, int vertCount, bool bClosed, Matrix transform)
            {
                ClearGeneratedData();

                if (PolygonProxy != null)
                {
                    SetUpLineProxy(meshVertices, vertCount, bClosed);
                }

                // An open outline reports success but leaves the block with no CollisionMesh, so
                // it takes part in no collision.
                if (!bClosed)
                {
                    // Don't try to make collision mesh for open meshes
                    return true;
                }

                if (vertCount < 3)
                {
                    return false;
                }

                GenerateCollisionMesh(meshVertices, vertCount, false, transform);

                return true;
            }

            public void GenerateCollisionMesh(DynamicArray<Vector3> vertices, Matrix transform)
            { GenerateCollisionMesh(vertices.Data, vertices.Count, false, transform); }
            /// <summary>
            /// Builds a fresh CollisionMesh from the vertices under transform and points
            /// CollisionVolumes at its volume list. It then syncs the decorative-collision flag
            /// with the block's Collision flag and feeds the polygons to the debug drawer.
            /// </summary>
            public void GenerateCollisionMesh(Vector3[] vertices, int numVertices, bool bCopyVerts, Matrix transform)
            {
                CollisionMesh = new CollisionMesh(transform, vertices, numVertices, null, null, null, null, null, bCopyVerts);
                CollisionVolumes = CollisionMesh.CollisionVolumes;

                // Only blocks with the Collision flag collide against decorative meshes; clearing
                // the flag also clears it on the mesh.
                if ((Flags & EBlockFlags.Collision) != 0)
                {
                    CollisionMesh.Flags |= CollisionMesh.EFlags.CollideAgainstDecorative;
                }
                else
                {
                    CollisionMesh.Flags &= ~CollisionMesh.EFlags.CollideAgainstDecorative;
                }

                if (DebugDrawer != null)
                {
                    DebugDrawer.AddCollisionDebugMesh(CollisionMesh.CollisionPolys, CollisionMesh.Points, transform, Material);
                }

                // Keeps the inherited Transform in step with the transform the mesh was built
                // with.
                Transform = transform;
            }

            /// <summary>
            /// Empties the outline polygons and debug geometry and drops the mesh.
            /// GenerateDataFromMesh calls it before rebuilding.
            /// </summary>
            void ClearGeneratedData()
            {
                if (PolygonProxy != null)
                {
                    PolygonProxy.Polygons.Count = 0;
                }
                if (DebugDrawer != null)
                {
                    DebugDrawer.Clear();
                }
                CollisionMesh = null;
            }

            /// <summary>
            /// Builds a closed outline from the current collision mesh points, creating the outline
            /// in the drawer's scene if needed. It needs both a DebugDrawer and a CollisionMesh.
            /// </summary>
            public void CreateLineProxy()
            {
                if (PolygonProxy == null)
                {
                    CreateOutline(DebugDrawer.GetScene());
                }

                PolygonProxy.Polygons.Capacity = 1;
                SetUpLineProxy(CollisionMesh.Points, CollisionMesh.NumPoints, true);
            }
            
            /// <summary>
            /// Replaces the outline with a single polygon through the given vertices. The outline
            /// starts at the identity transform and is then aligned with the mesh when a mesh
            /// already exists.
            /// </summary>
            void SetUpLineProxy(Vector3[] vertices, int numVertices, bool bClosed)
            {
                PolygonProxy.Polygons.Count = 0;
                var polygon = new RenderPolygon(numVertices);
                polygon.bClosed = bClosed;
                for(int i = 0; i < numVertices; i++)
                {
                    polygon.AddPoint(vertices[i]);
                }

                PolygonProxy.Polygons.Add(polygon);
                PolygonProxy.Transform = Matrix.Identity;
                PolygonProxy.bVisible = true;
                if (CollisionMesh != null)
                {
                    PolygonProxy.Transform = CollisionMesh.TransformMatrix;
                }
            }
            void SetUpLineProxy(DynamicArray<Vector3> vertices, bool bClosed)
            {
                SetUpLineProxy(vertices.Data, vertices.Count, bClosed);
            }

            public override void OnObjectAttached(ref Attachment a)
            {
                base.OnObjectAttached(ref a);
                // A fighter landing on a block that reacts to fighters switches it to active
                // movement, so UpdateInteractableBlocks starts steering it.
                if ((bGravityChangesWithInteractions || bRotationRateChangesWithInteractions) && a.Attached is Fighter)
                {
                    // Auto activate from passive.
                    bActiveMovement = true;
                }
            }

            public override void OnObjectDetached(Attachment a)
            {
                base.OnObjectDetached(a);
                // Only blocks whose spin reacts to fighters are reactivated on detach, so a
                // spinning block keeps updating and can slow down after the last fighter leaves.
                if (bRotationRateChangesWithInteractions && a.Attached is Fighter)
                {
                    // Auto activate from passive.
                    bActiveMovement = true;
                }
            }

            /// <summary>
            /// Turns the serialized attachment guids into object references by looking each one up
            /// in the arena. It then tells each found object what it is attached to. Lookups that
            /// fail leave the entry null after the assert.
            /// </summary>
            public void FindAttachments(Arena arena)
            {
                if (Attachments == null)
                {
                    return;
                }

                for (int i = 0; i < Attachments.Count; i++)
                {
                    Logger.Assert(null == Attachments[i].Attached, "Trying to find attachments for a block when it already has one or more attached objects assigned");
                    Logger.Assert(System.Guid.Empty != Attachments[i].ObjectGuid, "CollisionBlock was serialized with empty-guid attachment");
                    // Can find blocks, spawn points, exit points, pickups and volume zones.
                    // PostLoadBlocks patches every block's GUID before any call, so block lookups
                    // see the final ids.
                    ScriptableObject attached = arena.FindScriptableObjectByGuid(Attachments[i].ObjectGuid);
                    Logger.Assert(attached != null, "No attachable object found for block attachment guid");
                    // Writes through Data so the stored attachment element itself receives the
                    // reference.
                    Attachments.Data[i].Attached = attached;
                    if (attached != null)
                    {
                        attached.SetAttachedTo(this);
                    }
                }
            }

            public override void Destroy(GameWorld world)
            {
                // Releases visuals and drops the source and collision data before the inherited
                // Destroy runs.
                DestroyVisuals();
                ControlPoints = null;
                Curves = null;
                CollisionMesh = null;
                base.Destroy(world);
            }

            /// <summary>
            /// Called only for active blocks, once per frame with the whole frame time. Each
            /// interaction flag enables its own part, so a block can react in translation, in
            /// rotation, or both.
            /// </summary>
            public void UpdateMovementBasedOnAttachedFighters(GameWorld world, float deltaTime)
            {
                if (bGravityChangesWithInteractions)
                {
                    ComputeVelocityBasedOnAttachedFighters(world, deltaTime);
                }
                if (bRotationRateChangesWithInteractions)
                {
                    ComputeAngularVelocityBasedOnAttachedFighters(world, deltaTime);
                }
            }

            void ComputeVelocityBasedOnAttachedFighters(GameWorld world, float deltaTime)
            {
                // Step 1: Find stuff interacting with this platform.
                int numAttachedFighters = 0;
                // Sums the gravity directions of the attached fighters. For example, fighters with
                // gravity (0,-1) and (1,0) give (1,-1); two opposite fighters cancel to zero.
                Vector2 combinedFighterDir = Vector2.Zero;
                for (int i = 0; i < Attachments.Count; i++)
                {
                    Fighter fighter = Attachments[i].Attached as Fighter;
                    if (fighter != null)
                    {
                        numAttachedFighters++;

                        // Add up directions.
                        combinedFighterDir += fighter.GravityDirection;
                    }
                }

                // A positive spring distance chooses the tethered model. Otherwise the block
                // drifts freely in the combined gravity direction.
                if (SpringDistance > 0)
                {
                    ComputeSpringVelocity(world, deltaTime, numAttachedFighters, combinedFighterDir);
                }
                else
                {
                    ComputeNonSpringVelocity(world, deltaTime, numAttachedFighters, combinedFighterDir);
                }
            }

            /// <summary>
            /// Steers a spring block's velocity. With no net pull, the goal is its start position.
            /// With a net pull, the goal is the point SpringDistance away along the pull. The
            /// velocity turns toward MaxSpeed in that direction by at most accel * deltaTime. It
            /// then slows near the goal or while returning, and stops when settled.
            /// </summary>
            void ComputeSpringVelocity(GameWorld world, float deltaTime, int fighterCount, Vector2 combinedFighterDir)
            {
                Vector3 distFromStart = Transform.Translation - InitialTransform.Translation; // float relative to block's init translation.
                float distFromStartLength = distFromStart.Length();
                // Fraction of the spring already used: 1 unit out on a 4-unit spring gives 0.25.
                float pctSpringAway = distFromStartLength / SpringDistance;

                // A combined direction shorter than 0.125 (squared length under 1/64) counts as no
                // pull, as with two fighters pulling opposite ways.
                bool bStationaryGoal = fighterCount == 0 || combinedFighterDir.LengthSquared() < 0.015625f;
                float accel;
                Vector3 desiredPos;
                if (bStationaryGoal)
                {
                    // Default to initalTransform position.
                    desiredPos = InitialTransform.Translation;
                    accel = SpringInwardAcceleration;
                }
                else
                {
                    // If we're interacting, then move to the desired position.
                    desiredPos = InitialTransform.Translation + new Vector3(Vector2.Normalize(combinedFighterDir) * SpringDistance, 0);
                    accel = SpringOutwardAcceleration;
                }

                // Update velocity to move towards desirable location.
                Vector3 diffToGoal = desiredPos - Transform.Translation;

                // Desired velocity is full MaxSpeed toward the goal, or zero when already exactly
                // on it.
                Vector3 desiredVelocity = Vector3.Zero;
                if (diffToGoal.LengthSquared() > 0)
                {
                    desiredVelocity = Vector3.Normalize(diffToGoal) * MaxSpeed;
                }

                // Largest velocity change for this step. At 1/60 s with outward acceleration 120,
                // that is 2 units per second.
                float deltaSpeed = deltaTime * accel;
                Vector3 diffToVelocity = desiredVelocity - Velocity;
                // The step is limited to the remaining difference, so the velocity never passes
                // the desired velocity.
                if (diffToVelocity.LengthSquared() > deltaSpeed * deltaSpeed)
                {
                    diffToVelocity = Vector3.Normalize(diffToVelocity) * deltaSpeed;
                }
                Velocity = Velocity + diffToVelocity;

                // Clamp speed if we overshot the target.
                float distLeftToTravel = (desiredPos - Transform.Translation).Length();

                // Slowdown if we're close to the arriving.
                // Get speed up/maintain if we're moving back towards the starting point & someone is pulling us.
                // Slow down slightly if no one is pulling us, but we're moving away from the start point.
                float targetVelocityMag = 1.0f;
                float maxSpeedModifier = 1.0f;
                // A zero dot product (no velocity, or at the start) counts as not moving toward
                // the center.
                bool bMovingTowardsCenter = Math.Sign( Vector3.Dot(Velocity, distFromStart) ) < 0;
                if (!bMovingTowardsCenter)
                {
                    // Moving outward lowers the speed cap near the goal: 1 unit left on a 4-unit
                    // spring gives 1 * 2 / 4 = 0.5, so the cap is 25.
                    maxSpeedModifier = MiscMath.Clamp(distLeftToTravel * 2.0f / SpringDistance, 0.0f, 1.0f);
                }
                else
                if (bStationaryGoal || Vector3.Dot(Velocity, new Vector3(combinedFighterDir,0.0f)) < -0.1f)
                {
                    // Slow down when we leave the goal.
                    targetVelocityMag = 0.5f + 0.5f * MiscMath.Clamp(pctSpringAway / 0.1f,0.0f,1.0f);
                }

                // The damping factor is applied on every call, so while it is below 1 the speed
                // shrinks each frame.
                Velocity *= targetVelocityMag;

                // Clamp our speed.
                float maxSpeedSqr = MaxSpeed * maxSpeedModifier;
                // The cap is MaxSpeed scaled by the approach modifier; the squared length is
                // compared with the squared cap.
                if (Velocity.LengthSquared() > maxSpeedSqr * maxSpeedSqr)
                {
                    Velocity = Vector3.Normalize(Velocity) * maxSpeedSqr;
                }

                // Jitter cleanup.
                if (Velocity.LengthSquared() < 0.1f && targetVelocityMag < 1.0f)
                {
                    // Tiny damped speeds are dropped to zero.
                    Velocity = Vector3.Zero;
                    // Once the block is within 0.02 of its start as well, it leaves active
                    // movement until a fighter or collision reactivates it.
                    if (distFromStartLength < 0.02f)
                    {
                        // Disable moving state.
                        bActiveMovement = false;
                    }
                }
            }

            /// <summary>
            /// Steers a free block toward MaxSpeed along the fighters' combined gravity. The
            /// remembered GravityDirection is used when nobody is attached, and a zero direction
            /// makes the target zero velocity.
            /// </summary>
            void ComputeNonSpringVelocity(GameWorld world, float deltaTime, int fighterCount, Vector2 combinedFighterDir)
            {
                const float accel = LinearAcceleration;
                if (fighterCount > 0)
                {
                    // Stores the fighters' combined direction so the block keeps heading that way
                    // after they leave.
                    GravityDirection = combinedFighterDir;
                }
                else
                {
                    combinedFighterDir = GravityDirection;
                }

                Vector3 desiredVelocity;
                if (combinedFighterDir.LengthSquared() > 0.0f)
                {
                    desiredVelocity = new Vector3(Vector2.Normalize(combinedFighterDir) * MaxSpeed, 0.0f);
                }
                else
                {
                    desiredVelocity = Vector3.Zero;
                }

                // Whenever the velocity differs from the target, it moves by exactly accel *
                // deltaTime toward it. At deltaTime 0.1 that is 8 units, then the speed is capped
                // at MaxSpeed.
                float deltaSpeed = deltaTime * accel;
                Vector3 diffToVelocity = desiredVelocity - Velocity;
                if (diffToVelocity.LengthSquared() > 0.0f)
                {
                    diffToVelocity = Vector3.Normalize(diffToVelocity) * deltaSpeed;
                }
                Velocity = Velocity + diffToVelocity;

                // Clamp our speed.
                if (Velocity.LengthSquared() > MaxSpeed * MaxSpeed)
                {
                    Velocity = Vector3.Normalize(Velocity) * MaxSpeed;
                }
            }

            /// <summary>
            /// Changes the spin from the attached fighters. Each fighter votes +1, -1 or 0 by the
            /// sign of the Z part of the cross product of its offset from the block with its
            /// gravity. The net vote sets the direction of acceleration, the share of fighters that
            /// agree scales it, and the result is clamped to MaxRotationsPerSecond.
            /// </summary>
            void ComputeAngularVelocityBasedOnAttachedFighters(GameWorld world, float deltaTime)
            {
                const float accel = RotationalAcceleration;

                float numAttachedFighters = 0;
                float combinedAngularVel = 0.0f;

                for (int i = 0; i < Attachments.Count; i++)
                {
                    Fighter fighter = Attachments[i].Attached as Fighter;
                    if (fighter != null)
                    {
                        numAttachedFighters++;

                        Vector3 posDiff = fighter.Transform.Translation - Transform.Translation;
                        Vector3 fighterGravityDir = new Vector3(fighter.GravityDirection, 0.0f);

                        // For a fighter at offset (2,0) with gravity (0,-1), the Z part is 2 * -1
                        // - 0 * 0 = -2, so its vote is -1.
                        Vector3 angularAccOfFighter = Vector3.Cross(posDiff, fighterGravityDir);

                        float rotationDirection = Math.Sign( angularAccOfFighter.Z );
                        combinedAngularVel += rotationDirection;
                    }
                }

                // Only the sign of the net vote matters for the target: any net push aims at full
                // MaxRotationsPerSecond in that direction.
                float desiredRotationsPerSecond = Math.Sign(combinedAngularVel) * MaxRotationsPerSecond;

                float rotationalDirection;
                // With a net push, acceleration points toward the pushed direction. With none,
                // acceleration opposes the current spin, so the block winds down.
                if (desiredRotationsPerSecond != 0.0f)
                {
                    rotationalDirection = accel * Math.Sign(desiredRotationsPerSecond);
                }
                else
                {
                    // Gradually decelerate if no one is pushing us.
                    rotationalDirection = accel * -Math.Sign(RotationsPerSecond);
                }

                // Scales by the fraction of fighters in agreement: three fighters voting +1, +1
                // and -1 give 1/3 of the acceleration. Any net vote means at least one fighter
                // counted, so the division is never by zero.
                if (Math.Abs(combinedAngularVel) > 0.015625f)
                {
                    // Scale by # of controllers involved.
                    float controllerPercent = Math.Abs(combinedAngularVel) / numAttachedFighters;
                    rotationalDirection *= controllerPercent;
                }

                // Applies the change for this step: 0.75 * 0.1 s adds 0.075 rotations per second.
                float deltaRotationRate = rotationalDirection * deltaTime;
                RotationsPerSecond = RotationsPerSecond + deltaRotationRate;

                // Bound the rotation rate & snap to 0.
                if (Math.Abs(RotationsPerSecond) > MaxRotationsPerSecond)
                {
                    // Keeps the spin inside ±MaxRotationsPerSecond with the same sign.
                    RotationsPerSecond = Math.Sign(RotationsPerSecond) * MaxRotationsPerSecond;
                }
                if (Math.Abs(RotationsPerSecond) < 0.015625f && Math.Abs(combinedAngularVel) < 0.015625f)
                {
                    // A spin under 1/64 rotations per second with no net push snaps to exactly
                    // zero, so the block does not creep forever.
                    RotationsPerSecond = 0.0f;
                }
            }

            public void ClampToSpring(GameWorld world, float deltaTime)
            {
                // Clamp us correctly to be within our spring.
                Vector3 desiredPos = Transform.Translation + Velocity * deltaTime;
                // Predicts next position's offset from the spring anchor if the current velocity
                // is kept for deltaTime.
                Vector3 desiredDist = desiredPos - InitialTransform.Translation;
                float desiredDistLength = desiredDist.Length();
                // If the prediction leaves the spring radius, the velocity is replaced by one that
                // lands exactly on the radius. With the anchor at the origin, a radius of 4, the
                // block at (3,0), velocity (20,0) and deltaTime 0.1, the prediction (5,0) becomes
                // (4,0) and the velocity becomes (10,0).
                if (desiredDistLength > SpringDistance)
                {
                    // Project desiered position onto the spring.
                    var diffFromCenter = Vector3.Normalize(desiredDist) * SpringDistance;
                    var refixedPos = InitialTransform.Translation + diffFromCenter;
                    var refixedMove = refixedPos - Transform.Translation;
                    if (deltaTime > 0.0f)
                    {
                            Velocity = refixedMove / deltaTime;
                    }
                    else
                    {
                        // A zero time step cannot be divided by, so the block simply stops.
                        Velocity = Vector3.Zero;
                    }
                }
            }
        }
        #endregion

        #region EBlockCollisionResponse
        /// <summary>
        /// Reactions used by RespondToBlockCollision. Stop halts the block and deactivates it.
        /// Reverse flips velocity and spin. Slide removes the normal part of the velocity and
        /// applies friction. ZeroSpeed halts the block but leaves it active.
        /// </summary>
        public enum EBlockCollisionResponse
        {
            Stop,
            Reverse,
            Slide,
            ZeroSpeed
        };
        #endregion

        /// <summary>
        /// Used by the paper grain code to scale overlay texture coordinates to world units.
        /// </summary>
        public const float DefaultWorldPixelDensity = 30.0f; // pixels per world unit
        /// <summary>
        /// Newest entry of EArenaVersion; PostLoad treats lower stored versions as needing
        /// upgrades.
        /// </summary>
        public const EArenaVersion CurrentArenaVersion = EArenaVersion.BlockGuidUnification;
        public const float PaperGrainPixelDensity = 30.0f; // pixels per world unit

        /// <summary>
        /// Master sprite list saved with the level. CloudSprites and WaterSprites are subsets
        /// chosen by animation flags and are rebuilt in PostLoadSprites.
        /// </summary>
        [DiskSerializable]
        public DynamicArray<Sprite2DAnimating> Sprites;
        public DynamicArray <GameSprite> CloudSprites;
        public DynamicArray<GameSprite> WaterSprites;

        /// <summary>
        /// Linear search by guid. The match is cast to GameSprite, which throws if it is still a
        /// plain Sprite2DAnimating; PostLoadSprites converts those during load.
        /// </summary>
        public GameSprite GetSprite(Guid guid)
        {
            for (int i = 0; i < Sprites.Count; i++)
            {
                if (Sprites[i].SpriteGuid.Equals(guid))
                {
                    return (GameSprite)Sprites[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a sprite once per guid, creating the lists on first use. It registers the sprite
        /// with the scene when one is attached and files it into the cloud and water subsets by its
        /// animation flags.
        /// </summary>
        public void AddSprite(GameSprite sprite)
        {
            if (Sprites == null)
            {
                Sprites = new DynamicArray<Sprite2DAnimating>();
            }
            if (CloudSprites == null)
            {
                CloudSprites = new DynamicArray<GameSprite>();
            }
            if (WaterSprites == null)
            {
                WaterSprites = new DynamicArray<GameSprite>();
            }

            int foundIdx = -1;
            for (int i = 0; i < Sprites.Count; i++)
            {
                if (Sprites[i].SpriteGuid.Equals(sprite.SpriteGuid))
                {
                    foundIdx = i;
                    break;
                }
            }

            // A sprite whose guid is already present is ignored, including a different object with
            // the same guid.
            if (foundIdx != -1)
            {
                return;
            }

            Sprites.Add(sprite);
            if (Scene != null)
            {
                Scene.AddAnimatingSprite(sprite);
            }
            GameSprite gSprite = sprite;
            // A sprite with both flags is filed in both subsets.
            if ((gSprite.AnimFlags & GameSprite.AnimationFlags.Clouds) != 0)
            {
                AddCloudSprite(gSprite);
            }
            if ((gSprite.AnimFlags & GameSprite.AnimationFlags.Water) != 0)
            {
                AddWaterSprite(gSprite);
            }
        }
        private void AddCloudSprite(GameSprite sprite)
        {
            CloudSprites.Add(sprite);
        }
        private void AddWaterSprite(GameSprite sprite)
        {
            WaterSprites.Add(sprite);
        }

        /// <summary>
        /// Deactivates the sprite and removes the first entry with its guid from each list. The
        /// scene registration is removed only when the master list held it, and that step uses
        /// Scene without a null check.
        /// </summary>
        public void RemoveSprite(GameSprite sprite)
        {
            sprite.bActive = false;

            for (int i = 0; i < CloudSprites.Count; i++)
            {
                if (CloudSprites[i].SpriteGuid.Equals(sprite.SpriteGuid))
                {
                    CloudSprites.RemoveNoOrder(i);
                    break;
                }
            }
            for (int i = 0; i < WaterSprites.Count; i++)
            {
                if (WaterSprites[i].SpriteGuid.Equals(sprite.SpriteGuid))
                {
                    WaterSprites.RemoveNoOrder(i);
                    break;
                }
            }
            for (int i = 0; i < Sprites.Count; i++)
            {
                if (Sprites[i].SpriteGuid.Equals(sprite.SpriteGuid))
                {
                    Sprites.RemoveNoOrder(i);
                    Scene.RemoveAnimatingSprite(sprite);
                    return;
                }
            }
        }
        /// <summary>
        /// Cap on sub-step iterations per frame. When it is reached, all remaining time is spent in
        /// one PerformFinalBlockMovementStep.
        /// </summary>
        public int MaxBlockCollisionSteps = 10;
        /// <summary>
        /// Iterations used by the last UpdateBlockMovement call, counting the final step.
        /// </summary>
        public int NumCollisionIterationsThisFrame;
        /// <summary>
        /// Blocks recorded by NoteCollision since the start of the current UpdateBlockMovement;
        /// each block appears once.
        /// </summary>
        DynamicArray<CollisionBlock> _CollidingBlocksThisFrame = new DynamicArray<CollisionBlock>(100);
        public DynamicArray<CollisionBlock> CollidingBlocksThisFrame
        {
            get { return _CollidingBlocksThisFrame; }
        }

        /// <summary>
        /// Moves all active blocks through the frame in collision-limited sub-steps. Each pass
        /// tests the remaining time, moves everyone up to the earliest collision, and answers the
        /// blocks hit at that instant. A pass finding a collision at time zero halves the test
        /// window for the next pass. The body runs at least once, even for zero time.
        /// </summary>
        public void UpdateBlockMovement(GameWorld world, float totalMovementTime)
        {
            EventTimings.MasterTimings.BlockMovementTimes.RecordStartTime();
            var timer = new PerformanceWarningTimer("UpdateBlockMovement", 0.0025f);
            timer.Start();

            // Collision records are per frame, so the list is emptied before any test.
            CollidingBlocksThisFrame.Count = 0;
            ResetCollisionTags();

            // Velocities and spin are updated once from attached fighters, using the whole frame
            // time, before any sub-step.
            UpdateInteractableBlocks(world, totalMovementTime);

            float curMoveTime = 0;
            float moveTimeStep = 1.0f;
            // For example, with 1/60 s to use, a first hit found at 0.004 s moves everyone 0.004
            // s. The next pass then tests the remaining 0.0127 s.
            NumCollisionIterationsThisFrame = 0;
            do
            {
                NumCollisionIterationsThisFrame++;

                // With the default cap of 10, the tenth pass goes straight to the final step, so
                // at most nine tested sub-steps happen per frame.
                if (NumCollisionIterationsThisFrame >= MaxBlockCollisionSteps)
                {
                    // Use all time remaining.
                    var peekMoveTime = totalMovementTime - curMoveTime;
                    // The final step moves each block by its own collision-limited time and
                    // separates blocks still in contact, then all recorded collisions are
                    // answered.
                    PerformFinalBlockMovementStep(world, peekMoveTime);
                    RespondToAllBlockCollisions(world, peekMoveTime);
                    break;
                }


                // Test window is the remaining time times moveTimeStep, which goes 1, 0.5, 0.25
                // and so on while passes keep hitting at time zero.
                float testCollisionTime = (totalMovementTime - curMoveTime) * moveTimeStep;

                // Test to see if we're about to collide this frans.
                float firstCollisionTime = TestAllBlocksMovementStep(world, testCollisionTime);

                // If not, take that time step forward.
                if (firstCollisionTime > 0)
                {
                    // Only a positive time moves blocks and advances the clock, and success resets
                    // the window to the full remaining time.
                    MoveBlocks_NoCollision(world, firstCollisionTime);
                    curMoveTime = curMoveTime + firstCollisionTime;
                    moveTimeStep = 1.0f;
                }
                else
                {
                    // Half time-step
                    moveTimeStep *= 0.5f;
                }

                // Find everyone who's colliding this iteration.
                FindFirstColliders(world, firstCollisionTime);

                // If is a collision, respond and continue.
                RespondToAllBlockCollisions(world, firstCollisionTime);

                // Clears per-block times, flags and planes so the next pass records only its own
                // collisions.
                ResetCollisionTags();
            } while (curMoveTime < totalMovementTime);

            timer.Stop();
            EventTimings.MasterTimings.BlockMovementTimes.RecordEndTime();
        }

        /// <summary>
        /// Records as colliding the blocks whose cached earliest time exactly equals the step just
        /// taken, so only the blocks whose hit ended the step get a response.
        /// </summary>
        void FindFirstColliders(GameWorld world, float firstCollisionTime)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (firstCollisionTime == block.CollisionTime_ThisFrame)
                {
                    NoteCollision(world, block, block.CollisionTime_ThisFrame, block.CachedCollisionPlane);
                }
            }
        }

        /// <summary>
        /// float.MaxValue means no collision yet, so any real time recorded by
        /// CacheBlockCollisionParameters replaces it.
        /// </summary>
        void ResetCollisionTags()
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                block.CollisionTime_ThisFrame = float.MaxValue;
                block.bHadCollisionThisFrame = false;
                block.CachedCollisionPlane = new Plane();
            }
        }

        /// <summary>
        /// Applies fighter-driven velocity and spin changes to each active block before the
        /// sub-step loop.
        /// </summary>
        void UpdateInteractableBlocks(GameWorld world, float deltaTime)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (block.bActiveMovement)
                {
                    block.UpdateMovementBasedOnAttachedFighters(world, deltaTime);
                }
            }
        }
        /// <summary>
        /// Returns the longest time, up to stepDelta, that every active block can move before a
        /// collision. Each rotating block is first trial-rotated, and if that overlaps another
        /// block the shared step drops to zero. Each block then sweeps its translation, which can
        /// only shrink the step further, and potential hits are cached on both blocks.
        /// </summary>
        float TestAllBlocksMovementStep(GameWorld world, float stepDelta)
        {
            var timer = new PerformanceWarningTimer("TestAllBlocksMovementStep", 0.0025f);
            timer.Start();
            // Find min time to first collision.
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (block.bActiveMovement)
                {
                    // Saved so the trial rotation can be undone; the real move happens later in
                    // MoveBlocks_NoCollision.
                    Matrix xFormOriginal = block.CollisionMesh.TransformMatrix;
                    Matrix invXFormOriginal = block.CollisionMesh.InvTransformMatrix;
                    var bRotates = 0.0f != block.RotationRate_Rads;
                    if (bRotates)
                    {
                        block.GetInvTransform(out var invTransform);
                        Matrix angularMotion = Matrix.CreateRotationZ(block.RotationRate_Rads * stepDelta);

                        // Multiplying the rotation on the left spins the block about its own
                        // origin, by the angle it would turn during this step.
                        block.SetTransform(angularMotion * block.Transform);
                        if (block.bCanCollideWithStaticBlocks || block.bCanCollideWithDynamicBlocks)
                        {
                            // The overlap test only covers the block kinds this block is allowed
                            // to hit.
                            var badCollision = world.TheArena.GetOverlappingCollisionBlock(block.CollisionMesh, block.Layers, block.bCanCollideWithStaticBlocks, block.bCanCollideWithDynamicBlocks);
                            if (badCollision != null)
                            {
                                block.SetTransform(xFormOriginal, invXFormOriginal);
                                // stepDelta is carried from block to block, so one blocked
                                // rotation makes the whole pass step zero, and UpdateBlockMovement
                                // then halves its window.
                                stepDelta = 0.0f;
                            }
                        }
                    }
                    // Passing false adds the relative-velocity flag, so other moving blocks are
                    // tested by the velocity difference.
                    var res = TestBlockTranslation(world, block, ref stepDelta, false);
                    if (bRotates)
                    {
                        // Undoes the trial rotation so the test leaves the block where it was.
                        block.SetTransform(xFormOriginal, invXFormOriginal);
                    }

                    // Remember our collision parameters.
                    if (res.ArenaResult.Block != null)
                    {
                        NotePotentialCollision(world, block, res.ArenaResult.Block, res);
                    }
                }
            }
            timer.Stop();
            return stepDelta;
        }
        /// <summary>
        /// Sweeps one block's mesh along its velocity for up to stepDelta and shortens stepDelta to
        /// the first hit on another block. Blocks with no layers find nothing. Outside the final
        /// step, other blocks' velocities are subtracted from the sweep.
        /// </summary>
        static CollisionResult TestBlockTranslation(GameWorld world, CollisionBlock block, ref float stepDelta, bool bFinalStep)
        {
            if (block.Layers == CollisionQueryFlags.None)
            {//If nothing is specified to collide with block, no collision result can be found
                // Default result with no block, so callers skip every collision handling branch.
                var result = new CollisionResult(world.CollisionWorld);
                result.SetDefaults();
                return result;
            }

            var query = new MeshCollisionQuery(block.CollisionMesh, block.Velocity, stepDelta, block.Layers, block);
            if (!bFinalStep)
            {
                query.Flags |= CollisionQueryFlags.AdjustForOthersVelocities;
            }
            if (block.bCanCollideWithStaticBlocks)
            {
                query.Flags |= CollisionQueryFlags.StaticGeometry;
            }
            if (block.bCanCollideWithDynamicBlocks)
            {
                query.Flags |= CollisionQueryFlags.DynamicGeometry;
            }

            var result2 = world.CollisionWorld.GetCollision(query, true);
            // Hit times below zero mean already touching, so they are clamped to zero. For
            // example, a 0.0167 step with a hit at 0.01 becomes 0.01, and a hit at -0.002 becomes
            // 0.
            if (result2.ArenaResult.Block != null)
            {
                Vector3.Dot(result2.ArenaResult.MeshResult.ConvexResult.Plane.Normal, block.Velocity - result2.ArenaResult.Block.Velocity);
                var intersectionTime = result2.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime;
                stepDelta = Math.Min(stepDelta, Math.Max(0.0f, intersectionTime.Min));
            }

            return result2;
        }

        /// <summary>
        /// Moves every active block for a time already known to be collision-free. Spring blocks
        /// first have their velocity trimmed so the move cannot leave the spring radius.
        /// </summary>
        void MoveBlocks_NoCollision(GameWorld world, float deltaTime)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (block.bActiveMovement)
                {
                    if (block.SpringDistance > 0.0f)
                    {
                        // Clamp us correctly to be within our spring.
                        block.ClampToSpring(world, deltaTime);
                    }

                    block.Move(world, deltaTime);
                }
            }
        }

        /// <summary>
        /// Uses up the rest of the frame when the iteration cap is reached. A block whose rotation
        /// for the remaining time would overlap anything records a collision and does not move at
        /// all. Others sweep their translation, move by the shortened time, and are pushed apart
        /// from whatever they hit.
        /// </summary>
        void PerformFinalBlockMovementStep(GameWorld world, float deltaTime)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (block.bActiveMovement)
                {
                    float finalMoveTime = deltaTime;
                    Matrix xFormOriginal = block.CollisionMesh.TransformMatrix;
                    Matrix invXFormOriginal = block.CollisionMesh.InvTransformMatrix;
                    Matrix angularMotion = Matrix.Identity;
                    var bRotates = 0.0f != block.RotationRate_Rads;
                    if (bRotates)
                    {
                        angularMotion = Matrix.CreateRotationZ(block.RotationRate_Rads * finalMoveTime);
                        block.SetTransform(angularMotion * xFormOriginal);
                        // Unlike the tested passes, this overlap check includes static and dynamic
                        // blocks regardless of the block's own collision flags.
                        var thing = world.TheArena.GetOverlappingCollisionBlock(block.CollisionMesh, block.Layers, true, true);
                        // The transform is restored before acting on the result; the block's real
                        // move happens below.
                        block.SetTransform(xFormOriginal, invXFormOriginal);
                        if (thing != null)
                        {
                            NoteCollision(world, block, thing, new CollisionResult(world.CollisionWorld));
                            // Skips the spring clamp and translation for this block for the rest
                            // of the frame.
                            continue;
                        }
                    }
                    if (block.SpringDistance > 0.0f)
                    {
                        // Clamp us correctly to be within our spring.
                        block.ClampToSpring(world, deltaTime);
                    }
                    // Passing true leaves out the relative-velocity flag, so the sweep uses the
                    // block's own velocity only.
                    var res = TestBlockTranslation(world, block, ref finalMoveTime, true);
                    block.Move(world, finalMoveTime);

                    // Remember our collision parameters.
                    if (res.ArenaResult.Block != null)
                    {
                        NoteCollision(world, block, res.ArenaResult.Block, res);
                        // Hits in the final step are recorded and the blocks nudged apart, because
                        // no further pass will move them.
                        SeparateCollidingBlocks(world, block, res.ArenaResult.Block, res);
                    }
                }
            }
        }

        /// <summary>
        /// Caches the hit time and plane on both blocks without marking them as colliding.
        /// FindFirstColliders later promotes only those whose time ended the step.
        /// </summary>
        void NotePotentialCollision(GameWorld world, CollisionBlock A, CollisionBlock B, CollisionResult result)
        {
            float collisionTime = result.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min;
            Plane collisionPlaneA = result.ArenaResult.MeshResult.ConvexResult.Plane;

            CacheBlockCollisionParameters(A, collisionTime, collisionPlaneA);
            // Negating both the normal and D gives the same plane facing the other way, so each
            // block sees a normal oriented for itself.
            CacheBlockCollisionParameters(B, collisionTime, new Plane(-collisionPlaneA.Normal, -collisionPlaneA.D));
        }

        void NoteCollision(GameWorld world, CollisionBlock A, CollisionBlock B, CollisionResult result)
        {
            float collisionTime = result.ArenaResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min;
            Plane collisionPlaneA = result.ArenaResult.MeshResult.ConvexResult.Plane;

            NoteCollision(world, A, collisionTime, collisionPlaneA);
            NoteCollision(world, B, collisionTime, new Plane(-collisionPlaneA.Normal, -collisionPlaneA.D));
        }

        /// <summary>
        /// Adds the block to this frame's collision list once, keeps the earliest plane and time,
        /// and flags it for RespondToAllBlockCollisions.
        /// </summary>
        void NoteCollision(GameWorld world, CollisionBlock block, float collTime, Plane plane)
        {
            // Record this is colliding this frame.
            _CollidingBlocksThisFrame.AddUniqueReference(block);

            CacheBlockCollisionParameters(block, collTime, plane);
            block.bHadCollisionThisFrame = true;
        }

        /// <summary>
        /// Keeps only the earliest collision seen in the current pass; later hits with larger times
        /// are ignored.
        /// </summary>
        static void CacheBlockCollisionParameters(CollisionBlock block, float collTime, Plane plane)
        {
            if (collTime < block.CollisionTime_ThisFrame)
            {
                block.CachedCollisionPlane = plane;
                block.CollisionTime_ThisFrame = collTime;
            }
        }

        /// <summary>
        /// Nudges both blocks apart along the hit normal: A moves 1/4096 against the normal and B
        /// 1/4096 along it, each only if it is moving.
        /// </summary>
        void SeparateCollidingBlocks(GameWorld world, CollisionBlock A, CollisionBlock B, CollisionResult result)
        {
            // Separate by a little bit.
            Vector3 moveOffset = result.ArenaResult.MeshResult.ConvexResult.BaseResult.Normal * 0.00048828125f * -0.5f;
            if (A.bActiveMovement)
            {
                A.Move(world, Matrix.CreateTranslation(moveOffset), false);
            }
            if (B.bActiveMovement)
            {
                B.Move(world, Matrix.CreateTranslation(-moveOffset), false);
            }
        }

        /// <summary>
        /// Answers collisions only for blocks that are both active and flagged in this pass; a
        /// passive block that was hit keeps its state.
        /// </summary>
        void RespondToAllBlockCollisions(GameWorld world, float deltaTime)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (block.bActiveMovement && block.bHadCollisionThisFrame)
                {
                    RespondToBlockCollision(world, block, deltaTime);
                }
            }
        }

        /// <summary>
        /// Reacts to the cached collision when the velocity has a positive component along the
        /// cached normal, using the block's response mode. In every case it then backs the block
        /// off the surface by a tiny amount.
        /// </summary>
        void RespondToBlockCollision(GameWorld world, CollisionBlock block, float deltaTime)
        {
            // Bounce / etc. based on our collision mode.
            var collisionNormal = block.CachedCollisionPlane.Normal;
            var dpTest = Vector3.Dot(block.Velocity, collisionNormal);

            if (dpTest > 0)
            {
                if (block.BlockCollisionResponse == EBlockCollisionResponse.Stop)
                {
                    block.bActiveMovement = false;
                    block.Velocity = Vector3.Zero;
                }
                else if (EBlockCollisionResponse.ZeroSpeed == block.BlockCollisionResponse)
                {
                    block.Velocity = Vector3.Zero;
                }
                else if (EBlockCollisionResponse.Reverse == block.BlockCollisionResponse)
                {
                    block.Velocity *= -1.0f;
                    block.RotationsPerSecond *= -1.0f;
                }
                else if (EBlockCollisionResponse.Slide == block.BlockCollisionResponse)
                {
                    // Orthonormalize velocity off of collision plane.
                    var dot = Vector3.Dot(collisionNormal, block.Velocity);
                    // The normal part of the velocity is removed and an extra 1/2048 is
                    // subtracted. For normal (1,0,0) and velocity (3,4,0), the dot product is 3
                    // and the velocity becomes (-0.00048828125, 4, 0).
                    var ortho = collisionNormal * -(dot + 0.00048828125f); // get our orthogonal component.
                    block.Velocity += ortho;

                    // Apply friction to parallel component.
                    var dpTestEnd = Vector3.Dot(collisionNormal, block.Velocity);//sanity check that the ortho applied correctly

                    const float timeToStop = 0.15f;
                    // The friction factor is computed from the normal speed removed (3 in the
                    // example), a stop rate of 1 / 0.15 ≈ 6.67 per second, and the time step.
                    var frictionMul = PhysicsHelpers.GetFrictionCoefficent(dot, 1.0f / timeToStop, deltaTime);
                    block.Velocity *= frictionMul;

                    // Speeds below about 0.316 (squared below 0.1) are snapped to zero.
                    if (block.Velocity.LengthSquared() < 0.1f)
                    {
                        block.Velocity = Vector3.Zero;
                    }
                }
                else
                {
                    Logger.LogFailure("Unhandled block collision response type: " + block.BlockCollisionResponse.ToString());
                }

                // Any response other than Stop, or any spring block, keeps a fighter-reactive
                // block active; a non-spring block that hit with Stop stays deactivated.
                if (block.BlockCollisionResponse != EBlockCollisionResponse.Stop || 0.0f != block.SpringDistance)
                {
                    if (block.bGravityChangesWithInteractions || block.bRotationRateChangesWithInteractions)
                    {
                        // Auto activate from passive.
                        block.bActiveMovement = true;
                    }
                }
            }

            // Push us a little bit afterwards.
            PushFromSurface(world, block, collisionNormal);
        }

        /// <summary>
        /// Moves the block 1/2048 against the collision normal through the collision-aware Move, so
        /// it does not start the next pass still in contact.
        /// </summary>
        void PushFromSurface(GameWorld world, CollisionBlock block, Vector3 collisionNormal)
        {
            Vector3.Dot(collisionNormal, block.Velocity);
            Matrix windUp = Matrix.CreateTranslation(-0.00048828125f * collisionNormal);
            block.Move(world, windUp);
        }

        #region general updateables
        public Dust2DParticleSimulationControlProxy DustVisual
        {
            get; private set;
        }
        /// <summary>
        /// Side length of the square paper overlay polygon, in world units, centered on the origin.
        /// </summary>
        float PaperGrainSize = 1000.0f;
        #endregion

        public BlockMaterial GlobalMaterial;
        /// <summary>
        /// UpdateColorSaturation eases CurrentColorSaturation toward DesiredColorSaturation and
        /// feeds it into the paper-grain post-process color matrix.
        /// </summary>
        public float DesiredColorSaturation = 1.0f;
        public float CurrentColorSaturation = 1.0f;
        /// <summary>
        /// Scratch list for BlockOverlapCheck when the caller passes none; each call empties it, so
        /// earlier results are lost.
        /// </summary>
        DynamicArray<ObjectCollisionInfo> OverlapCheckBuffer = new DynamicArray<ObjectCollisionInfo>(32);

        /// <summary>
        /// Texturing settings for a block. It is a struct, so assignment copies the transform but
        /// shares the MainMaterial reference; CopyFrom copies the material's contents instead.
        /// </summary>
        public struct BlockMaterial
        {

            [DiskSerializable, CopyTransactable] public Material MainMaterial;
            /// <summary>
            /// Old texture placement fields, read only in PostLoadBlocks to build TextureTransform
            /// for levels saved before the TextureTransform version.
            /// </summary>
            [DiskSerializable(bDeprecated = true), Transactable] public Vector2 TextureScale;
            [DiskSerializable(bDeprecated = true), Transactable] public Vector2 TextureOffset;

            [DiskSerializable, Transactable]
            public Matrix TextureTransform;
            /// <summary>
            /// Copies the transform and the contents of the other material. An existing
            /// MainMaterial object is reused as the copy target, and a null source material clears
            /// it. The deprecated scale and offset are not copied.
            /// </summary>
            public void CopyFrom(ref BlockMaterial other)
            {
                TextureTransform = other.TextureTransform;

                if (other.MainMaterial != null)
                {
                    if (MainMaterial == null)
                    {
                        MainMaterial = new Material();
                    }
                    MainMaterial.CopyFrom(other.MainMaterial);
                }
                else
                {
                    MainMaterial = null;
                }
            }
        }

        /// <summary>
        /// Builds an empty level in a scene with preallocated lists and a foliage tree. Scene is
        /// set before Init, so Init can apply the layer distances.
        /// </summary>
        public Arena(short inOwningClient, GameWork.Graphics.Scene scene) : base(inOwningClient)
        {
            // Names are numbered across all instances: the first arena created is "Arena 1".
            Name = "Arena " + (++InstanceCount);
            Scene = scene;
            Blocks = new DynamicArray<CollisionBlock>(200);
            SpawnPoints = new DynamicArray<SpawnPoint>(50);
            AISpawnPoints = new DynamicArray<AISpawnPoint>(50);
            ExitPoints = new DynamicArray<ExitPoint>(50);
            PickupSpawnPoints = new DynamicArray<PickupSpawnPoint>(16);
            NavPoints = new DynamicArray<NavPoint>();
            Pickups = new DynamicArray<Pickup>(50);
            Entities = new DynamicArray<IEntity>(100);
            PhysObjects = new DynamicArray<ScriptableObject>(100);
            Sprites = new DynamicArray<Sprite2DAnimating>(200);
            AIFighters = new DynamicArray<Fighter>(50);
            DeadAIFighters = new DynamicArray<Fighter>(50);
            VolumeZones = new DynamicArray<VolumeZone>(100);
            PageTearSprites = new DynamicArray<Sprite2DAnimating>(10);
            LavaBlocks = new DynamicArray<CollisionBlock>(10);
            CreateFoliageTree();
            Init();
        }

        /// <summary>
        /// Leaves every list null; PostLoad later creates the lists it checks.
        /// </summary>
        protected Arena() : base(-1)
        {
            Init();
        }

        /// <summary>
        /// Sets default dust colors and replaces Properties and Layers with fresh defaults.
        /// SetSceneLayers reads both, so they are created first, and it runs only when a scene is
        /// attached.
        /// </summary>
        private void Init()
        {
            SetDefaultDustColors();
            Properties = new ArenaProperties();
            Layers = new ArenaLayers();
            if (Scene != null)
            {
                SetSceneLayers();
            }
        }

        /// <summary>
        /// Asserts that Destroy ran before the object was finalized.
        /// </summary>
        ~Arena()
        {
            Logger.Assert(bDestroyed, "Arena not destroyed before finalization");
        }

        public GameWork.Graphics.Scene GetScene()
        {
            return Scene;
        }

        public override void Destroy()
        {
            Destroy(null);
        }
        /// <summary>
        /// Tears down the whole level: entities, each object list (set to null afterwards),
        /// sprites, particle effects, overlay, level name and music. The world may be null only in
        /// the editor or while network fields are being filled in. A second call trips the assert.
        /// </summary>
        public void Destroy(GameWorld world)
        {
            Logger.Assert(world != null || EngineGlobalSettings.bEditor || GameStateObject.bPopulatingNetFields, "Scriptable object destroyed without GameWorld");
            Logger.Assert(!bDestroyed, "Arena doubly destroyed");
            DestroyEntities(world);
            DestroyArray(ref Blocks, world);
            DestroyArray(ref SpawnPoints, world);
            DestroyArray(ref AISpawnPoints, world);
            DestroyArray(ref ExitPoints, world);
            DestroyArray(ref PickupSpawnPoints, world);
            DestroyArray(ref NavPoints, world);
            DestroyArray(ref AIFighters, world);
            DestroyArray(ref DeadAIFighters, world);
            DestroyArray(ref Pickups, world);
            DestroyArray(ref VolumeZones, world);
            DestroySprites();
            if (InkRenderer != null)
            {
                InkRenderer.Destroy();
            }
            InkRenderer = null;
            if (DustVisual != null)
            {
                DustVisual.Destroy();
            }
            DustVisual = null;
            DestroyAdditionalPaperGrain();
            DestroyLevelNameText();
            UnloadBackgroundMusic();
            base.Destroy();
            bDestroyed = true;
        }

        /// <summary>
        /// Stops each sprite animating in the scene and empties the list, but keeps the list
        /// object.
        /// </summary>
        private void DestroySprites()
        {
            if (Sprites == null)
            {
                return;
            }
            for (int i = 0; i < Sprites.Count; i++)
            {
                Scene.StopAnimatingSprite(Sprites[i]);
            }
            Sprites.Count = 0;
        }

        void DestroyEntities(GameWorld world)
        {
            if (Entities == null)
            {
                return;
            }

            foreach (IEntity entity in Entities)
            {
                entity.Destroy(world);
            }
        }
        /// <summary>
        /// Destroys every element and then sets the caller's field to null through the reference,
        /// so the list must be recreated before reuse.
        /// </summary>
        void DestroyArray<T>(ref DynamicArray<T> array, GameWorld world) where T : ScriptableObject
        {
            if (array != null)
            {
                foreach (T e in array)
                {
                    e.Destroy(world);
                }
                array = null;
            }
        }

        public object Duplicate()
        {
            var result = (Arena)Duplicator.Duplicate(this, true, true);
            return result;
        }

        /// <summary>
        /// Runs the mesh's tree checks on every block; every block must have a CollisionMesh.
        /// </summary>
        public void VerifyBSPTrees()
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                CollisionBlock block = Blocks[i];
                block.CollisionMesh.VerifyVolumesBSPTree();
                block.CollisionMesh.VerifyPointsBSPTree();
            }
        }

        /// <summary>
        /// Moves the level and its objects into another scene and re-registers sprites with it.
        /// Blocks and SpawnPoints must exist, while the other lists may be null. The final
        /// SetSceneLayers reads the scene, so a null scene fails there.
        /// </summary>
        public void SetScene(GameWork.Graphics.Scene scene)
        {
            this.Scene = scene;
            foreach (CollisionBlock block in Blocks)
            {
                block.SetScene(scene);
            }
            foreach (SpawnPoint spawnPoint in SpawnPoints)
            {
                spawnPoint.SetScene(scene);
            }
            if (AISpawnPoints != null)
            {
                foreach(AISpawnPoint spawnPoint in AISpawnPoints)
                {
                    spawnPoint.SetScene(scene);
                }
            }
            if (ExitPoints != null)
            {
                for(int i=0; i < ExitPoints.Count; i++)
                {
                    ExitPoints[i].SetScene(scene);
                }
            }
            if (PickupSpawnPoints != null)
            {
                for(int i = 0; i < PickupSpawnPoints.Count; i++)
                {
                    PickupSpawnPoints[i].SetScene(scene);
                }
            }
            if(NavPoints != null)
            {
                for(int i = 0; i < NavPoints.Count; i++)
                {
                    NavPoints[i].SetScene(scene);
                }
            }

            if(scene != null && Sprites != null)
            {
                for (int i = 0; i < Sprites.Count; i++)
                {
                    scene.AddAnimatingSprite(Sprites[i]);
                }
            }

            SetSceneLayers();
        }

        /// <summary>
        /// Resets the level for a new round. It starts music, activates blocks, forces projectiles
        /// inactive, activates pickups, starts the script and entities, and turns off every enabled
        /// exit point. It also empties physics objects and clears dead AI and page tears.
        /// </summary>
        public void Start(GameWorld world)
        {
            StartBackgroundMusic();

            // Activate all blocks.
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                var eventBuilder = StringHelpers.BorrowStringBuilder();
                eventBuilder.AppendFormat("GUID:{0}", block.GetGuid().ToString());
                AnalyticsSystem.RecordMetrics(StringHelpers.BorrowStringBuilder("Block:Spawn"), block.NetID, 0.0f, eventBuilder);

                // Inactive blocks go through Activate, whose OnActivated writes the replay spawn
                // event. Already active blocks write it directly, so the replay gets one event per
                // block.
                if (!block.IsActive() || block.IsPendingDeactivation())
                {
                    block.Activate(world);
                }
                else
                {
                    world.TheReplaySystem.WriteBlockSpawnEvent(block);
                }
            }

            // Projectiles
            for (int i = 0; i < world.Projectiles.Count; i++)
            {
                var p = world.Projectiles[i];
                if (p.IsActive())
                {
                    if (!p.IsPendingDeactivation())
                    {
                        p.Deactivate(world);
                    }
                    // A huge time step lets the projectile's deactivation finish within this call.
                    p.Update(world, float.MaxValue);
                }
            }

            // Pickups
            for (int i = 0; i < Pickups.Count; i++)
            {
                var p = Pickups[i];
                p.Activate(world);
            }

            if (Script != null)
            {
                Script.Start(world);
            }

            // Entities
            for (int i = 0; i < Entities.Count; i++)
            {
                var e = Entities[i];
                if (e.IsAllowed(world))
                {
                    e.EntityBegin(world);
                }
            }

            // exit points
            for (int i = 0; i < ExitPoints.Count; i++)
            {
                var e = ExitPoints[i];
                if (e.IsFunctionalityEnabled())
                {
                    e.DisableFunctionality(world, false);
                }
            }

            // phys objects
            while (PhysObjects.Count > 0)
            {
                // Removes the physics objects one at a time from the end until the list is empty.
                RemovePhysObject(PhysObjects.Last());
            }

            // The dead AI list is destroyed, which sets it to null, so it is recreated empty.
            DestroyArray(ref DeadAIFighters, world);
            DeadAIFighters = new DynamicArray<Fighter>(50);

            PageTearSprites.Count = 0;
        }
        /// <summary>
        /// Ends a round: pickups are deactivated from last to first and run with a large step to
        /// finish deactivating. Then the script and allowed entities are ended. Script must exist
        /// here.
        /// </summary>
        public void End(GameWorld world)
        {
            // Deactivate pickups.
            for (int i = Pickups.Count - 1; i >= 0; i--)
            {
                var p = Pickups[i];
                if (p.IsActive())
                {
                    if (!p.IsPendingDeactivation())
                    {
                        p.Deactivate(world);
                    }

                    p.Update(world, 1000.0f);
                }
            }

            Script.End(world);

            // Entities
            for (int i = 0; i < Entities.Count; i++)
            {
                var e = Entities[i];
                if (e.IsAllowed(world))
                {
                    e.EntityEnd(world);
                }
            }
        }

        /// <summary>
        /// Deactivates every active object from last to first and runs it with a large time step,
        /// asserting that each one is then inactive.
        /// </summary>
        public static void DeactivateObjects<T>(GameWorld world, DynamicArray<T> objects) where T : ScriptableObject
        {
            // Deactivate objects.
            for (int i = objects.Count - 1; i >= 0; i--)
            {
                var p = objects[i];
                if (p.IsActive())
                {
                    if (!p.IsPendingDeactivation())
                    {
                        p.Deactivate(world);
                    }

                    p.Update(world, 1000.0f);

                    Logger.Assert(!p.IsActive(), "ScriptableObject is still active after end-of-round deactivation");
                }
            }
        }

        /// <summary>
        /// Creates the script whose type name is the properties script name, or else the arena
        /// name, followed by "ArenaScript". For example, an arena named "Caves" looks for
        /// CavesArenaScript. If that type does not exist, the plain ArenaScript is used.
        /// </summary>
        public void AttachScript()
        {
            string name = Properties.ScriptName;
            if (name == null || name.Length == 0)
            {
                name = Name;
            }
            name += "ArenaScript";
            Type type = TypeHelpers.FindType(name);

            if (null == type)
            {
                type = TypeHelpers.FindType("ArenaScript");
            }

            Script = (ArenaScript)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Runs one frame: the script, then block movement, then the updates of active blocks.
        /// Squish checks run after every block has moved. Then entities, pickups, exit points,
        /// particle effects and color saturation are updated. AttachScript must have run first.
        /// </summary>
        public void Update(GameWorld world, float deltaTime)
        {
            EventTimings.MasterTimings.WorldUpdateTimes.RecordStartTime();
            PerformanceWarningTimer timer = new PerformanceWarningTimer("Arena.Update", 0.002f);
            timer.Start();

            Script.Update(world, deltaTime);
            UpdateBlocks(world, deltaTime);

            // Update generic stuff
            for (int i = 0; i < Blocks.Count; i++)
            {
                if (Blocks[i].IsActive())
                {
                    Blocks[i].Update(world, deltaTime);
                }
            }
            world.CollisionWorld.DoSquishChecks(world);

            UpdateEntities(world, deltaTime);

            for (int i = 0; i < Pickups.Count; i++)
            {
                Pickup p = Pickups[i];
                p.Update(world, deltaTime);
            }

            for (int i = 0; i < ExitPoints.Count; i++)
            {
                ExitPoints[i].UpdateExitPoint(world, deltaTime);
            }

            if (DustVisual != null)
            {
                DustVisual.Update(deltaTime);
            }

            if (InkRenderer != null)
            {
                InkRenderer.Update(deltaTime);
            }

            UpdateColorSaturation(deltaTime);
            timer.Stop();
            EventTimings.MasterTimings.WorldUpdateTimes.RecordEndTime();
        }

        public void UpdateColorSaturation(float deltaTime)
        {
            // Eases toward the target by a fraction of 2 * deltaTime, clamped to 1. At 1/60 s each
            // frame closes about 3.3% of the gap, and a step of 0.5 s or more jumps straight to
            // the target.
            CurrentColorSaturation = MiscMath.Lerp(CurrentColorSaturation, DesiredColorSaturation, 
                MiscMath.Clamp(deltaTime * 2.0f, 0.0f, 1.0f));

            // The color matrix is only pushed once the paper-grain post-process exists.
            if (PaperGrainPostProcess != null)
            {
                var colorTransform = ComputeColorSaturationMatrix();
                
                PaperGrainPostProcess.Material.bUseColorTransform = true;
                PaperGrainPostProcess.Material.ColorTransform = colorTransform;
            }
        }
        public Matrix ComputeColorSaturationMatrix()
        {
            return GraphicsHelpers.ComputeColorSaturationMatrix(CurrentColorSaturation);
        }

        public void PerformNonSimulationUpdate()
        {
            SetSceneLayers();
        }

        void UpdateBlocks(GameWorld world, float deltaTime)
        {
            UpdateBlockMovement(world, deltaTime);
        }

        void UpdateEntities(GameWorld world, float deltaTime)
        {
            EventTimings.MasterTimings.EntityUpdateTimes.RecordStartTime();

            for (int i = 0; i < Entities.Count; i++)
            {
                var e = Entities[i];
                if (e.IsAllowed(world))
                {
                    e.EntityUpdate(world, deltaTime);
                }
            }

            EventTimings.MasterTimings.EntityUpdateTimes.RecordEndTime();
        }

        /// <summary>
        /// Adds a block once per reference and moves it into the arena's scene. Blocks drawn with
        /// either shared inversion-zone material are hidden; the block needs a DebugDrawer.
        /// </summary>
        public void AddBlock(CollisionBlock block)
        {
            int index = ArrayHelpers.FindUniqueReference(Blocks, block);
            if (-1 == index)
            {
                Blocks.Add(block);

                // Hide new blocks if they are an inversion zone
                var mat = block.DebugDrawer.Collisuals.Material;
                // Compares material references, so it matches only blocks that share these exact
                // static instances.
                if (InversionZoneMaterial == mat || DisableInversionZoneMaterial == mat)
                {
                    block.DebugDrawer.Collisuals.bVisible = false;
                }
                else
                {
                    block.DebugDrawer.Collisuals.bVisible = true;
                }

                block.SetScene(Scene);
            }
        }

        /// <summary>
        /// Takes the block out of the list and hides it but does not destroy it. DeleteBlock
        /// removes and destroys it instead.
        /// </summary>
        public void RemoveBlock(CollisionBlock block)
        {
            int index = ArrayHelpers.FindUniqueReference(Blocks, block);
            if (-1 != index)
            {
                Blocks.Remove(index);
                block.DebugDrawer.Collisuals.bVisible = false;
            }
        }
        public void DeleteBlock(CollisionBlock block)
        {
            int index = ArrayHelpers.FindUniqueReference(Blocks, block);
            if (-1 != index)
            {
                Blocks.RemoveNoOrder(index);
                block.Destroy(null);
            }
        }
        /// <summary>
        /// Linear search by guid; returns the first match or null.
        /// </summary>
        public CollisionBlock FindBlockByGuid(Guid guid)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (guid.Equals(block.GetGuid()))
                {
                    return block;
                }
            }

            return null;
        }

        public static T FindObjectByGuid<T>(Guid guid, DynamicArray<T> searchArray) where T : ScriptableObject
        {
            for (int i = 0; i < searchArray.Count; i++)
            {
                T obj = searchArray[i];
                if (guid.Equals(obj.GetGuid()))
                {
                    return obj;
                }
            }

            return null;
        }

        /// <summary>
        /// Searches blocks first, then spawn points, exit points, pickups and volume zones, and
        /// returns the first match. Objects held only in other lists, such as AI spawn points, nav
        /// points or entities, are not found.
        /// </summary>
        public ScriptableObject FindScriptableObjectByGuid(Guid guid)
        {
            // Find block that has this guid.
            CollisionBlock block = FindBlockByGuid(guid);
            if (block != null)
            {
                return block;
            }

            // Attempt to find other scriptable objects.
            ScriptableObject result = null;

            result = FindObjectByGuid(guid, SpawnPoints);
            if (result != null)
            {
                return result;
            }
            result = FindObjectByGuid(guid, ExitPoints);
            if (result != null)
            {
                return result;
            }
            result = FindObjectByGuid(guid, Pickups);
            if (result != null)
            {
                return result;
            }
            result = FindObjectByGuid(guid, VolumeZones);
            if (result != null)
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Case-sensitive comparison with the requested name, which must not be null; blocks with
        /// no name are skipped.
        /// </summary>
        public CollisionBlock FindBlockByName(string name)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (block.Name != null && name.Equals(block.Name))
                {
                    return block;
                }
            }

            return null;
        }

        /// <summary>
        /// Lowercases the query to match the lowercased Tags and collects every block carrying it.
        /// It returns null rather than an empty list when nothing matches.
        /// </summary>
        public DynamicArray<CollisionBlock> FindBlocksByTag(string tag)
        {
            tag = tag.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            DynamicArray<CollisionBlock> blocks = null;

            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (block.HasTag(tag))
                {
                    if (blocks == null)
                    {
                        blocks = new DynamicArray<CollisionBlock>();
                    }
                    blocks.Add(block);
                }
            }

            return blocks;
        }

        public void AddSpawnPoint(SpawnPoint spawnPoint)
        {
            AddScriptableObjectToArray(spawnPoint, SpawnPoints);
        }
        public void AddAISpawnPoint(AISpawnPoint spawnPoint)
        {
            AddScriptableObjectToArray(spawnPoint, AISpawnPoints);
        }
        public void AddExitPoint(ExitPoint exitPoint)
        {
            AddScriptableObjectToArray(exitPoint, ExitPoints);
        }
        public void AddPickupSpawnPoint(PickupSpawnPoint psp)
        {
            AddScriptableObjectToArray(psp, PickupSpawnPoints);
        }
        public void AddNavPoint(NavPoint np)
        {
            AddScriptableObjectToArray(np, NavPoints);
        }
        void AddScriptableObjectToArray<T>(T obj, DynamicArray<T> array) where T : ScriptableObject
        {
            ScriptableObject.AddScriptableObject(array, obj, GetScene());
        }

        public void DeleteSpawnPoint(SpawnPoint spawnPoint)
        {
            DeleteSpawnPoint(spawnPoint, SpawnPoints);
        }
        public void DeleteAISpawnPoint(AISpawnPoint spawnPoint)
        {
            DeleteSpawnPoint(spawnPoint, AISpawnPoints);
        }
        /// <summary>
        /// Removes the point, clears InitialSpawnPoint if this was it, and destroys the point.
        /// </summary>
        void DeleteSpawnPoint<T>(T spawnPoint, DynamicArray<T> spawnPointArray) where T : SpawnPoint
        {
            spawnPointArray.RemoveUniqueReference(spawnPoint);
            if (spawnPoint == InitialSpawnPoint)
            {
                InitialSpawnPoint = null;
            }
            spawnPoint.Destroy(null);
        }
        public void DeleteExitPoint(ExitPoint exitPoint)
        {
            ExitPoints.RemoveUniqueReference(exitPoint);
            exitPoint.Destroy(null);
        }
        public SpawnPoint GetSpawnPoint(Guid guid)
        {
            return GetScriptableObject(SpawnPoints, guid);
        }
        public SpawnPoint GetAISpawnPoint(Guid guid)
        {
            return GetScriptableObject(AISpawnPoints, guid);
        }
        public ExitPoint GetExitPoint(Guid guid)
        {
            return GetScriptableObject(ExitPoints, guid);
        }

        T GetScriptableObject<T>(DynamicArray<T> array, Guid guid) where T : ScriptableObject
        {
            foreach (T spawnPoint in array)
            {
                if (guid == spawnPoint.GetGuid())
                {
                    return spawnPoint;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the spawn point closest to location that CanSpawn accepts, comparing squared
        /// distances. With bAvoidSecondary, the first pass passes false as CanSpawn's last
        /// argument. If nothing qualifies, it retries once with true.
        /// </summary>
        public SpawnPoint GetNearestSpawnPoint(Vector2 location, GameWorld world, Fighter fighter, bool bAvoidSecondary)
        {
            SpawnPoint result = null;
            float minDist = float.MaxValue;
            foreach (SpawnPoint cur in SpawnPoints)
            {
                Vector2 toPoint = cur.Location - location;
                float distSquared = toPoint.LengthSquared();
                if (distSquared < minDist && cur.CanSpawn(world, fighter, !bAvoidSecondary))
                {
                    result = cur;
                    minDist = distSquared;
                }
            }
            if (bAvoidSecondary && result == null)
            {
                return GetNearestSpawnPoint(location, world, fighter, false);
            }
            return result;
        }

        /// <summary>
        /// Picks the disabled exit point with the matching purpose that lies farthest from the
        /// nearest player-controlled fighter whose team is in teamMask. A mask of zero means all
        /// teams, and a mask of 2 (1 &lt;&lt; 1) selects team 1 only.
        /// </summary>
        public ExitPoint FindFarthestDisabledExitPoint(GameWorld world, int teamMask, EExitPointPurpose purpose = EExitPointPurpose.Normal)
        {
            DynamicArray<ExitPoint> exitPoints = ExitPoints;
            DynamicArray<Fighter> fighters = world.CollisionWorld.Fighters;
            ExitPoint bestExitPoint = null;
            float maxMinDist = 0;
            for(int i = 0; i < exitPoints.Count; i++)
            {
                ExitPoint exitPoint = exitPoints[i];
                if ((exitPoint.Purpose & purpose) != 0 && !exitPoint.IsFunctionalityEnabled())
                {
                    float minDist = float.MaxValue;
                    for(int j = 0; j < fighters.Count; j++)
                    {
                        Fighter fighter = fighters[j];
                        if (fighter.Controller is PlayerFighterController)
                        {
                            int mask = 1 << fighter.GetTeam();
                            if (teamMask == 0 || (mask & teamMask) != 0)
                            {
                                float curDist = (fighter.Location - exitPoint.Location).LengthSquared();
                                minDist = Math.Min(minDist, curDist);
                            }
                        }
                    }
                    // Strict comparison keeps the earlier exit point on ties. With no qualifying
                    // fighters, every minimum stays at float.MaxValue, so the first disabled exit
                    // point is returned.
                    if(minDist > maxMinDist)
                    {
                        bestExitPoint = exitPoint;
                        maxMinDist = minDist;
                    }
                }
            }
            return bestExitPoint;
        }

        /// <summary>
        /// Adds the pickup once. It is placed in the scene and activated only when a world is
        /// given, so passing null just records it.
        /// </summary>
        public void AddPickup(Pickup pickup, GameWorld world)
        {
            Pickups.AddUniqueReference(pickup);
            if (world != null)
            {
                pickup.SetScene(Scene);
                pickup.Activate(world);
            }
        }
        public void DeactivatePickup(Pickup pickup, GameWorld world)
        {
            pickup.Deactivate(world);
        }
        /// <summary>
        /// Removes the pickup from the list without deactivating or destroying it.
        /// </summary>
        public void RemovePickup(Pickup pickup, GameWorld world)
        {
            Pickups.RemoveUniqueReference(pickup);
        }
        public void DeletePickup(Pickup pickup)
        {
            Pickups.RemoveUniqueReference(pickup);
            pickup.Destroy(null);
        }
        public Pickup GetPickup(Guid guid)
        {
            foreach (Pickup pickup in Pickups)
            {
                if (guid == pickup.PickupGuid)
                {
                    return pickup;
                }
            }
            return null;
        }

        /// <summary>
        /// Appends without checking duplicates and moves entities that are scriptable objects into
        /// the arena's scene.
        /// </summary>
        public void AddEntity(IEntity ent)
        {
            Entities.Add(ent);
            var scriptableObj = ent as ScriptableObject;
            if(scriptableObj != null)
            {
                scriptableObj.SetScene(GetScene());
            }
        }
        public IEntity GetEntity(Guid guid)
        {
            for (int i = 0; i < Entities.Count; i++)
            {
                if (Entities[i].GetGuid().Equals(guid))
                {
                    return Entities[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Removes only the first entity with the guid.
        /// </summary>
        public void RemoveEntity(Guid guid)
        {
            for (int i = 0; i < Entities.Count; i++)
            {
                if (Entities[i].GetGuid().Equals(guid))
                {
                    Entities.Remove(i);
                    break;
                }
            }
        }
        /// <summary>
        /// Swaps in the new entity at the position of the first one with the same guid, and logs a
        /// failure if none is found.
        /// </summary>
        public void ReplaceEntity(IEntity ent)
        {
            for (int i = 0; i < Entities.Count; i++)
            {
                if (Entities[i].GetGuid().Equals(ent.GetGuid()))
                {
                    Entities[i] = ent;
                    return;
                }
            }
            Logger.LogFailure("Could not replace entity because not entity with matching guid was found");
        }

        /// <summary>
        /// Appends without checking duplicates; RemovePhysObject removes the first entry with the
        /// same reference.
        /// </summary>
        public void AddPhysObject(ScriptableObject obj)
        {
            PhysObjects.Add(obj);
        }
        public void RemovePhysObject(ScriptableObject obj)
        {
            for (int i = 0; i < PhysObjects.Count; i++)
            {
                if (PhysObjects[i] == obj)
                {
                    PhysObjects.Remove(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Sweeps the fighter's mesh along its 2D velocity over one time unit against the blocks
        /// and returns the start of the earliest hit interval. With no hit, it returns the Min of
        /// Interval.InvalidInterval.
        /// </summary>
        public float GetCollisionTime(Fighter fighter, CollisionQueryFlags queryFlags)
        {
            MeshCollisionQuery query = new MeshCollisionQuery(fighter.CollisionMesh,
                new Vector3(fighter.Velocity2D,0.0f), 1.0f, queryFlags, fighter);

            var result = GetBlockCollision(query);
            return result.MeshResult.ConvexResult.BaseResult.IntersectTime.Min;
        }

        /// <summary>
        /// Bit flags. NoCollision combined with ComplexCollided means the narrow test ran but the
        /// hit was rejected; callers count ComplexCollided as a detailed test.
        /// </summary>
        enum EObjectCollisionTestResult
        {
            NoCollision = 1 << 0,
            Collided = 1 << 1,
            ComplexCollided = 1 << 2,
        }
        /// <summary>
        /// Tests the query mesh against one object. A bounding-sphere check comes first, then self
        /// and same-group checks, then a swept 2D test. Hits past MaxTime or on internal planes are
        /// rejected. With the relative-velocity flag, moving objects are tested in their own moving
        /// frame.
        /// </summary>
        EObjectCollisionTestResult CollideAgainstObject(MeshCollisionQuery query, ref MeshCollisionResult result, ScriptableObject obj)
        {
            bool bTestingMovingObjectsThatMoveWithUs = 0 != (query.Flags & CollisionQueryFlags.AdjustForOthersVelocities);
            // Blocks that are not actively moving are treated as still, so their stored velocity
            // is not subtracted.
            bTestingMovingObjectsThatMoveWithUs = bTestingMovingObjectsThatMoveWithUs && (!(obj is CollisionBlock) || ((CollisionBlock)obj).bActiveMovement);
            if (bTestingMovingObjectsThatMoveWithUs)
            {
                // Sweeping by the velocity difference treats the other object as still, which
                // finds the contact between two moving bodies.
                query = new MeshCollisionQuery(query.Mesh, query.Velocity - obj.Velocity, query.MaxTime, query.Flags, query.IgnoreEntity);
            }

            if (!obj.CollisionMesh.WorldSpaceBoundingSphere.Intersects(query.BoundingSphere))
            {
                return EObjectCollisionTestResult.NoCollision;
            }
            
            if (query.Mesh == obj.CollisionMesh)
            {
                // Don't bother testing self.
                return EObjectCollisionTestResult.NoCollision;
            }

            // A nonzero group shared by both meshes marks parts of one body, which never collide
            // with each other.
            if (query.Mesh.CollisionGroup != 0 && query.Mesh.CollisionGroup == obj.CollisionMesh.CollisionGroup)
            {
                // Don't collide with self.
                return EObjectCollisionTestResult.NoCollision;
            }

            result = query.Mesh.CollideTranslation2D(query.Velocity, obj.CollisionMesh,
                query.BoundingSphere, query.MaxTime);

            if(result.ConvexResult.BaseResult.IntersectTime.Min > query.MaxTime)
            {
                return EObjectCollisionTestResult.NoCollision | EObjectCollisionTestResult.ComplexCollided;
            }

            // A hit on an internal plane is a shared face inside the other mesh, so it is not a
            // real surface contact.
            if (result.ConvexResult.Volume != null && -1 != result.ConvexResult.PlaneIndex && result.ConvexResult.Volume.Planes[result.ConvexResult.PlaneIndex].bInternal)
            {
                // If they collided along an internal normal then pass
                return EObjectCollisionTestResult.NoCollision | EObjectCollisionTestResult.ComplexCollided;
            }

            if (bTestingMovingObjectsThatMoveWithUs)
            {
                // Converts the contact from the moving frame back to the world frame: other
                // velocity (5,0,0) at time 0.2 shifts the location by (1,0,0).
                result.ConvexResult.BaseResult.Location = result.ConvexResult.BaseResult.Location + obj.Velocity * Math.Max(result.ConvexResult.BaseResult.IntersectTime.Min, 0);
            }

            return EObjectCollisionTestResult.Collided | EObjectCollisionTestResult.ComplexCollided;
        }

        /// For line-plane intersection
        public ArenaCollisionResult GetBlockCollision(MeshCollisionQuery query)
        {
            // Keeps the block hit with the smallest intersection start among hits whose interval
            // does not end before zero, then fills in the edge index for that hit. The result
            // carries the invalid interval and edge -1 when nothing is hit.
            var timer = new PerformanceWarningTimer("Arena.GetBlockCollision", 0.001f);

            var bestResult = new ArenaCollisionResult();
            bestResult.MeshResult.ConvexResult.BaseResult.IntersectTime = Interval.InvalidInterval;
            bestResult.EdgeIndex = -1;
            int potentialCount = 0;
            int individualCount = 0;

            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                if (!CollisionUtils.ShouldTestCollision(block, query.Mesh, query.Flags, query.IgnoreEntity, query.Mesh.CollisionGroup))
                {//Block does not have a mesh or does not belong to proper layer.
                    continue;
                }
                potentialCount++;

                    MeshCollisionResult result = new MeshCollisionResult();
                    var testresult = CollideAgainstObject(query, ref result, block);

                    if (0 != (testresult & EObjectCollisionTestResult.ComplexCollided))
                    {
                        individualCount++;
                    }

                    if(0 != (testresult & EObjectCollisionTestResult.Collided))
                    {
                        //Intersection time >= 0, & smaller then our currend best intersection time
                        if(result.ConvexResult.BaseResult.IntersectTime.Max >= 0.0f && result.ConvexResult.BaseResult.IntersectTime.Min < bestResult.MeshResult.ConvexResult.BaseResult.IntersectTime.Min)
                        {
                                bestResult.MeshResult = result;
                                bestResult.Block = block;
                        }
                    }
                
            }


            bestResult = DetermineIntersectionEdge(bestResult);

            timer.Stop();
            return bestResult;
        }

        /// <summary>
        /// Adds every physics-object hit that starts before query.MaxTime to result, not just the
        /// earliest.
        /// </summary>
        public void GetPhysObjectCollision(MeshCollisionQuery query, ref CollisionResult result)
        {
            var timer = new PerformanceWarningTimer("Arena.GetEntityCollision", 0.001f);
            timer.Start();
            int potentialCount = 0;
            int individualCount = 0;

            for (int i = 0; i < PhysObjects.Count; i++)
            {
                var sob = PhysObjects[i];
                if (!CollisionUtils.ShouldTestCollision(sob, query.Mesh, query.Flags, query.IgnoreEntity, query.Mesh.CollisionGroup))
                {
                    continue;
                }

                if (sob.CollisionMesh.WorldSpaceBoundingSphere.Intersects(query.BoundingSphere))
                {
                    potentialCount++;
                    MeshCollisionResult meshResult = new MeshCollisionResult();
                    var testresult = CollideAgainstObject(query, ref meshResult, sob);
                    if (0 != (testresult & EObjectCollisionTestResult.ComplexCollided))
                    {
                        individualCount++;
                    }

                    if (0 != (testresult & EObjectCollisionTestResult.Collided))
                    {
                        //Intersection time >= 0, & smaller then our currend best intersection time
                        if (meshResult.ConvexResult.BaseResult.IntersectTime.Max >= 0.0f && meshResult.ConvexResult.BaseResult.IntersectTime.Min < query.MaxTime)
                        {
                            result.AddPhysObjResult(sob, ref meshResult);
                        }
                    }
                }
            }
            timer.Stop();
        }

        /// <summary>
        /// Finds which edge of the hit block was struck. It locates the hit volume's index in the
        /// block's volume list, then searches the mesh EdgeMap for an entry with that volume and
        /// plane index. The last matching entry wins, and invalid results are returned unchanged.
        /// </summary>
        public static ArenaCollisionResult DetermineIntersectionEdge(ArenaCollisionResult bestResult)
        {
            int volIndex = -1;
            if (!bestResult.MeshResult.ConvexResult.BaseResult.IntersectTime.IsInvalid())
            {
                for (int volumeIter = 0; volumeIter < bestResult.Block.CollisionVolumes.Count; volumeIter++)
                {
                    var volume = bestResult.Block.CollisionVolumes[volumeIter];
                    if (volume == bestResult.MeshResult.ConvexResult.Volume)
                    {
                        volIndex = volumeIter;
                        break;
                    }
                }
                var edgeArray = bestResult.Block.CollisionMesh.EdgeMap;
                for (int edgeIter = 0; edgeIter < edgeArray.Length; edgeIter++)
                {
                    if (volIndex == edgeArray[edgeIter].VolumeIndex && bestResult.MeshResult.ConvexResult.PlaneIndex == edgeArray[edgeIter].PlaneIndex)
                    {
                        bestResult.EdgeIndex = edgeIter;
                    }
                }
            }

            return bestResult;
        }

        /// <summary>
        /// Intersects a line segment with the blocks and returns the parametric hit time, clamped
        /// at zero, along with the contact plane in world space. An interval of [-0.2, 0.4] gives
        /// 0, and one of [1.5, 2] misses the segment and gives positive infinity.
        /// </summary>
        public float GetIntersectionTime(CollisionSet collisionWorld, LineSegment line, CollisionQueryFlags flags, int ignoreCollisionGroup, out Plane contactPlane)
        {
            var result = CollisionUtils.IntersectLine(collisionWorld, Blocks, line, flags, ignoreCollisionGroup, false).ArenaResult;
            contactPlane = result.MeshResult.ConvexResult.Plane;

            // The plane comes back in mesh space, so it is moved to world space by the hit mesh's
            // transform.
            if (result.MeshResult.Mesh != null)
            {
                contactPlane = GeometryMath.TransformPlane(
                        contactPlane,
                        result.MeshResult.Mesh.TransformMatrix);
            }

            if (result.MeshResult.ConvexResult.BaseResult.IntersectTime.Overlaps(new Interval(0.0f, 1.0f)))
            {
                return Math.Max(result.MeshResult.ConvexResult.BaseResult.IntersectTime.Min, 0.0f);
            }
            else
            {
                return float.PositiveInfinity;
            }
        }

        public CollisionBlock GetOverlappingCollisionBlock(CollisionMesh mesh, CollisionQueryFlags layers,
            bool bStatic = true, bool bDynamic = true)
        {
            return BlockOverlapCheck(mesh, layers, bStatic, bDynamic).Block;
        }

        /// <summary>
        /// Reports the first block overlapping mesh on the given layers, optionally including
        /// static and dynamic blocks. Queries without the Arena flag find nothing. Results go into
        /// the caller's list if given, otherwise into the shared scratch buffer.
        /// </summary>
        public ObjectCollisionInfo BlockOverlapCheck(CollisionMesh mesh, CollisionQueryFlags layers,
            bool bStatic = true, bool bDynamic = true, DynamicArray<ObjectCollisionInfo> outResults = null)
        {
            var flags = layers;
            if (bStatic)
            {
                flags |= CollisionQueryFlags.StaticGeometry;
            }
            if (bDynamic)
            {
                flags |= CollisionQueryFlags.DynamicGeometry;
            }
            if ((flags & CollisionQueryFlags.Arena) == 0)
            {
                return new ObjectCollisionInfo();
            }

            var bCleanupBuffer = null == outResults;

            OverlapCheckBuffer.Count = 0;
            var results = outResults ?? OverlapCheckBuffer;
            if (CollisionUtils.OverlapCheck(Blocks, mesh, flags, null, mesh.CollisionGroup, bCleanupBuffer, results)
                && results.Count > 0)
            {
                return results[0];
            }
            else
            {
                return new ObjectCollisionInfo();
            }
        }

        #region Saving and loading
        /// <summary>
        /// Before saving, removes each sprite component that names a sprite the arena no longer
        /// has, and sets emptied component lists to null.
        /// </summary>
        public void PreSave()
        {
            foreach (CollisionBlock block in Blocks)
            {
                if (block.Components != null)
                {
                    for (int i = 0; i < block.Components.Count; i++)
                    {
                        SpriteComponent spriteComp = block.Components[i] as SpriteComponent;
                        if (spriteComp != null)
                        {
                            if (GetSprite(spriteComp.SpriteGuid) == null)
                            {
                                Console.WriteLine("Removing SpriteComponent that references non-existent sprite");
                                block.Components.Remove(i);
                                // Steps back so the element that moved into the removed slot is
                                // checked too.
                                i--;
                                spriteComp.Destroy();
                            }
                        }
                    }
                    if (block.Components.Count == 0)
                    {
                        block.Components = null;
                    }
                }
            }
        }

        public void PostSave()
        {
        }

        /// <summary>
        /// Loads music, sprite textures and block materials that the level needs, before PostLoad.
        /// </summary>
        public void LoadDependencies()
        {
            LoadBackgroundMusic();
            LoadSprites();
            LoadBlockMaterials();
        }

        /// <summary>
        /// Finishes a freshly loaded level. It recreates lists that older files lack and upgrades
        /// data by ArenaVersion. It then rebuilds runtime state in order: properties, layers,
        /// sprites, materials, blocks, points, pickups, entities, physics objects, foliage.
        /// PostLoadEntities runs before PostLoadFoliage because the foliage pass walks Entities.
        /// </summary>
        public void PostLoad()
        {
            if (VolumeZones == null)
            {
                VolumeZones = new DynamicArray<VolumeZone>(100);
            }
            if (AISpawnPoints == null)
            {
                AISpawnPoints = new DynamicArray<AISpawnPoint>(50);
            }
            if (ExitPoints == null)
            {
                ExitPoints = new DynamicArray<ExitPoint>(16);
            }
            if (PickupSpawnPoints == null)
            {
                PickupSpawnPoints = new DynamicArray<PickupSpawnPoint>(16);
            }
            if (NavPoints == null)
            {
                NavPoints = new DynamicArray<NavPoint>();
            }
            if (AIFighters == null)
            {
                AIFighters = new DynamicArray<Fighter>(50);
            }
            // These lists are runtime-only and are always rebuilt empty on load; PostLoadBlocks
            // refills LavaBlocks.
            PageTearSprites = new DynamicArray<Sprite2DAnimating>(10);
            LavaBlocks = new DynamicArray<CollisionBlock>(1);

            // Levels older than ResizeArena_01 are scaled up tenfold.
            if ((int)ArenaVersion < 1)
            {
                ResizeArena(10.0f);
            }

            PostLoadProperties();
            // Pads the layer list to 256 entries at distance 1.
            while (Layers.Layers.Count < 256)
            {
                // This is just if, for whatever reason, old levels didn't have enough layers
                ArenaLayerDesc layer = new ArenaLayerDesc();
                layer.Distance = 1.0f;
                Layers.Layers.Add(layer);
            }

            PostLoadSprites();
            // Recreates the shared inversion-zone materials before the blocks are processed.
            InitGenericMaterials();

            PostLoadBlocks();
            PostLoadSpawnPoints();
            PostLoadPickups();
            PostLoadEntities();
            PostLoadPhysObjects();
            PostLoadFoliage();

            // Levels older than Parallax get a fresh layer set, replacing the padded list built
            // above.
            if ((int)ArenaVersion < 11)
            {
                Layers = new ArenaLayers();
            }

            SetSceneLayers();
            // Attaching the script last lets it see a fully loaded level; Update and End use it.
            AttachScript();
        }

        /// <summary>
        /// Pushes layer distances into the scene, sets each camera's depth range to the farthest
        /// layer plus 100, and desaturates background layers. For example, a farthest layer at 50
        /// gives a range of 150. Layers up to ClosestBackgroundLayer get the saturation matrix
        /// outside the editor, and all others get the identity.
        /// </summary>
        public void SetSceneLayers()
        {
            SpriteBatcher2DControlProxy sb = Scene.SpriteBatcher;
            var layerDists = Scene.GetLayerDistances();
            float maxDist = float.MinValue;
            for (int i = 0; i < Layers.Layers.Count; i++)
            {
                float distance = Layers.Layers[i].Distance;
                layerDists[i] = distance;
                maxDist = Math.Max(maxDist, distance);
            }
            float depthRange = maxDist + 100.0f;
            int numCameras = Scene.GetNumCameras();
            for (int i = 0; i < numCameras; i++)
            {
                CameraControlProxy cam = Scene.GetCameraControlProxy(i);
                cam.Data.DepthRange = depthRange;
            }
            
            Matrix colorTransform = EngineGlobalSettings.bEditor ? Matrix.Identity : GraphicsHelpers.ComputeColorSaturationMatrix(((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).BackgroundSaturation);
            var colorTransforms = Scene.GetLayerColorTransforms();
            for (int i = 0; i < colorTransforms.Count; i++)
            {
                colorTransforms[i] = i <= Properties.ClosestBackgroundLayer ? colorTransform : Matrix.Identity;
            }
        }

        /// <summary>
        /// Only makes sure PhysObjects exists.
        /// </summary>
        public void Serialize(DiskSerializer serializer)
        {
            if (PhysObjects == null)
            {
                PhysObjects = new DynamicArray<ScriptableObject>(100);
            }
        }

        /// <summary>
        /// Gives arenas without music a default looping track at volume 0.3, except the arena with
        /// the name checked here. The track is loaded only outside the editor.
        /// </summary>
        private void LoadBackgroundMusic()
        {
            if (Properties.Music == null)
            {
                Properties.Music = new MusicPreset();
            }

            if (!HasBackgroundMusic() && !Name.Equals("CharSelectPlayground"))
            {
                Properties.Music.Name = "Labyrinth.wav";
                Properties.Music.Volume = 0.3f;
                Properties.Music.bLooping = true;
            }

            if (HasBackgroundMusic() && !EngineGlobalSettings.bEditor)
            {
                AudioSystem.LoadMusic(Properties.Music.Name);
            }
        }

        /// <summary>
        /// Fixes pickup sprite materials and drops everything from the first '.' of the texture
        /// name, so "coin.png" becomes "coin", then builds each pickup's sprite in the scene.
        /// </summary>
        private void PostLoadPickups()
        {
            if (Pickups == null)
            {
                Pickups = new DynamicArray<Pickup>();
            }
            foreach (Pickup pickup in Pickups)
            {
                pickup.SpriteTemplate.Material.Fixup();
                var index = pickup.SpriteTemplate.Texture.IndexOf('.');
                if (index >= 0)
                {
                    pickup.SpriteTemplate.Texture = pickup.SpriteTemplate.Texture.Substring(0, index);
                }
                pickup.CreateSprite(GetScene());
            }
        }

        private void PostLoadEntities()
        {
            if (Entities == null)
            {
                Entities = new DynamicArray<IEntity>(100);
            }
        }

        private void PostLoadPhysObjects()
        {
            if (PhysObjects == null)
            {
                PhysObjects = new DynamicArray<ScriptableObject>(100);
            }
            else
            {
                // Grows the capacity to at least 100 without shrinking it.
                PhysObjects.Capacity = Math.Max(PhysObjects.Capacity, 100);
            }
        }

        /// <summary>
        /// Rebuilds the foliage tree. Foliage from before FoliageHasLayer is put on the background
        /// layer, and in the editor each instance can be added to the tree.
        /// </summary>
        private void PostLoadFoliage()
        {
            CreateFoliageTree();
            foreach (IEntity entity in Entities)
            {
                if (TypeHelpers.IsA(entity, typeof(FoliageInstance)))
                {
                    FoliageInstance fs = (FoliageInstance)entity;
                    if ((int)ArenaVersion < (int)EArenaVersion.FoliageHasLayer)
                    {
                        fs.Layer = (uint)RenderLayers.Background;
                    }
                    if (EngineGlobalSettings.bEditor)
                    {
                        fs.ConditionalAddToTree(this);
                    }
                }
            }
        }

        private void CreateFoliageTree()
        {
            // The tree covers a flat 10000 by 10000 square centered on the origin.
            FoliageTree = new SpaceTree(2, new BoundingBox(new Vector3(-5000.0f, -5000.0f, 0.0f), new Vector3(5000.0f, 5000.0f, 0.0f)));
        }

        /// <summary>
        /// The last spawn point flagged initial becomes InitialSpawnPoint. AI spawn points from
        /// before the Teams version are set to no team.
        /// </summary>
        private void PostLoadSpawnPoints()
        {
            foreach (SpawnPoint spawnPoint in SpawnPoints)
            {
                if (spawnPoint.bIsInitial)
                    InitialSpawnPoint = spawnPoint;
            }
            if ((int)ArenaVersion < 4)
            {
                foreach (AISpawnPoint spawnPoint in AISpawnPoints)
                {
                    spawnPoint.FighterTemplate.Team = (int)EFighterTeam.None;
                }
            }
        }

        /// <summary>
        /// Rebuilds each block's runtime state after loading. Every GUID is patched in a first
        /// pass, because FindAttachments in the second pass looks blocks up by guid. The second
        /// pass applies version upgrades to each block with a mesh and refreshes its transforms,
        /// bounds, visuals and visibility. It also registers non-colliding blocks as volume zones,
        /// caches the spring anchor and resolves attachments.
        /// </summary>
        public void PostLoadBlocks()
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                // Update GUID to correct value.
                var block = Blocks[i];
                block.PatchOldGuid();
            }

            for (int i = 0; i < Blocks.Count; i++)
            {
                CollisionBlock block = Blocks[i];

                Material mat = block.Material.MainMaterial;
                if (mat != null)
                {
                    block.SetMaterial(mat); // Regenerates runtime data
                }

                if (block.Tags != null)
                {
                    // Tags are lowercased so HasTag and FindBlocksByTag can compare
                    // case-sensitively.
                    block.Tags = block.Tags.ToLower(System.Globalization.CultureInfo.InvariantCulture); // convert to lower case
                }

                if (block.CollisionMesh != null)
                {
                    // Blocks saved before flags existed, with no flags set, become colliding
                    // blocks.
                    if ((int)ArenaVersion < (int)EArenaVersion.AddFlags && block.Flags == 0)
                    {
                        block.Flags = CollisionBlock.EBlockFlags.Collision;
                    }
                    // Older levels get TextureTransform rebuilt from scale followed by offset.
                    // Scale (2,2) and offset (0.5,0) map a texture coordinate uv to uv * 2 + (0.5,
                    // 0).
                    if ((int)ArenaVersion < (int)EArenaVersion.TextureTransform)
                    {
                        block.Material.TextureTransform = Matrix.CreateScale(new Vector3(block.Material.TextureScale, 0.0f)) *
                            Matrix.CreateTranslation(new Vector3(block.Material.TextureOffset, 0.0f));
                    }
                    // A block with no layers would never be tested in TestBlockTranslation, so it
                    // is put on all layers.
                    if (block.Layers == CollisionQueryFlags.None)
                    {
                        block.Layers = CollisionQueryFlags.AllLayers;
                    }

                    // Setup edge map.
                    if (block.EdgeMap != null)
                    {
                        // Hands the deprecated per-block edge map to the mesh, where
                        // DetermineIntersectionEdge reads it.
                        block.CollisionMesh.EdgeMap = block.EdgeMap;
                        block.EdgeMap = null;
                    }

                    // Points CollisionVolumes at the loaded mesh's volumes and reserves room for
                    // eight attachments.
                    block.CollisionVolumes = block.CollisionMesh.CollisionVolumes;
                    block.PreallocateAttachments(8);

                    bool bCollides = 0 != (block.Flags & CollisionBlock.EBlockFlags.Collision);

                    if (bCollides && (int)ArenaVersion < (int)EArenaVersion.BlocksCollideAgainstDecorative)
                    {//before blocks contributed their velocity only if their collision flag was set, so now we need to enable the CollisionWorld's bounces flag if this was a collision block
                        block.CollisionMesh.Flags |= CollisionMesh.EFlags.CollideAgainstDecorative;
                    }

                    // A block built without a scene may have no DebugDrawer, so one is made here
                    // before geometry is added.
                    if (block.DebugDrawer == null)
                    {
                        block.DebugDrawer = new CollisionBlockDebugDrawer(Scene);
                    }
                    block.DebugDrawer.AddCollisionDebugMesh(block.CollisionMesh.CollisionPolys,
                        block.CollisionMesh.Points, block.GetTransform(), block.Material);

                    // Force mesh transform to update.
                    Matrix xform;
                    // GetTransform copies the mesh transform into Transform, and SetTransform
                    // pushes it back to the mesh and visuals.
                    block.GetTransform(out xform);
                    block.SetTransform(ref xform);

                    // Rendering stuff
                    block.SetRenderLayer((uint)block.RenderFlags.Layer);
                    // Reapplies layer, sort order and passes so the drawer's flags match the
                    // block's stored RenderFlags.
                    block.SetSortOrder(block.RenderFlags.SortOrder);
                    block.SetRenderPasses(block.RenderFlags.SupportedRenderPasses);

                    bool bHasInversionZoneAction = false;
                    // An all-zero inverse means the inverse was never computed, so setting the
                    // transform again rebuilds it.
                    if (block.CollisionMesh.InvTransformMatrix == default(Matrix))
                    {
                        // Force transforms to update
                        Matrix transform = block.CollisionMesh.TransformMatrix;
                        block.CollisionMesh.SetTransform(ref transform);
                    }

                    // Bounds are computed when missing; when only the world bounds are missing,
                    // setting the transform again refreshes them.
                    if (block.CollisionMesh.LocalSpaceBoundingSphere == default(BoundingSphere))
                    {
                        block.CollisionMesh.ComputeBounds();
                    }
                    else if (block.CollisionMesh.WorldSpaceBoundingSphere == default(BoundingSphere))
                    {
                        Matrix transform = block.CollisionMesh.TransformMatrix;
                        block.CollisionMesh.SetTransform(ref transform);
                    }
                    if (block.Actions != null)
                    {
                        foreach (var action in block.Actions)
                        {
                            action.PostLoad(this);
                        }
                    }

                    // From BlockColor on, the stored color is reapplied to the visuals.
                    if (ArenaVersion >= EArenaVersion.BlockColor)
                    {
                        block.RefreshColor();
                    }

                    // Set defaults here
                    if (block.DamagePerSecond.DamageAmount != 0.0f || block.InitialDamage.DamageAmount != 0.0f)
                    {
                        // Damaging blocks are drawn red, and colliding ones are drawn solid.
                        block.SetColor(Color.Red);
                        if (bCollides)
                        {
                            block.SetRenderingMode(CollisionBlock.ERenderingMode.Solid);
                        }
                    }
                    else if (bCollides)
                    {
                        if ((int)ArenaVersion < (int)EArenaVersion.BlockColor)
                        {   // Set old default color
                            block.SetColor(CollisionBlock.CollidableColor);
                        }
                        if ((int)ArenaVersion < (int)EArenaVersion.BlockRenderProperties)
                        {   // Set old default render flags - front layer
                            block.SetRenderPasses(block.DebugDrawer.Collisuals.RenderFlags.SupportedRenderPasses
                                | RenderCamera.ERenderPass.Collision);

                        }
                    }
                    else
                    {
                        // determine if we have any inversion zone actions
                        bHasInversionZoneAction = false;
                        // Outside the editor, non-colliding blocks with an EnableInversionAction
                        // are marked as inversion zones, which hides them below.
                        if (!EngineGlobalSettings.bEditor && block.Actions != null && block.Actions.Length > 0)
                        {
                            for (int a = 0; a < block.Actions.Length; a++)
                            {
                                var action = block.Actions[a];
                                if (TypeHelpers.IsA(action, typeof(EnableInversionAction)))
                                {
                                    bHasInversionZoneAction = true;
                                    break;
                                }
                            }
                        }
                        else if ((int)ArenaVersion < (int)EArenaVersion.BlockColor && !bHasInversionZoneAction)
                        {   // Set old default color
                            // A fully transparent black color from older files is replaced by the
                            // non-collidable default; any other color is reapplied.
                            if (new Color(0, 0, 0, 0) == block.GetColor())
                            {
                                // Blocks before UE4 had only a single color for all block types, reset the transparent block color
                                block.SetColor(CollisionBlock.NonCollidableColor);
                            }
                            else
                            {
                                block.RefreshColor();
                            }
                        }

                        if ((int)ArenaVersion < (int)EArenaVersion.BlockRenderProperties)
                        {   // Set default render flags - back layer
                            block.SetRenderPasses(block.DebugDrawer.Collisuals.RenderFlags.SupportedRenderPasses
                                & ~RenderCamera.ERenderPass.Collision);
                        }
                    }

                    // Visible if it collides, has a material and is no inversion zone, or is in
                    // the editor.
                    bool bExistsMaterial = block.Material.MainMaterial != null && !bHasInversionZoneAction;
                    bool bVisible = bCollides || bExistsMaterial || EngineGlobalSettings.bEditor;

                    if ((int)ArenaVersion >= (int)EArenaVersion.BlockVisibilityPreserved)
                    {
                        // From BlockVisibilityPreserved on, any enabled render pass also makes the
                        // block visible, but an inversion zone is always hidden.
                        bVisible = (bVisible || block.RenderFlags.SupportedRenderPasses != RenderCamera.ERenderPass.None) && !bHasInversionZoneAction;
                    }
                    block.DebugDrawer.Collisuals.bVisible = bVisible;

                    // Older levels using the opaque technique are switched to its wrapping
                    // variant.
                    if (block.Material.MainMaterial != null && (int)ArenaVersion < (int)EArenaVersion.SpriteBatcherDefaultsToUVClamp)
                    {   // Set default address mode
                        if (block.Material.MainMaterial.Technique.Equals("OpaqueTechnique"))
                        {
                            block.Material.MainMaterial.Technique = "OpaqueWrapUVTechnique";
                        }
                    }
                    // Reapplies the whole BlockMaterial so the drawer picks up the technique
                    // change above.
                    block.SetMaterial(block.Material);

                    if ((block.Flags & CollisionBlock.EBlockFlags.Collision) == 0)
                    {
                        // Non-colliding blocks act as trigger volumes that share the block's mesh
                        // and actions.
                        var zone = new MeshVolumeZone(block.CollisionMesh, -1);
                        zone.Actions = block.Actions;
                        VolumeZones.Add(zone);
                    }
                    
                    // Damage info
                    block.InitialDamage.Name = "ArenaBlock";
                    block.DamagePerSecond.Name = "ArenaBlock";
                    // The spring anchor is cached only after all transform fix-ups, so it matches
                    // the loaded position.
                    block.CacheInitialTransform();
                    block.FindAttachments(this);

                    // Blocks tagged "lava" are gathered into LavaBlocks after tags were
                    // lowercased.
                    if (block.HasTag("lava"))
                    {
                        LavaBlocks.Add(block);
                    }
                }
            }
        }

        /// <summary>
        /// Requests each sprite's texture from the content streamer.
        /// </summary>
        private void LoadSprites()
        {
            if (Sprites == null)
            {
                return;
            }

            for (int i = 0; i < Sprites.Count; i++)
            {
                var sprite = Sprites[i];
                ContentStreamer.LoadContent(sprite.TextureName, EContentType.Texture, 0u);
            }
        }

        private void LoadBlockMaterials()
        {
        }

        /// <summary>
        /// Turns the hill-climb angle from degrees into a cosine for dot-product tests: 45 degrees
        /// gives about 0.707. A zero angle leaves the loaded dot-product threshold unchanged.
        /// </summary>
        private void PostLoadProperties()
        {
            if (0.0f != Properties.HillclimbAngleThreshold)
            {
                const float DegreesToRadiansScale = (float)(Math.PI / 180.0);
                float angleRadians = DegreesToRadiansScale * Properties.HillclimbAngleThreshold;
                Properties.HillclimbDPThreshold = (float)Math.Cos(angleRadians);
            }
        }

        /// <summary>
        /// Rebuilds the cloud and water lists and replaces any plain Sprite2DAnimating with an
        /// equivalent GameSprite, swapping them in the scene. The reciprocal of AnimationRate is
        /// passed on, so a rate of 10 becomes 0.1. Converted sprites need a Scene.
        /// </summary>
        private void PostLoadSprites()
        {
            CloudSprites = new DynamicArray<GameSprite>(200);
            WaterSprites = new DynamicArray<GameSprite>(200);

            if (Sprites == null)
            {
                Sprites = new DynamicArray<Sprite2DAnimating>(200);
                return;
            }

            for (int i = 0; i < Sprites.Count; i++)
            {
                Sprite2DAnimating sprite = Sprites[i];
                GameSprite gameSprite = sprite as GameSprite;

                if (gameSprite == null)
                {
                    gameSprite = new GameSprite();
                    gameSprite.Init(sprite.Location, sprite.Size, sprite.XAxis, sprite.Color, sprite.RenderPasses, sprite.Layer,
                        sprite.Material, sprite.TextureName, 1.0f / sprite.AnimationRate, sprite.bLooping, 1, 1);
                    gameSprite.SpriteGuid = sprite.SpriteGuid;
                    gameSprite.bVisible = sprite.bVisible;
                    gameSprite.bActive = sprite.bActive;
                    gameSprite.AnimationProgress = sprite.AnimationProgress;
                    gameSprite.LastFrameHoldDuration = sprite.LastFrameHoldDuration;
                    gameSprite.AnimationComputationFunc = sprite.AnimationComputationFunc;

                    Sprites[i] = gameSprite;
                    Scene.RemoveAnimatingSprite(sprite);
                    Scene.AddAnimatingSprite(gameSprite);
                }

                if ((gameSprite.AnimFlags & GameSprite.AnimationFlags.Clouds) != 0)
                {
                    AddCloudSprite(gameSprite);
                }
                if ((gameSprite.AnimFlags & GameSprite.AnimationFlags.Water) != 0)
                {
                    AddWaterSprite(gameSprite);
                }
            }
        }
        /// <summary>
        /// Shared by every arena and recreated by each PostLoad. AddBlock compares block materials
        /// against these exact instances.
        /// </summary>
        public static Material InversionZoneMaterial;
        public static Material DisableInversionZoneMaterial;
        /// <summary>
        /// The two materials use the same effect and technique, and differ only in the sign of the
        /// second ColorMask component.
        /// </summary>
        private void InitGenericMaterials()
        {
            InversionZoneMaterial = new Material();
            InversionZoneMaterial.Effect = "InversionZone.fx";
            InversionZoneMaterial.Technique = "AdditiveTechnique";
            InversionZoneMaterial.VectorParameters = new Material.MaterialParameter<Vector4>[1];
            InversionZoneMaterial.VectorParameters[0].Name = "ColorMask";
            InversionZoneMaterial.VectorParameters[0].Value = new Vector4(0, 1, 0, 0);

            DisableInversionZoneMaterial = new Material();
            DisableInversionZoneMaterial.Effect = "InversionZone.fx";
            DisableInversionZoneMaterial.Technique = "AdditiveTechnique";
            DisableInversionZoneMaterial.VectorParameters = new Material.MaterialParameter<Vector4>[1];
            DisableInversionZoneMaterial.VectorParameters[0].Name = "ColorMask";
            DisableInversionZoneMaterial.VectorParameters[0].Value = new Vector4(0, -1, 0, 0);
        }

        public void SetBlockRenderingMode(CollisionBlock.ERenderingMode mode)
        {
            for (int i = 0; i < Blocks.Count; i++)
            {
                var block = Blocks[i];
                // Blocks that do not allow solid mode are drawn as wireframe whatever mode is
                // requested.
                block.SetRenderingMode(block.AllowsSolidRenderingMode() ? mode : CollisionBlock.ERenderingMode.Wireframe);
            }
        }

        /// <summary>
        /// Scales spawn points, AI spawn points and blocks by the factor; other points and objects
        /// keep their positions.
        /// </summary>
        public void ResizeArena(float relativeScale)
        {
            ResizeSpawnPoints(relativeScale);
            ResizeAISpawnPoints(relativeScale);
            ResizeCollisionBlocks(relativeScale);
        }

        private void ResizeSpawnPoints(float relativeScale)
        {
            foreach (SpawnPoint spawnPoint in SpawnPoints)
            {
                spawnPoint.Set(spawnPoint.Location * relativeScale, spawnPoint.Angle, spawnPoint.Teams, spawnPoint.SupportedTypeFlags);
            }
        }

        private void ResizeAISpawnPoints(float relativeScale)
        {
            foreach (AISpawnPoint spawnPoint in AISpawnPoints)
            {
                spawnPoint.Set(spawnPoint.Location * relativeScale, spawnPoint.Angle, spawnPoint.Teams, spawnPoint.SupportedTypeFlags);
            }
        }

        /// <summary>
        /// Scales each block's control points and collision points in place, then rebuilds the mesh
        /// with the same transform, so the block's translation is not scaled. Every block needs
        /// control points and a mesh.
        /// </summary>
        private void ResizeCollisionBlocks(float relativeScale)
        {
            foreach (CollisionBlock block in Blocks)
            {
                Vector3[] cps = block.ControlPoints;
                int length = cps.Length;
                for (int i = 0; i < length; i++)
                {
                    cps[i] *= relativeScale;
                }
                Vector3[] points = block.CollisionMesh.Points;
                int length2 = points.Length;
                for (int i = 0; i < length2; i++)
                {
                    points[i] *= relativeScale;
                }
                block.GenerateCollisionMesh(points, length2, false, block.GetTransform());
            }
        }

        public void AddVolumeZone(VolumeZone zone)
        {
            VolumeZones.Add(zone);
        }

        public void RemoveVolumeZone(VolumeZone zone)
        {
            VolumeZones.RemoveUniqueReference(zone);
        }
        #endregion

        #region Screen wrap stuff

        /// <summary>
        /// Wraps an object that has left the wrap area to the opposite side, but only while it
        /// keeps moving outward. A zero width or height turns wrapping off. Rectangular wrapping
        /// handles X and Y separately. Elliptical wrapping mirrors the object through the origin
        /// and aims its velocity back inward.
        /// </summary>
        public void ScreenWrapObject(GameWorld world, ScriptableObject obj)
        {
            Vector2 dims = Properties.ScreenWrapBounds;
            ArenaProperties.EScreenWrapShape shape = Properties.ScreenWrapShape;
            if (dims.X <= 0 || dims.Y <= 0)
            {
                return;
            }
            BoundingSphere bounds = obj.CollisionMesh.WorldSpaceBoundingSphere;
            if (shape == ArenaProperties.EScreenWrapShape.Rectangular)
            {
                // The whole bounding sphere must be past the edge and the object moving outward or
                // still. With half-width 20, radius 1, center X 21.5 and X velocity +3, it wraps.
                if (Math.Abs(bounds.Center.X) - bounds.Radius >= dims.X &&
                    Math.Sign(obj.Velocity.X) * Math.Sign(bounds.Center.X) >= 0)
                {
                    Matrix xForm = obj.GetTransform();
                    // Placed just outside the opposite edge at -sign * (20 + 1) = -21. There the
                    // sphere is still past the edge but moving inward, so it does not wrap again.
                    xForm.Translation = new Vector3(-Math.Sign(bounds.Center.X) * (dims.X + bounds.Radius), xForm.Translation.Y, xForm.Translation.Z);
                    TeleportObject(world, obj, xForm);
                }
                if (Math.Abs(bounds.Center.Y) - bounds.Radius >= dims.Y &&
                    Math.Sign(obj.Velocity.Y) * Math.Sign(bounds.Center.Y) >= 0)
                {
                    Matrix xForm = obj.GetTransform();
                    xForm.Translation = new Vector3(xForm.Translation.X, -Math.Sign(bounds.Center.Y) * (dims.Y + bounds.Radius), xForm.Translation.Z);
                    TeleportObject(world, obj, xForm);
                }
            }
            else if (shape == ArenaProperties.EScreenWrapShape.Ellipsoid)
            {
                Vector2 scale = new Vector2(1.0f / dims.X, 1.0f / dims.Y);
                // Dividing by the half-extents maps the ellipse to a unit circle, so a length of 1
                // or more means outside.
                Vector2 scaled = new Vector2(bounds.Center.X, bounds.Center.Y) * scale;
                float boundsFromCenter = scaled.Length();
                if (boundsFromCenter >= 1.0f && Vector3.Dot(obj.Velocity, bounds.Center) >= 0)
                {
                    Matrix xForm = obj.GetTransform();
                    xForm.Translation = new Vector3(-xForm.Translation.X, -xForm.Translation.Y, xForm.Translation.Z);
                    TeleportObject(world, obj, xForm);
                    // Keeps the speed but points the velocity toward the origin from the new
                    // position. Mirrored to (-10,0), it moves along +X.
                    obj.Velocity = -obj.Velocity.Length() * Vector3.Normalize(xForm.Translation);
                }
            }
        }
        /// <summary>
        /// Moves an object instantly without streaking its trail. Active trails are deactivated and
        /// left behind, and inactive ones are removed and returned to the pool. After the move, a
        /// new pooled trail with the last template and layer seen is attached. Fighters get a large
        /// visual update so their visuals jump to the new spot.
        /// </summary>
        private static void TeleportObject(GameWorld world, ScriptableObject obj, Matrix objXForm)
        {
            uint renderLayer = (uint)RenderLayers.Background;
            TrailTemplate template = null;
            if (obj.Components != null)
            {
                for (int i = 0; i < obj.Components.Count; i++)
                {
                    TrailComponent trail = obj.Components[i] as TrailComponent;
                    if (trail != null)
                    {
                        if (trail.Visual != null)
                        {
                            renderLayer = trail.Visual.RenderFlags.Layer;
                        }
                        template = trail.Template;
                        if (trail.IsActive())
                        {
                            if (!trail.IsPendingDeactivation())
                            {
                                trail.Deactivate(world, obj);
                            }
                        }
                        else
                        {
                            obj.RemoveComponent(world, trail);
                            world.ReturnTrailToPool(trail);
                            // Steps back so the component that moved into the removed slot is
                            // checked too.
                            i--;
                        }
                    }
                }
            }
            obj.SetTransform(objXForm);
            Fighter fighter = obj as Fighter;
            if (fighter != null)
            {
                fighter.UpdateVisualTransforms(1000.0f);
            }
            if (template != null)
            {
                TrailComponent trail = world.GetAvailableTrail();
                trail.SetTemplate(world.Scene, template);
                trail.Visual.RenderFlags.Layer = renderLayer;
                obj.AddComponent(world, trail);
            }
        }
        #endregion

        #region Dust Visual Methods

        public void StartDustVisual(GameWorld world)
        {
            // The graphics setting and the arena's own count must both be nonzero; otherwise no
            // dust is created.
            if (((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).DustParticleCount == 0)
            {
                return; // Don't instance dust visual if we don't want it
            }
            if (Properties.DustParticleCount == 0)
            {
                // No configuration
                return;
            }
            // Room is reserved for 65536 particles; the active count below comes from the graphics
            // setting, not from the arena's properties.
            DustVisual = new Dust2DParticleSimulationControlProxy(false,
                65536,
                "DustParticleInit.fx", "DustParticleSim.fx", "DustParticleRender.fx", "Noise01",
                Scene, world);

            DustVisual.ParticleCount = ((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).DustParticleCount;
            DustVisual.RegularParticleColor = DustColors.Regular;
            DustVisual.InversionParticleColor = DustColors.Inversion;
            DustVisual.GravityScale = Properties.DustParticleGravity;
            DustVisual.RenderFlags.Layer = (uint)Properties.DustParticleLayer;
        }

        /// <summary>
        /// Creates, resizes or removes the dust effect to match particleCount. Creating a new
        /// effect takes its count from the graphics settings rather than from this argument.
        /// </summary>
        public void SetDustParticleCount(GameWorld world, int particleCount)
        {
            if (DustVisual == null)
            {
                // No existing dust visual
                if (particleCount != 0)
                {
                    StartDustVisual(world);
                    return;
                }
            }
            else
            {
                // Existing dust visual
                if (particleCount == 0)
                {
                    // Turning off dust visual
                    DustVisual.Destroy();
                    DustVisual = null;
                    return;
                }
                else
                {
                    // Modifying particle count
                    DustVisual.ParticleCount = particleCount;
                }
            }
        }

        /// <summary>
        /// An existing dust effect is flagged for reset; with none, a new one is started.
        /// </summary>
        public void RestartDustVisual(GameWorld world)
        {
            if (DustVisual != null)
            {
                DustVisual.bNeedsReset = true;
            }
            else
            {
                StartDustVisual(world);
            }
        }

        public struct DustColorValues
        {
            public Vector4 Regular;
            public Vector4 Inversion;
        }

        /// <summary>
        /// Kept on the arena so colors set before the dust effect exists are applied when it is
        /// created.
        /// </summary>
        public DustColorValues DustColors = new DustColorValues();

        public void SetDustColors(Vector4 regular, Vector4 inversion)
        {
            DustColors.Regular = regular;
            DustColors.Inversion = inversion;
            if (DustVisual != null)
            {
                DustVisual.RegularParticleColor = regular;
                DustVisual.InversionParticleColor = inversion;
            }
        }
        public void SetRegularDustColor(Vector4 color)
        {
            DustColors.Regular = color;
            if (DustVisual != null)
            {
                DustVisual.RegularParticleColor = color;
            }
        }
        public void SetInversionDustColor(Vector4 color)
        {
            DustColors.Inversion = color;
            if (DustVisual != null)
            {
                DustVisual.InversionParticleColor = color;
            }
        }

        /// <summary>
        /// Regular dust uses the same tan as the blocks' default color (210, 180, 140), both colors
        /// at half alpha.
        /// </summary>
        private void SetDefaultDustColors()
        {
            const float c = 0.5f;
            SetDustColors(new Vector4(210.0f / 255.0f, 180.0f / 255.0f, 140.0f / 255.0f, c), new Vector4(0.9f, 0.9f, 0.5f, c));
        }

        /// <summary>
        /// Stores the gravity in the properties and applies it to the effect, which must exist.
        /// </summary>
        public void SetDustGravityScale(float gravity)
        {
            Properties.DustParticleGravity = gravity;
            DustVisual.GravityScale = gravity;
        }

        #endregion

        #region Ink Renderer Methods

        public InkParticleSimulationControlProxy InkRenderer;

        public void StartInkRenderer(GameWorld world)
        {
            bool bSlow = false;

            // bSlow is always false here, so the ink effect reserves 4096 particles.
            int maxParticleCount = bSlow ? 1024 : 4096;
            InkRenderer = new InkParticleSimulationControlProxy(
                bSlow,
                maxParticleCount,
                "InkParticleInit.fx", "InkParticleSim.fx", "InkParticleRender.fx", "Noise01",
                Scene, world);

            InkRenderer.RenderFlags.Layer = Properties.FighterLayer - 2; // A bit above the planet, but below the fighters
        }

        #endregion

        #region Paper Grain Methods

        /// <summary>
        /// Makes sure the paper-grain post-process exists on a camera that supports
        /// post-processing. When fancy grain is enabled, it also builds a large overlay square
        /// whose texture repeats every 1024 / 30 ≈ 34 world units.
        /// </summary>
        public void InitPaperGrain(CameraControlProxy cam)
        {
            DestroyAdditionalPaperGrain();
            if (PaperGrainPostProcess == null && (cam.SupportedRenderPasses & RenderCamera.ERenderPass.PostProcess) != 0)
            {
                AddPaperGrainPostProcess(cam);
            }

            if (!((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).FancyPaperGrain)
            {
                return;
            }

            AdditionalPaperGrain = new PolygonListControlProxy(Scene, "PaperGrain");
            var polygon = new RenderPolygon();
            float polybounds = 0.5f * PaperGrainSize;
            Vector2 upperLeft = new Vector2(-1.0f, 1.0f) * polybounds;
            float textureSize = 1024.0f;
            float textureScale = Arena.PaperGrainPixelDensity / textureSize;
            // Texture coordinates are positions scaled by 30/1024, so the corner (-500, 500) maps
            // to about (-14.65, 14.65).
            polygon.AddPoint(upperLeft, upperLeft * textureScale);
            Vector2 lowerLeft = new Vector2(-1.0f, -1.0f) * polybounds;
            polygon.AddPoint(lowerLeft, lowerLeft * textureScale);
            Vector2 lowerRight = new Vector2(1.0f, -1.0f) * polybounds;
            polygon.AddPoint(lowerRight, lowerRight * textureScale);
            Vector2 upperRight = new Vector2(1.0f, 1.0f) * polybounds;
            polygon.AddPoint(upperRight, upperRight * textureScale);
            polygon.bClosed = true;
            AdditionalPaperGrain.Polygons.Add(polygon);
            AdditionalPaperGrain.Material = new Material();
            AdditionalPaperGrain.Material.Effect = "SpriteBatcher.fx";
            AdditionalPaperGrain.Material.Technique = "OverlayTechnique";
            AdditionalPaperGrain.Material.SetTextureParameter("SpriteTexture", "PaperOverlay");
            AdditionalPaperGrain.SetColor(new Vector4(1.0f, 1.0f, 1.0f, 0.15f));
            // Drawn on layer 255 in the post-process pass only, at 15% opacity.
            AdditionalPaperGrain.RenderFlags.Layer = 255;
            AdditionalPaperGrain.RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.PostProcess;
            AdditionalPaperGrain.RenderMode = PolygonList.ERenderMode.WireframeFilled;
        }

        /// <summary>
        /// Builds the post-process material that combines the paper overlay with the camera's
        /// collision render target, then attaches it to the camera.
        /// </summary>
        private void AddPaperGrainPostProcess(CameraControlProxy cam)
        {
            PaperGrainPPMaterial = new Material();
            PaperGrainPPMaterial.Effect = "PaperboundPostProcess.fx";
            PaperGrainPPMaterial.Technique = "OpaqueTechnique";
            PaperGrainPPMaterial.SetTextureParameter("OverlayTexture", "PaperOverlay");
            PaperGrainPPMaterial.SetTextureParameter("InkTexture", cam.Name + ".Collision");
            PaperGrainPPMaterial.SetFloatParameter("OverlayOpacity", Properties.PaperGrainOpacity);
            // Sets the overlay scale on the material before the post-process wraps it.
            UpdatePaperGrain(cam);

            // Post processing
            PaperGrainPostProcess = new PostProcessControlProxy(PaperGrainPPMaterial);
            cam.AddPostProcess(PaperGrainPostProcess); // Deals with removing old post process, if it exists
        }

        /// <summary>
        /// Scales the overlay with camera distance so the grain keeps its screen size. The scale is
        /// distance * 30 / 2048, so a camera 60 units away gives about 0.88. Orthographic cameras
        /// use a distance of 1.
        /// </summary>
        public void UpdatePaperGrain(CameraControlProxy cam)
        {
            if (PaperGrainPPMaterial != null)
            {
                Vector3 camLoc = cam.Data.GetOrigin();
                float worldDist = 1.0f;
                if (!cam.Data.bOrthoProjection)
                {
                    // Ortho camera distance is always 1, so don't worry about this calculation if we're ortho
                    worldDist = Math.Abs(camLoc.Z);
                }
                float textureSize = 2048.0f;
                float targetNumCyclesAcrossScreen = textureSize / PaperGrainPixelDensity;
                float realTargetNumCyclesAcrossScreen = 1.0f / targetNumCyclesAcrossScreen;
                PaperGrainPPMaterial.SetMatrixParameter("WorldToOverlay", Matrix.CreateScale(realTargetNumCyclesAcrossScreen * worldDist));
            }
        }

        private void DestroyAdditionalPaperGrain()
        {
            if (AdditionalPaperGrain != null)
            {
                AdditionalPaperGrain.Destroy();
                AdditionalPaperGrain = null;
            }
        }

        /// <summary>
        /// Removes the fancy overlay when the setting is off. It rebuilds the grain when the
        /// post-process is missing, or when the fancy overlay is wanted but missing, then rescales
        /// it for the camera.
        /// </summary>
        public void UpdateVisuals(CameraControlProxy cam, GameTime currentGameTime)
        {
            bool bPaperGrainFancy = ((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).FancyPaperGrain;
            if (!bPaperGrainFancy) {
                DestroyAdditionalPaperGrain();
            }

            if (cam != null)
            {
                if (PaperGrainPostProcess == null ||
                    (bPaperGrainFancy && AdditionalPaperGrain == null))
                {
                    InitPaperGrain(cam);
                }
                UpdatePaperGrain(cam);
            }
        }

        #endregion

        #region Page-tear methods

        public void AddPageTearSprite(Sprite2DAnimating sprite)
        {
            // Page tear sprites must sit on layer 253 or below; each is added once.
            Logger.Assert(sprite.Layer <= 253, "Page tear sprite layer is too high");
            PageTearSprites.AddUniqueReference(sprite);
        }

        public void RemovePageTearSprite(Sprite2DAnimating sprite)
        {
            PageTearSprites.RemoveUniqueReference(sprite);
        }
        #endregion

        private PolygonListControlProxy AdditionalPaperGrain;
        private ScreenTextControlProxy LevelNameText;

        /// <summary>
        /// Shows the level name in the bottom-right corner in UI coordinates, replacing any earlier
        /// label.
        /// </summary>
        public void DisplayName()
        {
            DestroyLevelNameText();
            LevelNameText = new ScreenTextControlProxy(Scene);
            LevelNameText.Text = Name;
            LevelNameText.Size = new Vector2(-1, 0.05f);
            LevelNameText.bUIcoordinates = true;
            LevelNameText.Location = new Vector2(1.0f, 1.0f);
            LevelNameText.Justification = GameWork.Graphics.EImageAlignment.BottomRight;
        }

        public void DestroyLevelNameText()
        {
            if (LevelNameText != null)
            {
                LevelNameText.Destroy();
            }
            LevelNameText = null;
        }

        [SerializerCountsBytes(MinFileVersion = 6)]
        [DiskSerializable]
        public DynamicArray<CollisionBlock> Blocks;
        [DiskSerializable][SerializerCountsBytes(MinFileVersion = 6)]
        public DynamicArray<SpawnPoint> SpawnPoints;
        [DiskSerializable][SerializerCountsBytes(MinFileVersion = 6)]
        public DynamicArray<AISpawnPoint> AISpawnPoints;
        [SerializerCountsBytes(MinFileVersion = 6)]
        [DiskSerializable]
        public DynamicArray<Pickup> Pickups;
        [DiskSerializable][SerializerCountsBytes(MinFileVersion = 6)]
        public DynamicArray<IEntity> Entities;
        [SerializerCountsBytes(MinFileVersion = 6)]
        [DiskSerializable]
        public DynamicArray<ScriptableObject> PhysObjects; // physObjects are objects that are able to collide / generate collision events but are not attached to a block.
        [DiskSerializable][SerializerCountsBytes(MinFileVersion = 6)]
        public DynamicArray<ExitPoint> ExitPoints;
        [DiskSerializable][SerializerCountsBytes(MinFileVersion = 6)]
        public DynamicArray<PickupSpawnPoint> PickupSpawnPoints;
        [DiskSerializable][SerializerCountsBytes(MinFileVersion = 6)]
        public DynamicArray<NavPoint> NavPoints;
        [ExternalReference(bInternalArray = true)]
        public DynamicArray<Fighter> AIFighters;
        [ExternalReference(bInternalArray = true)]
        public DynamicArray<Fighter> DeadAIFighters;
        /// <summary>
        /// Set by PostLoadSpawnPoints from the spawn point flagged initial, and cleared when that
        /// point is deleted.
        /// </summary>
        [NonDuplicatable]
        public SpawnPoint InitialSpawnPoint;
        /// <summary>
        /// Runtime-only lists, not saved with the level, that PostLoad and PostLoadBlocks rebuild.
        /// </summary>
        public DynamicArray<VolumeZone> VolumeZones;
        public DynamicArray<Sprite2DAnimating> PageTearSprites;
        public DynamicArray<CollisionBlock> LavaBlocks;
        public SpaceTree FoliageTree;
        [DiskSerializable][SerializerCountsBytes(MinFileVersion = 6)]
        public ArenaProperties Properties;
        [DiskSerializable][SerializerCountsBytes]
        public ArenaLayers Layers;
        [DiskSerializable]
        public string Name;
        public string Filename;

        /// <summary>
        /// Version the level was saved with; PostLoad compares it with EArenaVersion values to
        /// decide which upgrades to apply.
        /// </summary>
        [DiskSerializable]
        public EArenaVersion ArenaVersion;
        private GameWork.Graphics.Scene Scene;
        public ArenaScript Script;
        /// <summary>
        /// Values rise by one from ResizeArena_01. PostLoad relies on less-than comparisons, so new
        /// versions must be added at the end and CurrentArenaVersion updated.
        /// </summary>
        public enum EArenaVersion
        {
            Zero = 0,
            ResizeArena_01 = 1,
            AddFlags,
            BlockColor,
            Teams,
            BlockRenderProperties,
            BlockVisibilityPreserved,
            SpriteBatcherDefaultsToUVClamp,
            FoliageHasLayer,
            TextureTransform,
            BlocksCollideAgainstDecorative,
            Parallax,
            BlockGuidUnification,
        }

        Material PaperGrainPPMaterial;

        private bool bDestroyed = false;

        static int InstanceCount = 0;

        PostProcessControlProxy PaperGrainPostProcess;

        /// <summary>
        /// Fixed priority for outgoing network updates, whatever the reference point.
        /// </summary>
        public override float GetOutgoingNetPriority(Vector3 PointOfReference)
        {
            return 0.3f;
        }

        #region Music methods

        /// <summary>
        /// Expects Properties.Music to exist; LoadBackgroundMusic creates it when missing.
        /// </summary>
        public bool HasBackgroundMusic()
        {
            return !TypeHelpers.IsEmptyString(Properties.Music.Name);
        }

        private void StartBackgroundMusic()
        {
            if (HasBackgroundMusic() && !EngineGlobalSettings.bEditor)
                AudioSystem.PlayMusic(Properties.Music);
        }

        private void UnloadBackgroundMusic()
        {
            if (HasBackgroundMusic() && !EngineGlobalSettings.bEditor)
                AudioSystem.StopMusic(Properties.Music, true);
        }

        #endregion
    }
}
