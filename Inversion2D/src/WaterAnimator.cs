/*
 * Moves each water sprite around an ellipse centered on where it started. Init records the
 * starting locations once, and UpdateWater advances a shared angle, giving each sprite its own
 * phase. Init must run before UpdateWater, and the sprite count must not grow past the one Init
 * saw, since OriginalLocations has that length.
 */
using System;
using GameWork;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
    public class WaterAnimator
    {
        /// <summary>
        /// These are the ellipse radii: 1 horizontally and 0.1 vertically.
        /// </summary>
        public Vector2 ChopDistances = new Vector2( 1.0f, 0.1f );
        /// <summary>
        /// Seconds for one full revolution.
        /// </summary>
        public float ChopPeriod = 15.0f;

        private bool bInitialized;
        private Vector2[] OriginalLocations;
        private double AccumulatedAngle;

        public void Init( GameWorld world )
        {
            // Later calls do nothing, so the locations recorded first are kept.
            if( bInitialized ) { return; }

            DynamicArray<GameSprite> waterSprites = world.TheArena.WaterSprites;
            if( null == waterSprites ) { return; }
            OriginalLocations = new Vector2[ waterSprites.Count ];
            for( int i=0; i<waterSprites.Count; ++i )
            {
                OriginalLocations[ i ] = waterSprites[ i ].Location;
            }

            bInitialized = true;
        }

        public void UpdateWater(GameWorld world, float deltaTime)
        {
            DynamicArray<GameSprite> waterSprites = world.TheArena.WaterSprites;
            if( null == waterSprites || waterSprites.Count == 0 ) { return; }

            // The angle advances by 2π·dt/period. For example, dt = 1/60 and a period of 15 give
            // about 0.00698 rad per frame.
            double radsPerSec = ( deltaTime * 2 ) * 3.1415926535897932 / ChopPeriod;
            AccumulatedAngle += radsPerSec;

            // Each sprite's phase is shifted by its index times this step, so neighbors are out of
            // step.
            double waveFudge = 0.9975184993678312;
            for( int i=0; i<waterSprites.Count; ++i )
            {
                GameSprite sprite = waterSprites[ i ];

                double offset = waveFudge * i;
                double totalAngle = AccumulatedAngle + offset;

                Vector2 DispAndDir = new Vector2();
                DispAndDir.X = (float)Math.Cos( totalAngle );
                DispAndDir.Y = (float)Math.Sin( totalAngle );
                // Cosine and sine are scaled per axis by ChopDistances, which traces the ellipse.
                DispAndDir *= ChopDistances;

                // The offset is applied to the recorded location rather than the current one, so
                // drift never builds up.
                sprite.Location = OriginalLocations[ i ] + DispAndDir;
            }
        }
    }
}
