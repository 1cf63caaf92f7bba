/*
 * Indexes objects by axis-aligned bounds in a tree of 1 to 3 dimensions, where each node can split
 * into 2^dimensions equal children. AddObject places each object in the deepest node that fully
 * contains its bounds without those bounds covering that node's midpoint. RemoveObject searches
 * down the same path, so it needs the bounds that were used to add the object. Collect adds to its
 * output every stored object whose bounds intersect the query box, and enters only the children
 * that intersect the query.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using GameWork.Types;

namespace GameWork
{
    [GameWork.Types.NonDuplicatable]
    public class SpaceTree
    {
        /// <summary>
        /// A node splits only when it already holds this many objects and another object arrives
        /// that misses its midpoint; the objects already in the node are not moved into the new
        /// children.
        /// </summary>
        int SplitThreshold = 10;

        struct Entry
        {
            public Object Item;
            public BoundingBox Bounds;

            public Entry (Object item, BoundingBox bounds )
            {
                Item = item;
                Bounds = bounds;
            }
        };

        class Node
        {
            public BoundingBox Bounds;
            public Node[] Children;
            public DynamicArray<Entry> Objects;

            public Node (BoundingBox bounds)
            {
                Bounds = bounds;
                Objects = new DynamicArray<Entry> ();
            }
        }

        Node Root;
        /// <summary>
        /// AddChildren builds children for 1, 2 or 3 dimensions; ChildCount is 2, 4 or 8.
        /// </summary>
        int Dimensions;
        int ChildCount;

        public SpaceTree ( int dimensions, BoundingBox initialNodeBounds )
        {
            Dimensions = dimensions;
            ChildCount = (int)System.Math.Pow ( 2, dimensions );

            Root = new Node(initialNodeBounds);
        }

        public void AddObject (Object obj, BoundingBox bounds)
        {
            // The root never grows, so bounds that reach past it throw.
            if (Root.Bounds.Contains (bounds) == ContainmentType.Contains)
                AddToTree (Root, obj, ref bounds);
            else
                throw new NotImplementedException ("Tree expansion not implemented");
        }

        public void RemoveObject (Object obj, BoundingBox bounds)
        {
            RemoveFromTree (Root, obj, ref bounds);
        }

        public void Collect (BoundingBox bounds, DynamicArray<Object> outObjects)
        {
            Collect_Recursive (Root, ref bounds, outObjects);
        }

        void AddToTree (Node node, Object obj, ref BoundingBox bounds)
        {
            Vector3 midPoint = 0.5f * (node.Bounds.Min + node.Bounds.Max);
            // Objects whose bounds contain the midpoint straddle every child, so they stay in this
            // node; only objects that fit inside a single child descend.
            if ( bounds.Contains (midPoint) == ContainmentType.Disjoint)
            {
                if (node.Children == null)
                {
                    if (node.Objects.Count >= SplitThreshold)
                        AddChildren (node);
                }

                if (node.Children != null)
                {
                    // Missing the midpoint does not make a box fit in one child. In a 2D node from
                    // (0,0) to (10,10), the box (6,1)-(8,3) gets index 1, and child (5,0)-(10,5)
                    // contains it, so it descends. The box (2,6)-(8,8) gets index 2, but child
                    // (0,5)-(5,10) does not contain it, so it stays in this node.
                    int index = GetContainingChildIndex (node, ref midPoint, ref bounds);
                    if (node.Children[index].Bounds.Contains (bounds) == ContainmentType.Contains)
                    {
                        AddToTree (node.Children[index], obj, ref bounds);
                        return;
                    }
                }
            }

            node.Objects.Add ( new Entry ( obj, bounds ) );
        }

        int GetContainingChildIndex (Node node, ref Vector3 midPoint, ref BoundingBox bounds)
        {
            // Bit 0 is set above the midpoint in X, bit 1 in Y and bit 2 in Z, which matches the
            // child layout in AddChildren.
            int index = 0;

            if (midPoint.X < bounds.Min.X)
                ++index;
            if (Dimensions > 1 && midPoint.Y < bounds.Min.Y)
                index += 2;
            if (Dimensions > 2 && midPoint.Z < bounds.Min.Z)
                index += 4;

            return index;
        }

        void AddChildren (Node node)
        {
            Vector3 min = node.Bounds.Min;
            Vector3 max = node.Bounds.Max;
            Vector3 mid = 0.5f * (node.Bounds.Min + node.Bounds.Max);
            Vector3 top = mid;
            if (Dimensions < 3)
                top.Z = max.Z;
            if (Dimensions < 2)
                top.Y = max.Y;
            // Unused axes are not halved, so in 1D child 0 covers the lower X half over the node's
            // full Y and Z.
            node.Children = new Node[ChildCount];

            node.Children[0] = new Node (new BoundingBox (min, top));
            // In fewer than 3 dimensions the unused axes are not halved; children span their full
            // extent.
            node.Children[1] = new Node (new BoundingBox (new Vector3(mid.X,min.Y,min.Z), new Vector3(max.X, top.Y, top.Z)));
            if (Dimensions > 1)
            {
                node.Children[2] = new Node (new BoundingBox (new Vector3 (min.X, mid.Y, min.Z), new Vector3 ( mid.X, max.Y, top.Z )));
                node.Children[3] = new Node (new BoundingBox (new Vector3 (mid.X, mid.Y, min.Z), new Vector3 (max.X, max.Y, top.Z)));
                if ( Dimensions > 2 )
                {
                    node.Children[4] = new Node (new BoundingBox (new Vector3 (min.X, min.Y, mid.Z), new Vector3 (mid.X, mid.Y, max.Z)));
                    node.Children[5] = new Node (new BoundingBox (new Vector3 (mid.X, min.Y, mid.Z), new Vector3 (max.X, mid.Y, max.Z)));
                    node.Children[6] = new Node (new BoundingBox (new Vector3 (min.X, mid.Y, mid.Z), new Vector3 (mid.X, max.Y, max.Z)));
                    node.Children[7] = new Node (new BoundingBox (mid, max));
                }
            }
        }

        /// <summary>
        /// Compares items by reference and checks this node before descending, so an object that
        /// stayed in an upper node is found there. An object that is not in the tree leads to a
        /// node without children, and indexing its null Children throws.
        /// </summary>
        void RemoveFromTree (Node node, Object obj, ref BoundingBox bounds)
        {
            int objectIndex = -1;
            int i;
            for ( i = 0; i < node.Objects.Count; ++i )
            {
                if ( obj == node.Objects[i].Item )
                {
                    objectIndex = i;
                    break;
                }
            }

            if (objectIndex >= 0)
            {
                node.Objects.RemoveNoOrder (objectIndex);
                return;
            }

            Vector3 midPoint = 0.5f * (node.Bounds.Min + node.Bounds.Max);
            int containingChild = GetContainingChildIndex (node, ref midPoint, ref bounds);
            RemoveFromTree (node.Children [ containingChild], obj, ref bounds);
        }

        /// <summary>
        /// Appends to outObjects without clearing it; each stored entry is tested against its own
        /// bounds, and each child is tested against its node box first.
        /// </summary>
        void Collect_Recursive (Node node, ref BoundingBox bounds, DynamicArray<Object> outObjects)
        {
            // collect all objects in current node that intersect the provided bounds
            int i;
            for ( i = 0; i < node.Objects.Count; ++i )
            {
                BoundingBox objBounds = node.Objects[i].Bounds;
                if (objBounds.Intersects (bounds))
                    outObjects.Add (node.Objects [i].Item);
            }

            // if we have children, collect objects from them as well
            if (node.Children == null)
                return;

            for ( int childIndex = 0; childIndex < ChildCount; ++childIndex )
            {
                Node child = node.Children[childIndex];
                if (child.Bounds.Intersects(bounds))
                    Collect_Recursive(child, ref bounds, outObjects);
            }
        }
    }
}
