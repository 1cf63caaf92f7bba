using System;
using System.Collections.Generic;

namespace GameWork.Animation
{
    // An animation stack is a series of animation layers, which are themselves composed of
    // animation nodes.  The animation stack is responsible for updating each layer
	public abstract class AnimationStack
	{
	    /// <summary>
	    /// Layers are updated in index order on every frame.
	    /// </summary>
	    public readonly DynamicArray<AnimationLayer> Layers = new DynamicArray<AnimationLayer>(2);

	    // Updates all the layers in the animation stack
        public abstract void Update(object target, Dictionary<string, AnimationEntry> animations, float deltaTime);
		
		// Updates each layer, if found
        protected void UpdateLayers(object target, Dictionary<string, AnimationEntry> animations, float deltaTime)
        {
            for( int i = 0; i < Layers.Count; i++ )
            {
                Layers[i].Update( this, target, animations, deltaTime );
            }
        }

		/// <summary>
		/// Attempts to play a named animation node contained in this stack.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="speed"></param>
		/// <param name="animations"></param>
		/// <param name="bPlayFromBeginning"></param>
        public void PlayAnimationNode( string name, float speed, Dictionary<string,AnimationEntry> animations, bool bPlayFromBeginning ) 
        {
            AnimationEntry entry = null;
            // Unknown names are ignored without any error.
            if (!animations.TryGetValue(name, out entry))
                return;

	        // Play the requested animation node with whatever layer has it
	        for (int i = 0; i < Layers.Count; i++)
	        {
		        // For now, we don't have the concept of multiple nodes of the same type being in the same layer
		        // so we can just iterate tell we find the first one with the matching name
		        DynamicArray<AnimFilterNode> nodes = Layers[i].Nodes;
		        // Every layer is searched and every matching node in it is played, not only the
		        // first one found.
		        for (int j = 0; j < nodes.Count; j++)
		        {
			        AnimFilterNode node = nodes[j];
			        if (node.AnimationName.Equals( name ))
			        {
				        node.Play( entry, speed, bPlayFromBeginning );
			        }
		        }
	        }
        }

		// Reset the graph, as if it's entering it for the first time
	    public virtual void Reset()
	    {
		    for( int l = 0; l < Layers.Count; l++ )
		    {
			    AnimationLayer layer = Layers[l];
				for( int n = 0; n < layer.Nodes.Count; n++ )
				{
					layer.Nodes.Data[n].ResetAnimation();
				}
			}
	    }
	}
}
