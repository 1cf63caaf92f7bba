/*
 * Rounds off a polyline by cutting its sharp corners again and again. Each corner point is
 * replaced by two points, one on its incoming edge and one on its outgoing edge. The new corners
 * are checked again until each remaining turn is gentler than the angle threshold or its edges
 * have become too short. SetControlPoints loads CurvePoints and runs GenerateCurve, which keeps
 * the indices still to cut in SharpCorners and calls SubdivideAdjacentEdges for each. The cut
 * positions come from the Bevel setter, so Bevel must be set before SetControlPoints, as both
 * constructors do.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace GameWork.Geometry
{
    public class BezierCurve
    {
        /// <summary>
        /// Holds the smoothed result; SetControlPoints empties and refills this same array, so
        /// anyone holding the reference sees each new curve.
        /// </summary>
        public DynamicArray<Vector3> CurvePoints;
        /// <summary>
        /// Fraction of the incoming edge, measured from the previous point, at which the first cut
        /// point lies; the initial 1 is always replaced by the Bevel setter in the constructors.
        /// </summary>
        private float StartFraction = 1;
        /// <summary>
        /// Fraction of the outgoing edge, measured from the corner, at which the second cut point
        /// lies; the Bevel setter keeps it equal to 1 - StartFraction.
        /// </summary>
        private float EndFraction = 1;
        private const float MinFraction = 0.1f;
        /// <summary>
        /// Turns whose unit-direction dot product falls below this cosine count as sharp; the
        /// default is the cosine of 15 degrees, about 0.966, so a right angle (dot 0) is cut.
        /// </summary>
        private float CornerCosineThreshold = (float)Math.Cos( Math.PI / 12.0 );
        /// <summary>
        /// Ascending indices into CurvePoints of corners still to cut in the current pass.
        /// </summary>
        private DynamicArray<int> SharpCorners;

        public float Bevel
        {
            get
            {
                float delta = 0.4f;
                return ( ( this.StartFraction - MinFraction ) / delta );
            }
            set
            {
                // Worked values: bevel 1 gives StartFraction 0.5 and EndFraction 0.5, so both cuts
                // land on the edge midpoints; bevel 0.5 gives 0.7 and 0.3; bevel 0 gives 0.9 and
                // 0.1, which only trims the tip.
                float delta = 0.4f * ( 1 - value );
                StartFraction = 0.5f + delta;
                EndFraction = 1 - StartFraction;
            }
        }

        public BezierCurve( DynamicArray<Vector3> controlPoints )
        {
            this.Bevel = 1;
            this.SetControlPoints( controlPoints );
        }
        public BezierCurve( DynamicArray<Vector3> controlPoints, float bevel, float maxAngle )
        {
            this.Bevel = bevel;
            // maxAngle is in radians, since Math.Cos takes radians.
            this.CornerCosineThreshold = (float)Math.Cos( maxAngle );
            this.SetControlPoints( controlPoints );
        }

        public void SetControlPoints( DynamicArray<Vector3> controlPoints )
        {
            if ( this.CurvePoints == null )
                CurvePoints = new DynamicArray<Vector3>( controlPoints.Count );
            else
            {
                this.CurvePoints.Count = 0;
                this.CurvePoints.Capacity = controlPoints.Count;
            }
            this.CurvePoints.Add( controlPoints );
            this.GenerateCurve();
        }

        private void GenerateCurve()
        {
            if ( this.SharpCorners == null )
                this.SharpCorners = new DynamicArray<int>( this.CurvePoints.Count - 2 );
            else
            {
                this.SharpCorners.Capacity = this.CurvePoints.Count - 2;
                this.SharpCorners.Count = 0;
            }
            // Every interior point starts as a candidate; the first and last points are never cut,
            // so the curve keeps its ends.
            for ( int i = 1, end = this.CurvePoints.Count - 1; i < end; i++ )
            {
                SharpCorners.Add( i );
            }

            while ( this.SharpCorners.Count > 0 )
            {
                //	Subdivide as many times as needed around all sharp corners...
                int lastSubdividedCorner = -1;
                // Walking from the highest index down means a point inserted at one corner only
                // shifts corners that have already been handled, not those still waiting.
                for ( int i = this.SharpCorners.Count - 1; i >= 0; i-- )
                {
                    int prevIndex = this.SharpCorners[ i ];
                    // If the next corner was just cut, the edge to it now ends at that corner's
                    // first cut point, which is StartFraction of the original length, so the ratio
                    // restores the intended distance (bevel 0.5: 0.3 / 0.7 of the shortened edge
                    // is 0.3 of the original). At StartFraction 0.5 both cuts would meet at one
                    // point, so -1 asks for a move without an insert.
                    float endFraction = ( prevIndex + 1 == lastSubdividedCorner ) ? ( this.StartFraction == 0.5f ? -1f : this.EndFraction / this.StartFraction ) : this.EndFraction;
                    this.SubdivideAdjacentEdges( prevIndex, this.StartFraction, endFraction );
                    if ( endFraction > 0 )
                    {
                        // One point was inserted, so entries for the already cut corners above
                        // shift up by one and keep pointing at their first cut points.
                        for ( int j = i + 1; j < this.SharpCorners.Count; j++ )
                            this.SharpCorners[ j ] = this.SharpCorners[ j ] + 1;
                    }
                    lastSubdividedCorner = prevIndex;
                }

                //	Check the new edges created for any corners that might need more subdividing
                int newSharpCorners = this.SharpCorners.Count;

                // Each entry now names a corner's first cut point; the two turns at it and at the
                // point after it are measured, and any that are still sharp go back on the list
                // for the next pass.
                for ( int i = newSharpCorners - 1; i >= 0; i-- )
                {
                    int prevIndex = this.SharpCorners[ i ];
                    this.SharpCorners.Remove( i );

                    Vector3 prevDelta = this.CurvePoints[ prevIndex ] - this.CurvePoints[ prevIndex - 1 ];
                    Vector3 midDelta = this.CurvePoints[ prevIndex + 1 ] - this.CurvePoints[ prevIndex ];
                    Vector3 nextDelta = this.CurvePoints[ prevIndex + 2 ] - this.CurvePoints[ prevIndex + 1 ];

                    float prevNorm = prevDelta.Length();
                    float midNorm = midDelta.Length();
                    float nextNorm = nextDelta.Length();

                    // Edges shorter than this threshold drop the corner from further work, which
                    // also keeps the normalisation below from dividing by zero.
                    if ( prevNorm < 0.00048828125f || midNorm < 0.00048828125f || nextNorm < 0.00048828125f )
                        continue;

                    prevDelta /= prevNorm;
                    midDelta /= midNorm;
                    nextDelta /= nextNorm;

                    float prevCorner = Vector3.Dot( prevDelta, midDelta );
                    float nextCorner = Vector3.Dot( midDelta, nextDelta );

                    // The names are crossed: prevCorner is the turn at prevIndex and feeds the
                    // check that re-adds prevIndex, and nextCorner is the turn at prevIndex + 1.
                    bool bNextCornerNeedsCheck = prevCorner < this.CornerCosineThreshold;
                    bool bPrevCornerNeedsCheck = nextCorner < this.CornerCosineThreshold;

                    if ( bPrevCornerNeedsCheck )
                    {
                        // Skips the insert when the entry now at position i, added while checking
                        // the corner above, already names prevIndex + 1, so no index is listed
                        // twice.
                        if ( this.SharpCorners.Count <= i || prevIndex + 1 != this.SharpCorners[ i ] )
                        {
                            this.SharpCorners.Insert( prevIndex + 1, i );
                        }
                    }

                    if ( bNextCornerNeedsCheck )
                    {
                        // Inserted at the same position after prevIndex + 1, so the list stays
                        // ascending as prevIndex, prevIndex + 1.
                        this.SharpCorners.Insert( prevIndex, i );
                    }
                }
            }
        }

        private void SubdivideAdjacentEdges( int cornerIndex, float startFrac, float endFrac )
        {
            Vector3 midPoint = this.CurvePoints[cornerIndex];
            LineSegment startRay = new LineSegment( this.CurvePoints[ cornerIndex - 1 ], midPoint );
            LineSegment endRay = new LineSegment( midPoint, this.CurvePoints[ cornerIndex + 1 ] );

            // Point on the incoming edge at startFrac of the way from the previous point toward
            // the corner.
            Vector3 newStartPoint = startRay.Start * ( 1 - startFrac ) + startRay.End * startFrac;
            Vector3 newEndPoint = endRay.Start * ( 1 - endFrac ) + endRay.End * endFrac;

            // When endFrac is positive the corner becomes the outgoing cut point, and the incoming
            // one is inserted before it, which adds one point. Otherwise the corner simply moves
            // to the incoming cut point and the count is unchanged.
            if ( endFrac > 0 )
            {
                this.CurvePoints[ cornerIndex ] = newEndPoint;
                this.CurvePoints.Insert( newStartPoint, cornerIndex );
            }
            else
            {
                this.CurvePoints[ cornerIndex ] = newStartPoint;
            }
        }
    }
}
