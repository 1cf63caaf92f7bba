/*
 * Holds one layer of animation filter nodes, each created by reflection from a single node type,
 * and updates them in index order, passing the owning stack, target, animation table and time step
 * to every node.
 */
using System;
using System.Collections.Generic;
using SysDebug = System.Diagnostics;

using GameWork.Serialization;

namespace GameWork.Animation
{
    public struct AnimationLayer
    {
        public readonly Type NodeType;
        public DynamicArray<AnimFilterNode> Nodes;

        public AnimationLayer( Type nodeType, int nodeCount )
        {
            NodeType = nodeType;
            Nodes = null;
            InitNodes( nodeCount );
        }

        private void InitNodes( int nodeCount )
        {
            if( Nodes == null )
                Nodes = new DynamicArray<AnimFilterNode>( nodeCount );

            Nodes.Count = nodeCount;
            for( int i = 0; i < Nodes.Count; i++ )
            {
                // NodeType must be an AnimFilterNode type with a public parameterless constructor,
                // or the creation or the cast throws.
                Nodes[i] = (AnimFilterNode)Activator.CreateInstance( NodeType );
                Nodes[i].Init();
            }
        }

        public void Update( AnimationStack animStack, object target, Dictionary<string, AnimationEntry> animations, float deltaTime )
        {
			for( int i = 0; i < Nodes.Count; i++ )
            {
                Nodes.Data[i].Update( animStack, target, animations, deltaTime );
            }
        }
    }
}
