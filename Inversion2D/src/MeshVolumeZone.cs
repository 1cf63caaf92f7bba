/*
 * A volume zone shaped by a collision mesh. Init stores the mesh in the serialized Mesh field,
 * mirrors it into the base CollisionMesh and takes the zone's transform from it. Touch tests and
 * transform queries all read Mesh. After a load, PostLoad restores the CollisionMesh link from the
 * deserialized Mesh. Duplicate copies the mesh through Duplicator and builds a new zone for the
 * same owning client.
 */
using GameWork;
using GameWork.Collision;
using GameWork.Geometry;
using GameWork.Serialization;
using GameWork.NetWork;
using GameWork.Types;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class MeshVolumeZone : VolumeZone, IDiskSerializable
    {
        [DiskSerializable]
        public CollisionMesh Mesh;

        /// <summary>
        /// This constructor leaves Mesh unset; PostLoad links CollisionMesh only once Mesh has been
        /// filled.
        /// </summary>
        private MeshVolumeZone() : base(-1) { }

        public MeshVolumeZone(CollisionMesh mesh, short ID, short inOwningClient) : base(ID, inOwningClient)
        {
            Init(mesh);
        }
        public MeshVolumeZone(CollisionMesh mesh, short inOwningClient) : base(inOwningClient) 
        {
            Init(mesh);
        }

        void Init(CollisionMesh mesh)
        {
            Mesh = mesh;
            // Both fields point to the same mesh object.
            CollisionMesh = mesh;
            SetTransform( mesh.TransformMatrix);
        }

        public override object Duplicate()
        {
            CollisionMesh mesh = (CollisionMesh)Duplicator.Duplicate( Mesh, true, false );
            // The copy goes through the constructor that takes no ID, so it does not reuse this
            // zone's ID.
            return new MeshVolumeZone( mesh, (short)GetOwningClient() );
        }

        public override bool IsTouching(CollisionMesh other)
        {
            return Mesh.IsIntersecting(other);
        }

        public override void GetTransform(out Matrix xform)
        {
            xform = Mesh.TransformMatrix;
        }

        public override void GetInvTransform(out Matrix invXform)
        {
            invXform = Mesh.InvTransformMatrix;
        }

        public override void SetOwningClient( NetworkClient client )
        {
            base.SetOwningClient( client );
        }

        #region IDiskSerializable Members

        public void PreSave()
        {
        }

        public void PostSave()
        {
        }

        public virtual void LoadDependencies()
        {
        }

        public virtual void PostLoad()
        {
            // When Mesh is null, any existing CollisionMesh is kept.
            if (null != Mesh)
            {
                this.CollisionMesh = Mesh;
            }
        }

        public virtual void Serialize(DiskSerializer serializer)
        {
        }

        #endregion
    }
}
