/*
 * Holds a world object's transform, optional collision mesh, scripted actions, components and
 * child attachments, and runs them through an activate, update and deactivate cycle. Update runs
 * the subclass hook, then components, then attachment transforms. Deactivation has two phases:
 * Deactivate sets a pending flag, and UpdateComponents finishes it once CanDeactivate finds no
 * active component. Move composes a motion matrix onto Transform, re-places attached children,
 * then pushes overlapping arena blocks, fighters or physics objects along the motion. A Guid
 * identifies each object, and static helpers add, find, remove or replace objects in arrays by
 * that Guid.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Types;
namespace Inversion2D
{
/// <summary>
/// Constructors are protected, so instances come only from subclasses. The Attachments, Components
/// and Collisual state kept here is created on demand by the methods that first need it.
/// </summary>
public class ScriptableObject : GameStateObject
    {
        #region Properties

        //----------------------------------------------------------------------
        //functions to get/set the scene
        public Scene Scene { get; private set; }
        //--------------------------------------------------------------------------



        //----------------------------- GUID ---------------------------------------
        [DiskSerializable]
        [Transactable]
        protected Guid Guid;
        /// <summary>
        /// Cached text form of Guid, built lazily by GetGuidString. Any code that changes Guid must
        /// set this to null so the cache is rebuilt, as SetGuid and CreateGuid do.
        /// </summary>
        protected string GuidString;
        //--------------------------------------------------------------------------



        //------------------------------ COLLISION STUFF ---------------------------
        [DiskSerializable]
        public CollisionMesh CollisionMesh;
        /// <summary>
        /// Extra collision layers this object adds to its queries, defaulting to all layers.
        /// PushObjects and MoveAttachedObject OR these into their fixed flags, so they can only
        /// widen those queries.
        /// </summary>
        [DiskSerializable]
        public Physics.CollisionQueryFlags Layers = Physics.CollisionQueryFlags.AllLayers;
        /// <summary>
        /// When false, Update hides the collision visual and SetCollisualVisibility won't show it.
        /// MoveAttachedObject also skips the overlap check for an attached child whose flag is
        /// false.
        /// </summary>
        [DiskSerializable]
        [Transactable]
        public bool bCollide = true;
        /// <summary>
        /// Paired with TouchingBlocks_ThisFrame and swapped by SwapTouchingArrays. AddTouchingBlock
        /// checks a block against this list so a damaging block hurts only on the first frame of
        /// contact.
        /// </summary>
        [NonDuplicatable]
        public DynamicArray<Arena.CollisionBlock> TouchingBlocks_LastFrame = new DynamicArray<Arena.CollisionBlock>();
        /// <summary>
        /// Its count is reset to zero on every swap, so it holds only the blocks added since the
        /// last SwapTouchingArrays.
        /// </summary>
        [NonDuplicatable]
        public DynamicArray<Arena.CollisionBlock> TouchingBlocks_ThisFrame = new DynamicArray<Arena.CollisionBlock>();
        public bool bCollisionMeshTransformMustMatchObjectTransform = true;
        //--------------------------------------------------------------------------------


        //---------------------------- ACTIONS ---------------------------------------
        [Transactable]
        [DiskSerializable]
        public ScriptableAction[] Actions;
        /// <summary>
        /// Null means no components. AddComponent creates the array on first use, and every loop
        /// over it checks for null first.
        /// </summary>
        [Transactable]
        [DiskSerializable]
        public DynamicArray<ScriptableComponent> Components;
        //--------------------------------------------------------------------------


        //---------------------------- ACTIVE - DEACTIVE CYCLE -----------------
        [NetTransmit(deltapriority = 1000)]
        private bool bActive;
        /// <summary>
        /// Set by Deactivate while bActive stays true. The object counts as active but not fully
        /// active until UpdateComponents sees CanDeactivate return true and calls
        /// FinishDeactivation, which clears both flags. CancelDeactivation clears only this flag.
        /// </summary>
        [NetTransmit(deltapriority = 1000)]
        private bool bPendingDeactivation;
        //--------------------------------------------------------------------------

        //------------------------------------- PHYSICS ----------------------------
        [NetTransmit(deltapriority = 20)]
        [DiskSerializable, Editable]
        public Vector3 Velocity;
        //---------------------------------------------------------------------

        //-------------------------------- TRANSFORMS ------------------------
        [NetTransmit(deltapriority = 1)]
        [DiskSerializable]
        [Transactable]
        public Matrix Transform = Matrix.Identity;
        //---------------------------------------------------------------------


        //----------------------------- COLLISUAL ------------------------
        protected PolygonListControlProxy Collisual; // a PolygonListControlProxy used to draw this object's collision
        /// <summary>
        /// Shows the collision outline when SetCollisualVisibility runs, as the cheat manager's
        /// show-collision switch also does. It does not bypass the bCollide, bActive, Scene and
        /// CollisionMesh checks.
        /// </summary>
        public bool bDrawCollision;
        //---------------------------------------------------------------------




        //----------------------------- ATTACHMENT ------------------------
        public bool bAllowWorldlessDestroy = false; // used for ActionPresentationClones so they can be destroyed in the editor only
        /// <summary>
        /// Attachment entries are saved with ObjectGuid and LocalTransform. Their Attached
        /// reference is not written to disk and is resolved again through the arena by
        /// SetAttachments.
        /// </summary>
        [DiskSerializable]
        protected DynamicArray<Attachment> _Attachments;
        /// <summary>
        /// May be null. The parameterless constructor allocates 16 slots, the other constructors
        /// leave it unset, and AttachObject, PreallocateAttachments and SetAttachments allocate it
        /// when they find it null.
        /// </summary>
        public DynamicArray<Attachment> Attachments
        {
            get { return _Attachments; }
            private set { _Attachments = value; }
        }
        /// <summary>
        /// The parent whose Attachments list holds this object. AttachObject, SetAttachedTo and
        /// SetAttachments set it, and DetachObject clears it.
        /// </summary>
        [Transactable]
        public ScriptableObject AttachedTo { get; private set; }
        //------------------------------------------------------------------

        #endregion//Properties
        #region CPinit
        protected ScriptableObject()
            : base(-1)
        {
            // This constructor passes -1 as the ID and does not assign Guid. The four constructors
            // below either create a Guid with TypeHelpers.CreateGuid or keep the one passed in.
            Attachments = new DynamicArray<Attachment>(16);
        }

        /// <summary>
        /// Sets only the child's side of the link and does not add an entry to the parent's
        /// Attachments. SetAttachments calls it after adding the entry itself.
        /// </summary>
        public void SetAttachedTo(ScriptableObject attachedTo)
        {
            AttachedTo = attachedTo;
        }

        /// <summary>
        /// Overloads that take no Guid create a fresh one. The overloads that take a Guid keep the
        /// given identity unchanged.
        /// </summary>
        protected ScriptableObject(short ID, short inOwningClient)
            : base(ID, inOwningClient)
        {
            Guid = TypeHelpers.CreateGuid();
        }

        protected ScriptableObject(short ID, short inOwningClient, Guid guid)
            : base(ID, inOwningClient)
        {
            Guid = guid;
        }

        protected ScriptableObject(short inOwningClient)
            : base(inOwningClient)
        {
            Guid = TypeHelpers.CreateGuid();
        }

        protected ScriptableObject(short inOwningClient, Guid guid)
            : base(inOwningClient)
        {
            Guid = guid;
        }

        #endregion// CP Init


        #region Destruction

        /// <summary>
        /// The parameterless override works only while net fields are being populated, where it
        /// forwards to Destroy(null). Any other call throws, so normal teardown must go through
        /// Destroy(world).
        /// </summary>
        public override void Destroy()
        {
            if (bPopulatingNetFields)
            {
                this.Destroy(null);
                return;
            }

            throw new Exception("ScriptableObject.Destroy() should not be called");
        }

        public virtual void Destroy(GameWorld world)
        {
           // The assertion allows a null world only in the editor, during net field population, or
           // when bAllowWorldlessDestroy is set.
           Logger.Assert((world != null || EngineGlobalSettings.bEditor || bPopulatingNetFields || bAllowWorldlessDestroy), "Scriptable object destroyed without GameWorld");

            // Base destruction runs first. Components are then deactivated with the given world,
            // which may be null, and destroyed, and finally the collision drawing proxy is
            // released and cleared.
            base.Destroy();
            DeactivateComponents(world);
            DestroyComponents();

            if(Collisual != null)
            {
                Collisual.Destroy();
                Collisual = null;
            }
        }

        /// <summary>
        /// Components that already report IsDestroyed are skipped, so each one is destroyed at most
        /// once. The Components array itself is left in place with its entries.
        /// </summary>
        private void DestroyComponents()
        {
            if(Components == null)
            {
                return;
            }

            for (int i = 0; i < Components.Count; ++i)
            {
                ScriptableComponent comp = Components[i];
                if(comp.IsDestroyed())
                {
                    continue;
                }

                comp.Destroy();
            }
        }

        #endregion
        #region GUID

        public Guid GetGuid()
        {
            return this.Guid;
        }

        /// <summary>
        /// Editor-only by assertion. Passing the current Guid returns early and keeps the cached
        /// string; a different value replaces Guid and drops the cache.
        /// </summary>
        public void SetGuid(Guid guid)
        {
            Logger.Assert(EngineGlobalSettings.bEditor, "ScriptableObject.SetGuid() should be called only from the editor");

            if (guid == this.Guid)
                return;

            this.Guid = guid;
            this.GuidString = null;
        }

        /// <summary>
        /// Builds the string once per Guid value. Later calls return the cached instance until
        /// SetGuid or CreateGuid clears it.
        /// </summary>
        public string GetGuidString()
        {
            if (this.GuidString == null)
            {
                this.GuidString = this.Guid.ToString();
            }
            return this.GuidString;
        }

        /// <summary>
        /// This also clears GuidString, so GetGuidString builds it again from the new Guid.
        /// </summary>
        public void CreateGuid()
        {
            this.Guid = TypeHelpers.CreateGuid();
            this.GuidString = null;
        }

        #endregion// GUID

        /// <summary>
        /// Virtual so subclasses can react to a scene change. The collision visual needs a non-null
        /// Scene: SetCollisualVisibility only draws it when Scene is set, and UpdateCollisual
        /// creates its proxy in that scene.
        /// </summary>
        public virtual void SetScene(Scene scene)
        {
            this.Scene = scene;
        }

        #region Activation / Update / Deactivation

        //called at a fixed interval
        public void Update(GameWorld world, float deltaTime)
        {
            // The hide runs both before and after the per-tick work. Whatever DoUpdate, the
            // components or the attachments do to the visual, an object with collision off ends
            // the tick with it hidden.
            if(Collisual != null && !bCollide)
            {
                Collisual.bVisible = false;
            }

            // Order matters. Subclass logic moves the object first. Components update next and may
            // finish a pending deactivation, which detaches this object from its parent.
            // Attachment transforms then follow the pose reached this tick.
            DoUpdate(world, deltaTime);
            UpdateComponents(world, deltaTime);
            UpdateAttachments(world, deltaTime);

            if (Collisual != null && !bCollide)
            {
                Collisual.bVisible = false;
            }
        }

        //called every tick
        protected virtual void DoUpdate(GameWorld world, float deltaTime) { }

        /// <summary>
        /// Stays true while a deactivation is pending. Use IsFullyActive to exclude that state.
        /// </summary>
        public bool IsActive()
        {
            return bActive;
        }

        public bool IsPendingDeactivation()
        {
            return bPendingDeactivation;
        }

        public bool IsFullyActive()
        {
            return bActive && !bPendingDeactivation;
        }

        /// <summary>
        /// bActive is set before components activate and before OnActivated runs. The default
        /// OnActivated calls SetCollisualVisibility, which draws only for an active object.
        /// Components that already report IsActive are not activated again.
        /// </summary>
        public void Activate(GameWorld world)
        {
            this.bActive = true;
            ActivateComponents(world);
            this.OnActivated(world);
        }
        
        protected virtual void OnActivated(GameWorld world)
        {
            SetCollisualVisibility();
        }

        /// <summary>
        /// By default, this will set the pending deactivation flag to true and allow the object to finish deactivating later. therefore, call this only when you are sure that the object should stay around while deactivation
        /// is pending (so it should remain active). otherwise call ForceDeactivate()
        /// </summary>
        public virtual void Deactivate(GameWorld world)
        {
            // Components are told to deactivate first. The object itself only records the pending
            // state and keeps bActive true until a later UpdateComponents finds no active
            // component.
            DeactivateComponents(world);
            this.bPendingDeactivation = true;
            this.OnBeginDeactivation(world);
        }

        /// <summary>
        /// forces the deactivation to complete, to be called after bPendingDeactivation was set to true and deactivation completes
        /// </summary>
        private void FinishDeactivation(GameWorld world)
        {
            // Both flags are cleared and the visual is hidden before detaching from the parent and
            // running the hook. The closing SetCollisualVisibility sees bActive false, so it
            // leaves the visual hidden.
            this.bActive = false;
            this.bPendingDeactivation = false;
            if (Collisual != null)
            {
                Collisual.bVisible = false;
            }
            Detach();
            this.OnFinishDeactivation(world);
            SetCollisualVisibility();
        }

        /// <summary>
        /// call this to forcefully cancel the deactivation process. the object will remain active.
        /// </summary>
        public void CancelDeactivation(GameWorld world)
        {
            // Only the pending flag is cleared and the hook called. Components that Deactivate
            // already told to deactivate are not activated again by this method.
            this.bPendingDeactivation = false;
            this.OnCancelDeactivation(world);
        }

        protected virtual void OnCancelDeactivation(GameWorld world) { }
        protected virtual void OnBeginDeactivation(GameWorld world) { }
        /// <summary>
        /// Runs with both activity flags already cleared. Overrides should call this base so the
        /// world still processes this object's touch events.
        /// </summary>
        protected virtual void OnFinishDeactivation(GameWorld world)
        {
            //don't call SetOverlaps from here, because this could be called from destroy and pending deactivation is cleared in FinishDeactivation
            world.ProcessTouchEvents(this);  // fire end touch events for any removed objects
        }

        /// <summary>
        /// Skips components that already report IsActive, so calling Activate again does not
        /// activate a component twice.
        /// </summary>
        private void ActivateComponents(GameWorld world)
        {
            if (Components == null)
            {
                return;
            }

            for (int i = 0; i < Components.Count; ++i)
            {
                ScriptableComponent comp = Components[i];
                if (comp.IsActive())
                {
                    continue;
                }

                Components[i].Activate(world, this);
            }
        }

        /// <summary>
        /// Skips components that are inactive or already pending deactivation, so a second
        /// Deactivate or Destroy does not restart their deactivation.
        /// </summary>
        private void DeactivateComponents(GameWorld world)
        {
            if (Components == null)
            {
                return;
            }

            for (int i = 0; i < Components.Count; ++i)
            {
                ScriptableComponent comp = Components[i];
                if (!comp.IsActive() || comp.IsPendingDeactivation())
                {
                    continue;
                }

                Components[i].Deactivate(world, this);
            }
        }

        /// <summary>
        /// Based on IsActive, so an object with a pending deactivation can still touch volume
        /// zones.
        /// </summary>
        public virtual bool CanTouchVolumeZones()
        {
            return this.IsActive();
        }

        #endregion



        #region Networking
        //--------------------------------------------------------------------------------------------------
        public override float GetOutgoingNetPriority(Microsoft.Xna.Framework.Vector3 pointOfReference)
        {
            // Priority falls off with distance from the reference point to the collision mesh's
            // position. At distance 0 it is 100, at 9 it is 10, and at 99 it is 1. The +1 keeps
            // the divisor above zero. The method reads CollisionMesh, so a mesh must be present.
            float dist = (pointOfReference - CollisionMesh.TransformMatrix.Translation).Length();
            return 100f / (dist + 1);
        }
        #endregion



        #region Transforms

        /// <summary>
        /// Computes the inverse once and passes both matrices down. Callers that already hold the
        /// inverse can call the two-argument overload directly and skip the inversion.
        /// </summary>
        public void SetTransform(Matrix xform)
        {
            Matrix inv = Matrix.Invert(xform);
            SetTransform(xform, inv);
        }

        //sets the object's transform, clearing the previous transform, or updates the collision mesh instead if required by subclass. subclasses should do all of their specific work and then call down to the superclass after. can also be used to precache inverse
        public virtual void SetTransform(Matrix xform, Matrix inverseXform)
        {
            // Transform is stored first. The collision mesh then takes both matrices, and
            // OnSetTransform refreshes the collision visual to the new pose.
            this.Transform = xform;
            this.UpdateCollisionMeshTransform(ref xform, ref inverseXform);
            this.OnSetTransform();
        }

        /// <summary>
        /// Does nothing when there is no collision mesh. Subclasses can override it to place the
        /// mesh differently from Transform.
        /// </summary>
        protected virtual void UpdateCollisionMeshTransform(ref Matrix xform, ref Matrix inverseXform)
        {
            if (CollisionMesh != null)
            {
                CollisionMesh.SetTransform(ref xform, ref inverseXform);
            }
        }

        /// <summary>
        /// Refreshes the collision visual after each transform change; subclasses overriding it
        /// should call this base to keep that refresh.
        /// </summary>
        protected virtual void OnSetTransform()
        {
            SetCollisualVisibility();
        }

        /// <summary>
        /// Returns the collision mesh's matrix when a mesh exists, otherwise the stored Transform.
        /// If an override of UpdateCollisionMeshTransform places the mesh differently, this reports
        /// the mesh's pose.
        /// </summary>
        public virtual void GetTransform(out Matrix xform)
        {
            if (CollisionMesh != null)
            {
                xform = CollisionMesh.TransformMatrix;
            }
            else
            {
                xform = Transform;
            }
        }

        /// <summary>
        /// Convenience wrapper over the virtual out overload, so subclass overrides also apply
        /// here.
        /// </summary>
        public Matrix GetTransform()
        {
            Matrix tmp;
            this.GetTransform(out tmp);
            return tmp;
        }

        public Matrix GetInvTransform()
        {
            Matrix tmp;
            this.GetInvTransform(out tmp);
            return tmp;
        }

        /// <summary>
        /// Reads only the collision mesh's inverse and has no fallback to Transform, so a collision
        /// mesh must be present.
        /// </summary>
        public virtual void GetInvTransform(out Matrix invXform)
        {
            invXform = CollisionMesh.InvTransformMatrix;
        }

        #endregion

        #region Motion

        /// <summary>
        /// bLocalMotion selects the multiplication order. XNA matrices apply left to right, so
        /// motion * Transform applies the motion in the object's own frame, and Transform * motion
        /// applies it in world space. A local translation along X therefore moves a rotated object
        /// along its own rotated X axis.
        /// </summary>
        public virtual void Move(GameWorld world, Physics.CollisionQueryFlags flags, Matrix motion, bool bLocalMotion)
        {
            Matrix prevTransform = this.Transform;

            Matrix newTransform;
            if (bLocalMotion)
                newTransform = motion * this.Transform;
            else
                newTransform = this.Transform * motion;

            //make sure the rotation is orthonormal still since we just did a whole bunch of
            //concatenations
            MatrixHelpers.OrthonormalizeMatrix(ref newTransform);

            // Sets the new pose before collision handling so overlaps are tested where the object
            // now is.
            SetTransform(newTransform);

            //attached objects should be parked at this stage, since pushed objects should not be parented to this!
            MoveAttachedObjects(world);

            // Maps a point from the new pose back to where it sat in the previous pose.
            // Inverse(new) takes world to local, and prevTransform takes local back to old world.
            // HandleCollisions uses this to measure how far each contact point travelled.
            Matrix invLocalXform = Matrix.Invert(newTransform) * prevTransform;

            // One borrowed buffer serves all three categories. HandleCollisions resets its count
            // before each query, and the buffer is returned once all queries are done.
            DynamicArray<Physics.CollisionInfo> collisionBuffer = world.CollisionWorld.BorrowCollisionBuffer();
            // Each category is queried separately, in the order blocks, fighters, physics objects,
            // and only when its flag is set.
            if ((flags & Physics.CollisionQueryFlags.Arena) != 0)
            {
                HandleCollisions(world, world.TheArena.Blocks, flags, invLocalXform, collisionBuffer);
            }

            if ((flags & Physics.CollisionQueryFlags.Fighters) != 0)
            {
                HandleCollisions(world, world.CollisionWorld.Fighters, flags, invLocalXform, collisionBuffer);
            }

            if ((flags & Physics.CollisionQueryFlags.PhysObjects) != 0)
            {
                HandleCollisions(world, world.TheArena.PhysObjects, flags, invLocalXform, collisionBuffer);
            }
            world.CollisionWorld.ReturnCollisionBuffer(collisionBuffer);
        }

        /// <summary>
        /// Each child is snapped to its stored local offset composed with this object's new
        /// Transform.
        /// </summary>
        protected void MoveAttachedObjects(GameWorld world)
        {
            if (Attachments == null)
            {
                return;
            }

            for (int i = Attachments.Count - 1; i >= 0; --i)
            {
                MoveAttachedObject(world, Attachments[i]);
            }
        }

        protected bool MoveAttachedObject(GameWorld world, Attachment attachment)
        {
            bool bReturn = true;

            DynamicArray<Physics.CollisionInfo> collisionBuffer = world.CollisionWorld.BorrowCollisionBuffer();
            var attached = attachment.Attached;
            // Uses Transform directly, scaling included. UpdateAttachmentTransform instead removes
            // scaling from GetTransform before composing.
            attached.SetTransform(attachment.LocalTransform * Transform);
            // Only colliding children are checked against arena blocks. Any overlap is reported to
            // the world as a possible squish of the child by this object. The method returns true
            // in every case.
            if (attached.bCollide)
            {
                // here, Velocity is our current velocity vector (not attached objects)
                Physics.CollisionUtils.OverlapCheck_PenetrationBased(world.TheArena.Blocks, attached.CollisionMesh, Physics.CollisionQueryFlags.Arena | attached.Layers, this, attached.CollisionMesh.CollisionGroup, collisionBuffer);
                if (collisionBuffer.Count > 0)
                {
                    world.StorePossibleSquish(attached, this);
                }
            }
            world.CollisionWorld.ReturnCollisionBuffer(collisionBuffer);
            return bReturn;
        }

        protected void TranslateAttachedObjects(GameWorld world, Vector3 translation)
        {
            if (Attachments == null)
            {
                return;
            }

            // The plane passes through the origin and has the normalized translation direction as
            // its normal, and each child is pushed against it along the translation.
            Plane translationPlane = new Plane(Vector3.Normalize(translation), 0.0f);

            // Walks from the end because a push can remove the child from Attachments. Going
            // backwards keeps the remaining lower indices valid, and the count check guards
            // against a shrink past the current index.
            for (int i = Attachments.Count - 1; i >= 0; --i)
            {
                if (i >= Attachments.Count)
                {
                    continue;  // element is removed when pushed, throw away our index and move on
                }
                Physics.CollisionUtils.PushObject(world, this.Attachments[i].Attached, this, translation, translationPlane, true);
            }
        }

        /// <summary>
        /// Clears the shared buffer, gathers every overlap of this mesh with the test objects, then
        /// pushes each hit object by how far its contact point moved during this step.
        /// </summary>
        private void HandleCollisions<T>(GameWorld world, DynamicArray<T> testObjects, Physics.CollisionQueryFlags collisionFlags, Matrix invMotion, DynamicArray<Physics.CollisionInfo> collisionBuffer) where T : ScriptableObject
        {
            collisionBuffer.Count = 0;
            Physics.CollisionUtils.OverlapCheck_PenetrationBased(testObjects, CollisionMesh, collisionFlags, this, CollisionMesh.CollisionGroup, collisionBuffer);

            for (int i = 0; i < collisionBuffer.Count; ++i)
            {
                Physics.CollisionInfo info = collisionBuffer[i];

                Vector3 worldPoint = info.Point;
                // localPoint is where the contact point was before the move, so worldPoint minus
                // localPoint is its displacement. A pure translation by (2,0,0) gives a push of
                // (2,0,0) at every contact. A rotation pushes points far from the pivot more than
                // near ones.
                Vector3 localPoint = Vector3.Transform(worldPoint, invMotion);
                Vector3 pushVector = worldPoint - localPoint;
                // When the displacement is almost zero, for example at a rotation pivot, the push
                // falls back to the contact's penetration depth along the contact plane's normal.
                if (pushVector.LengthSquared() < 9.3132257E-10f)  // very small bug where the result is too close to 0 to be calculated for the push direction
                {
                    pushVector = info.Penetration * info.Plane.Normal;
                }

                Physics.CollisionUtils.PushObject(world, info.Object, this, pushVector, info.Plane, true);
            }
        }

        /// <summary>
        /// check if we need to push any non attached objects out of the way. this is done prior to a move, so we can check the
        /// trajectory of the object, instead of checking its penetration, which would happen post move.
        /// </summary>
        protected void PushObjects(GameWorld world, float deltaTime)
        {
            // Sweeps the collision mesh along Velocity for deltaTime against arena blocks and
            // physics objects, plus this object's own layers.
            Physics.MeshCollisionQuery query = new Physics.MeshCollisionQuery(CollisionMesh, Velocity, deltaTime, Physics.CollisionQueryFlags.Arena | Physics.CollisionQueryFlags.PhysObjects | Layers, this);
            Physics.CollisionResult result = world.CollisionWorld.GetCollision(query, false);

            if (result.PhysObjectResult == null)
            {
                // Cleanup is called on both exit paths, this early return and the normal end of
                // the method.
                result.Cleanup();
                return;
            }

            for (int i = 0; i < result.PhysObjectResult.Length; ++i)
            {
                Physics.PhysObjectCollisionResult phys = result.PhysObjectResult[i];
                // The loop stops at the first invalid entry; entries after it are not examined.
                if (!phys.IsValid)
                {
                    break;
                }

                //don't push attached objects, because we can factor their velocity directly into our own.
                if (phys.Obj.IsAttachedTo(this, false))
                {
                    continue;
                }

                // The contact time is clamped at zero, and the push covers the remainder of the
                // step after contact. With Velocity (4,0,0), deltaTime 0.5 and contact at 0.25,
                // the push is (4,0,0) times 0.25, which is (1,0,0).
                float time = Math.Max(phys.MeshResult.ConvexResult.BaseResult.IntersectTime.Min, 0);
                Vector3 pushVector = Velocity * (deltaTime - time);
                Physics.CollisionUtils.PushObject(world, phys.Obj, this, pushVector, phys.MeshResult.ConvexResult.Plane, true);
            }

            result.Cleanup();
        }

        #endregion

        #region Components

        /// <summary>
        /// A component added while this object is active is activated at once; otherwise it waits
        /// for Activate. The same component can be added twice, since no duplicate check is made.
        /// </summary>
        public void AddComponent(GameWorld world, ScriptableComponent comp)
        {
            if (Components == null)
            {
                Components = new DynamicArray<ScriptableComponent>();
            }

            Components.Add(comp);
            if (bActive)
            {
                comp.Activate(world, this);
            }
        }

        public void RemoveComponent(GameWorld world, ScriptableComponent component)
        {
            if (Components == null)
            {
                return;
            }

            // A negative index means the component is not in the array, and the call does nothing.
            int index = ArrayHelpers.FindUniqueReference(Components, component);
            if (index < 0)
            {
                return;
            }

            // A component that is active and not already pending is deactivated before removal.
            // One that is already pending is removed without another deactivate call.
            if (component.IsActive() && !component.IsPendingDeactivation())
            {
                component.Deactivate(world, this);
            }

            Components.RemoveNoOrder(index);
        }

        public void RemoveAllComponents(GameWorld world, Type compType)
        {
            if (Components == null)
            {
                return;
            }

            // Walks from the end so a removal only disturbs slots that have already been checked.
            // TypeHelpers.IsA decides the match, so components of subclasses of compType are
            // removed too.
            for (int i = Components.Count - 1; i >= 0; --i)
            {
                if (!TypeHelpers.IsA(Components[i], compType))
                {
                    continue;
                }

                RemoveComponent(world, Components[i]);
            }
        }

        /// <summary>
        /// Returns the first component that casts to T, so a subclass of T also matches. Returns
        /// null if Components is null or nothing matches.
        /// </summary>
        public T GetComponent<T>() where T : ScriptableComponent
        {
            if(Components == null)
            {
                return null;
            }

            for (int i = 0; i < Components.Count; ++i)
            {
                T comp = Components[i] as T;
                if(comp == null)
                {
                    continue;
                }

                return comp;
            }

            return null;
        }

        /// <summary>
        /// Only active components are updated. After the loop, a pending deactivation completes on
        /// the first tick at which CanDeactivate is true, which makes this the place where
        /// deactivation finishes.
        /// </summary>
        private void UpdateComponents(GameWorld world, float deltaTime)
        {
            if (Components != null)
            {
                for (int i = 0; i < Components.Count; ++i)
                {
                    ScriptableComponent comp = Components[i];
                    if (!comp.IsActive())
                    {
                        continue;
                    }

                    comp.Update(world, this, deltaTime);
                }
            }

            if(bPendingDeactivation && CanDeactivate())
            {
                FinishDeactivation(world);
            }
        }

        /// <summary>
        /// Returns false as soon as any component reports IsActive, so the object's deactivation
        /// waits for every component to finish its own. An object with no components can finish at
        /// once.
        /// </summary>
        protected virtual bool CanDeactivate()
        {
            if (Components != null)
            {
                for (int i = 0; i < Components.Count; ++i)
                {
                    ScriptableComponent comp = Components[i];
                    if (!comp.IsActive())
                    {
                        continue;
                    }
                    return false;
                }
            }
            return true;
        }



        #endregion

        #region Attachment Handling
        /// <summary>
        /// Creates the array at the requested capacity if absent. Otherwise it only grows capacity
        /// and never shrinks it.
        /// </summary>
        public void PreallocateAttachments(int capacity)
        {
            if (Attachments == null)
            {
                Attachments = new DynamicArray<Attachment>(capacity);
                return;
            }
            Attachments.Capacity = Math.Max(Attachments.Capacity, capacity);
        }

        public void AttachObject(ScriptableObject obj)
        {
            // The offset keeps the child where it is now. obj.Transform times this object's
            // inverse is the child's pose relative to this object, and composing that offset with
            // this object's pose gives back obj.Transform.
            this.AttachObject(obj, obj.Transform * this.GetInvTransform(), null);
        }

        public void AttachObject(ScriptableObject obj, Matrix relativeXform, String boneName=null, int boneIndex = -1)
        {
            if (Attachments == null)
            {
                Attachments = new DynamicArray<Attachment>(1);
            }

            // Throws only when bone attachment is disallowed and both a bone name and a bone index
            // are given. If only one of the two is given, the attachment proceeds.
            if (!IsAttachingToBoneAllowed() && boneName != null && -1 != boneIndex)
            {
                throw new NotImplementedException("Attaching objects to bones is not yet implemented");
            }

            Attachment attachment = new Attachment(obj, relativeXform, boneName, boneIndex);

            this.Attachments.Add(attachment);
            // AttachedTo is set before the hooks run, so OnObjectAttached and OnAttach both see
            // the link in place.
            obj.AttachedTo = this;

            // The ref points into the array's storage, so any change the override makes is kept in
            // the stored attachment.
            this.OnObjectAttached(ref this.Attachments.Data[this.Attachments.Count - 1]); // we want to update the index in the array. in case we have duplicates, we want the most recent index
            obj.OnAttach();

            // Places the child immediately at its offset from this object's scale-free transform.
            UpdateAttachmentTransform(Attachments.Count - 1);
        }

        protected virtual bool IsAttachingToBoneAllowed()
        {
            return false;
        }

        public void DetachObject(ScriptableObject obj)
        {
            // OnDetach runs before the search, even when the object turns out not to be attached,
            // in which case only a failure is logged. Only the first matching entry is removed.
            obj.OnDetach();
            for (int i = 0; i < Attachments.Count; i++)
            {
                if (obj == Attachments[i].Attached)
                {
                    Attachment a = Attachments[i];
                    this.Attachments.Remove(i);
                    this.OnObjectDetached(a);
                    obj.AttachedTo = null;
                    return;
                }
            }
            Logger.LogFailure("Tried to detach object " + obj.GetType().Name + " from " + this.GetType().Name + ", but it was not attached");
        }

        public void AttachTo(ScriptableObject parent)
        {
            parent.AttachObject(this);
        }

        /// <summary>
        /// Does nothing for an object with no parent; otherwise asks the parent to remove it.
        /// </summary>
        public void Detach()
        {
            if (AttachedTo == null)
            {
                return;
            }

            AttachedTo.DetachObject(this);
        }

        public virtual void OnAttach() { }
        public virtual void OnDetach() { }
        public virtual void OnObjectAttached(ref Attachment a) { }
        public virtual void OnObjectDetached(Attachment a) { }

        public void SetAttachments(DynamicArray<ScriptableObject.Attachment> attachments, Arena arena)
        {
            // Editor-only by assertion. Current children whose Guid is absent from the new list
            // are detached. Attachments is then rebuilt from the new list, resolving each
            // ObjectGuid through the arena. A null list leaves Attachments null.
            Logger.Assert(EngineGlobalSettings.bEditor, "Calling SetAttachments is not allowed outside of editor");

            if(Attachments != null)
            {
                for(int i = Attachments.Count - 1; i >= 0; --i)
                {
                    bool bFound = false;
                    for(int j = 0; attachments != null && j < attachments.Count; ++j)
                    {
                        // The match uses each incoming entry's Attached reference, while the
                        // rebuild below resolves entries by ObjectGuid.
                        if(attachments[j].Attached.GetGuid() == Attachments[i].Attached.GetGuid())
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (!bFound)
                    {
                        DetachObject(Attachments[i].Attached);
                    }
                }
            }
            else if(attachments != null)
            {
                Attachments = new DynamicArray<ScriptableObject.Attachment>(attachments.Count);
            }

            
            if(attachments == null)
            {
                Attachments = null;
                return;
            }

            // Resetting the count keeps the allocated storage. Children that stay attached are
            // simply added again with the incoming offsets.
            Attachments.Count = 0;
            for(int i = 0; i < attachments.Count; ++i)
            {
                ScriptableObject obj = arena.FindScriptableObjectByGuid(attachments[i].ObjectGuid);

                // Entries whose Guid no longer resolves in the arena are dropped, so the rebuilt
                // list can be shorter than the incoming one.
                if(obj == null)
                {
                    continue;
                }

                ScriptableObject.Attachment atch = attachments[i];
                atch.Attached = obj;
                Attachments.Add(atch);
                obj.SetAttachedTo(this);
            }
        }

        /// <summary>
        /// True when this object is of the given type or derives from it.
        /// </summary>
        public bool IsA(System.Type type)
        {
            return type.IsInstanceOfType(this);
        }

        /// <summary>
        /// A direct check compares only with the immediate parent. With bIndirectAllowed it walks
        /// up the parent chain. A null argument matches any object that has no parent, because null
        /// equals AttachedTo.
        /// </summary>
        public bool IsAttachedTo(ScriptableObject other, bool bIndirectAllowed)
        {
            if (other == AttachedTo)
            {
                return true;
            }

            if (bIndirectAllowed == false)
            {
                return false;
            }

            return AttachedTo != null && AttachedTo.IsAttachedTo(other, true);
        }

        public bool IsAttachedToAny()
        {
            return null != AttachedTo;
        }

        /// <summary>
        /// Returns a copy of the first attachment whose child is a T and, when obj is given, is
        /// that exact object. It returns null if there is none. Because Attachment is a struct,
        /// edits to the result do not reach the array.
        /// </summary>
        public Attachment? GetAttachment<T>(T obj = null) where T : ScriptableObject
        {
            if(Attachments == null)
            {
                return null;
            }

            for(int i = 0; i < Attachments.Count; ++i)
            {
                if(!(Attachments[i].Attached is T))
                {
                    continue;
                }

                if(obj != null && obj != Attachments[i].Attached)
                {
                    continue;
                }

                return Attachments[i];
            }

            return null;
        }

        public T GetAttachedObject<T>() where T : ScriptableObject
        {
            Attachment? attachment = GetAttachment<T>();
            if(!attachment.HasValue)
            {
                return null;
            }

            return attachment.Value.Attached as T;
        }

        /// <summary>
        /// Re-places every child each tick from its stored offset, so children follow this object's
        /// motion without their own physics.
        /// </summary>
        public void UpdateAttachments(GameWorld world, float deltaTime)
        {
            if (Attachments == null)
            {
                return;
            }

            for (int i = 0; i < Attachments.Count; ++i)
            {
                UpdateAttachment(i, world, deltaTime);
            }
        }

        protected virtual void UpdateAttachment(int index, GameWorld world, float deltaTime)
        {
            UpdateAttachmentTransform(index);
        }

        /// <summary>
        /// Scaling is removed from this object's transform before composing. A parent scaled by 2
        /// still places a child with an offset of (1,0,0) one unit away, not two.
        /// </summary>
        protected virtual void UpdateAttachmentTransform(int index)
        {
            Attachment attachment = Attachments[index];
            Matrix transform = GetTransform();
            MatrixHelpers.RemoveScaling(ref transform);

            // we want our attachments to match their local transforms/offsets exactly. they are not affected by scaling
            Matrix xForm = attachment.LocalTransform * transform;
            attachment.Attached.SetTransform(xForm);
        }

        /// <summary>
        /// Call when you move an attached object manually after attaching it, don't call if just attaching it.
        /// </summary>
        public virtual void RefreshAttachment(ScriptableObject attachee)
        {
            // Recomputes the stored offset from the child's current Transform. It writes through
            // Data so the struct inside the array changes, and it does nothing if the object is
            // not attached.
            for (int i = 0; i < Attachments.Count; ++i)
            {
                if (attachee != Attachments[i].Attached)
                {
                    continue;
                }

                Attachments.Data[i].LocalTransform = attachee.Transform * GetInvTransform();
                return;
            }
        }

        #endregion

        #region Action Stuff

        /// <summary>
        /// Returns the first action that casts to T, subclasses included, or null.
        /// </summary>
        public T FindAction<T>()  where T : ScriptableAction
        {
            if(Actions == null)
            {
                return null;
            }

            for(int i = 0; i < Actions.Length; ++i)
            {
                T action = Actions[i] as T;
                if(action == null)
                {
                    continue;
                }

                return action;
            }
            return null;
        }

        public void ProcessStimulus(GameWorld world, EActionStimulusEvent stimEvent, EActionStimulusSource stimSourceType, ScriptableObject source)
        {
            if(Actions == null)
            {
                return;
            }

            // Every action that accepts this event from this kind of source, and whose conditions
            // hold, is activated, in array order. One stimulus can therefore fire several actions.
            foreach(ScriptableAction action in Actions)
            {
                if (!action.AcceptsStimulus(stimEvent, stimSourceType))
                {
                    continue;
                }

                if (!action.AreConditionsMet(stimEvent, this, source))
                {
                    continue;
                }

                action.Activate(world, stimEvent, this, source);
            }
        }

        public static EActionStimulusSource ClassifySource(ScriptableObject obj)
        {
            EActionStimulusSource result;
            Type hitType = obj.GetType();
            // Fighter and CollisionBlock match only their exact types. The projectile, weapon and
            // flag checks also accept subclasses.
            if (typeof(Fighter) == hitType)
            {
                Fighter fighter = (Fighter)obj;
                if (fighter.Controller is PlayerFighterController)
                {
                    result = EActionStimulusSource.PlayerFighter;
                }
                else
                {
                    result = EActionStimulusSource.AIFighter;
                }
            }
            else if (typeof(Arena.CollisionBlock) == hitType)
            {
                result = EActionStimulusSource.Block;
            }
            else if (TypeHelpers.TypeIsA(hitType, typeof(Projectile)))
            {
                result = EActionStimulusSource.Projectile;

                Projectile projectile = (Projectile)obj;
                // A projectile whose template is named "soccerball" is reported as SoccerBall
                // instead of Projectile.
                if (projectile.Template.Name.Equals("soccerball"))
                {
                    result = EActionStimulusSource.SoccerBall;
                }
            }
            else if (TypeHelpers.TypeIsA(hitType, typeof(MeleeWeapon)))
            {
                result = EActionStimulusSource.Weapon;
            }
            else if (TypeHelpers.TypeIsA(hitType, typeof(ProjectileWeapon)))
            {
                result = EActionStimulusSource.Weapon;
            }
            else if (TypeHelpers.TypeIsA(hitType, typeof(CapturableFlag)))
            {
                result = EActionStimulusSource.Flag;
            }
            else
            {
                // Any type not matched above is classified as Block.
                result = EActionStimulusSource.Block;
            }
            return result;
        }

        protected void AddTouchingBlock(Arena.CollisionBlock block, GameWorld world)
        {
            // A block already recorded this frame is ignored, so a block found twice in one frame
            // is handled once.
            if(-1 != ArrayHelpers.FindUniqueReference(TouchingBlocks_ThisFrame, block))
            {
                return;  // we already iterated on this block, so just continue. technically we could return really, since all the work this tick is done, but there is no way to know if we need damage until this point, so this isnt' strictly an optimization. we could detect if this is our first iteration in this tick, which could save us a flag comparison. just a thought
            }

            // Initial damage applies only on the first frame of contact, when the block is missing
            // from last frame's list. A block touched on consecutive frames deals it once. The
            // damage origin is the centre of the block's world bounding sphere.
            if (block.InitialDamage.DamageAmount != 0f)
            {
                if (-1 == ArrayHelpers.FindUniqueReference(TouchingBlocks_LastFrame, block))
                {
                    if (-1 == ArrayHelpers.FindUniqueReference(TouchingBlocks_ThisFrame, block))  // unncessary check since we check higher up in the code, but doesnt really hurt due to rarity of this code path
                    {
                        DamageEvent dmgEvent = new DamageEvent();
                        dmgEvent.Source = block;
                        dmgEvent.AttackID = world.GetNextAttackID();
                        dmgEvent.DamageDesc = block.InitialDamage;
                        dmgEvent.DamageScale = 1.0f;
                        dmgEvent.Origin = block.CollisionMesh.WorldSpaceBoundingSphere.Center;
                        TryTakeDamage(ref dmgEvent, world);
                    }
                }
            }

            TouchingBlocks_ThisFrame.Add(block);
        }

        /// <summary>
        /// Swaps the two buffers instead of allocating. Whatever ThisFrame gathered becomes
        /// LastFrame, and the reused buffer starts empty for the next frame's AddTouchingBlock
        /// calls.
        /// </summary>
        protected void SwapTouchingArrays()
        {
            DynamicArray<Arena.CollisionBlock> temp = TouchingBlocks_LastFrame;
            TouchingBlocks_LastFrame = TouchingBlocks_ThisFrame;
            TouchingBlocks_ThisFrame = temp;
            TouchingBlocks_ThisFrame.Count = 0;
        }

        public EDamageResult TryTakeDamage(ref DamageEvent dmgEvent, GameWorld world)
        {
            // The world decides first whether the event applies. Only if it accepts does
            // TakeDamage run; otherwise the result is None.
            if (world.TryDamageEvent(this, ref dmgEvent))
            {
                return TakeDamage(ref dmgEvent, world);
            }
            return EDamageResult.None;
        }

        /// <summary>
        /// return true if damage should be received
        /// </summary>
        public virtual EDamageResult TakeDamage(ref DamageEvent dmgEvent, GameWorld world)
        {
            // The base class ignores damage and reports None. Subclasses override this to apply
            // it.
            return EDamageResult.None;
        }

        /// <summary>
        /// by default, doesn't do anything, unless its a subclass that overrides it. insantce for calling a sphere against a specific convex hull, but you want to use the collision properties of the original object.
        /// </summary>
        /// <returns>true if damage should be received</returns>
        public virtual bool ReceiveExplosion(GameWorld world, ScriptableObject source, float force, float radius)
        {
            // The base class ignores explosions and returns false.
            return false;
        }

        public MeshCollisionResult IntersectLine(LineSegment line)
        {
            // The result starts as the invalid result with no object and index -1, and is passed
            // by reference for TraceLine to fill in.
            MeshCollisionResult meshResult = new MeshCollisionResult(ref ConvexCollisionResult.InvalidResult, null, -1);
            // The ray direction is End minus Start without normalizing. TraceLine is given a limit
            // of 1.0 along that direction.
            Ray ray = new Ray(line.Start, line.End - line.Start);
            this.CollisionMesh.TraceLine(ref ray, ref meshResult, 1.0f);

            return meshResult;
        }

        #endregion

        #region Drawing
        protected void SetCollisualVisibility()
        {
            // The outline is drawn only when the object collides, is active, has a scene and has a
            // mesh, and drawing was requested. In every other case an existing visual is hidden.
            if (true == bCollide && true == bActive && Scene != null && CollisionMesh != null)
            {
                if (bDrawCollision || CheatManager.GetManager().bShowCollision)
                {
                    this.UpdateCollisual();
                    return;
                }
            }

            if (Collisual != null)
            {
                Collisual.bVisible = false;
            }
        }

        protected virtual void UpdateCollisual()
        {
            // The proxy is created on first use and reused afterwards. It is released only by
            // Destroy(world).
            if (Collisual == null)
            {
                Collisual = new PolygonListControlProxy(Scene, "MeleeWeaponCollisual");
            }

            this.Collisual.RenderMode = default(PolygonList.ERenderMode);
            Collisual.bVisible = true;
            Collisual.RenderFlags = new RenderFlags(RenderCamera.ERenderPass.Regular, 0x000000FF, 0);
            // The proxy takes the mesh's transform, so the outline is drawn from the mesh's points
            // in the mesh's pose.
            Collisual.Transform = CollisionMesh.TransformMatrix;
            Collisual.SetColor(Color.Red);

            RenderPolygon polygon = null;
            // A single polygon is kept. The first call creates it, later calls reuse it, and its
            // vertices are rebuilt from the mesh points every time.
            if (Collisual.Polygons.Count == 0)
            {
                polygon = new RenderPolygon(4);
                Collisual.Polygons.Add(polygon);
            }
            else
            {
                polygon = Collisual.Polygons[0];
            }

            polygon.bClosed = true;
            polygon.ClearVertices();
            for (int i = 0; i < CollisionMesh.NumPoints; ++i)
            {
                polygon.AddPoint(CollisionMesh.Points[i]);
            }
        }

        #endregion


        public void YieldComponents<T>(GameWorld world, DynamicArray<T> yieldPool) where T : ScriptableComponent
        {
            if (Components == null)
            {
                return;
            }

            // Moves every component that casts to T into the pool, deactivating active ones first.
            // It walks from the end so a removal never affects an index not yet visited.
            for(int i = Components.Count - 1; i >= 0; --i)
            {
                T comp = Components[i] as T;
                if(comp == null)
                {
                    continue;
                }

                if(comp.IsActive())
                {
                    comp.Deactivate(world, this);
                }

                yieldPool.Add(comp);
                Components.Remove(i);
            }
        }

        public static void AddScriptableObject<T>(DynamicArray<T> array, T obj, Scene scene) where T : ScriptableObject
        {
            // Asserts that the object is not already present, adds it by reference, then gives it
            // the scene.
            Logger.Assert(-1 == ArrayHelpers.FindUniqueReference(array, obj), "ScriptableObject is already in the array");

            ArrayHelpers.AddUniqueReference(array, obj);
            obj.SetScene(scene);
        }

        public static T GetScriptableObject<T>(DynamicArray<T> array, Guid guid) where T : ScriptableObject
        {
            // Linear search that returns the first object with a matching Guid, or null.
            for(int i = 0; i < array.Count; ++i)
            {
                T obj = array[i];
                if(!obj.GetGuid().Equals(guid))
                {
                    continue;
                }

                return array[i];
            }

            return null;
        }

        public static void RemoveScriptableObject<T>(DynamicArray<T> array, Guid guid) where T : ScriptableObject
        {
            // Removes only the first object with a matching Guid. It does nothing if none matches.
            for(int i = 0; i < array.Count; ++i)
            {
                T obj = array[i];
                if(!obj.GetGuid().Equals(guid))
                {
                    continue;
                }

                array.Remove(i);
                return;
            }
        }

        public static void ReplaceScriptableObject<T>(DynamicArray<T> array, T obj) where T : ScriptableObject
        {
            // Replaces the first object with the same Guid in place, keeping its index. If none
            // matches, it logs a failure and leaves the array unchanged.
            for(int i = 0; i < array.Count; ++i)
            {
                T o = array[i];
                if (!o.GetGuid().Equals(obj.GetGuid()))
                {
                    continue;
                }

                array[i] = obj;
                return;
            }
            Logger.LogFailure("Could not replace ScriptableObject because not ScriptableObject with matching guid was found");
        }



        /// <summary>
        /// One child plus its pose relative to the parent. Attached is excluded from disk, so
        /// ObjectGuid is what identifies the child after loading.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Attachment
        {
            [NonDiskSerializable]
            public ScriptableObject Attached;

            [DiskSerializable]
            public Guid ObjectGuid;

            [DiskSerializable]
            public Matrix LocalTransform;

            [DiskSerializable]
            public String BoneName;

            [DiskSerializable]
            public int BoneIndex;

            public Attachment(ScriptableObject obj, Matrix localXform, String boneName, int boneIndex)
            {
                Attached = obj;
                // The child's Guid is copied at construction. A later change to the child's Guid
                // does not update this entry.
                ObjectGuid = obj.Guid;
                LocalTransform = localXform;
                BoneName = boneName;
                // A bone index of -1 together with a null bone name means the child is attached to
                // the object itself rather than to a bone.
                BoneIndex = boneIndex;
            }
        }
    }
}
