/*
 * Keeps 256 arena layer descriptions and gives each a default distance in the constructor.
 */
using System;
using System.Linq;

using GameWork;
using GameWork.Streaming;
using GameWork.Serialization;

namespace Inversion2D
{
public class ArenaLayers
{
        [ DiskSerializable, Editable( bCopyTransactable = true ) ]
        public DynamicArray<ArenaLayerDesc> Layers = new DynamicArray<ArenaLayerDesc>( 256 );

        public ArenaLayers()
        {
                Layers.Count = 256;

                int midIndex = Layers.Count / 2;

                Layers.Data[ 0 ]                    .Distance = 100.0f;
                // Layer i from 1 on gets max(128 − i, 0): layer 1 is 127, layer 127 is 1, and
                // layers 128 through 255 are 0; layer 0 is set to 100 separately.
                for ( int i = 1; i < Layers.Count; ++i ) Layers.Data[ i ].Distance = Math.Max( midIndex - i, 0 );
        }
}// class ArenaLayers

}//namespace Inversion2D
