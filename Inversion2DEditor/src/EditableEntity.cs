/*
 * Base for editor objects backed by an IEntity: subclasses supply GetEntity, and the bounding box
 * is read straight from that entity.
 */
using Microsoft.Xna.Framework;
using GameWork;
using Inversion2D;

namespace Inversion2DEditor
{
    public abstract class EditableEntity : EditableObject
    {
        public abstract IEntity GetEntity();

        protected EditableEntity(bool bCreateGuid)
            : base(bCreateGuid)
        {
        }

        public override BoundingBox GetBoundingBox()
        {
            return GetEntity().GetBoundingBox();
        }
    }
}
