/*
 * Holds the tuning data for a trail: how long segments live, limits on segment length, angle and
 * count, total length, texture tiling distance, edge offsets, colour, alpha fading, and how
 * tangents and texture coordinates are chosen.
 */
using System;

using GameWork.Graphics;
using Microsoft.Xna.Framework;

namespace Inversion2D
{
	public class TrailTemplate
	{
		public enum ETangentMethod
		{
			Owner_XAxis = 0,
			Owner_YAxis,
			Owner_Negative_XAxis, 
			Owner_Negative_YAxis, 
			Owner_Velocity
		}

		public enum ETexCoordMethod
		{
			LinearDistance = 0,
			AngularDistance
		}

		public float SegmentLifespan		= 0.45f;
		public float MinSegmentLength		= 0.25f;
		public float MaxSegmentLength		= 0.5f;
		/// <summary>
		/// π × 0.1 radians, which is 18 degrees.
		/// </summary>
		public float MaxSegmentAngle		= (float)Math.PI * 0.1f;
		public float MaxLength				= 15.0f;

		public float TextureTileDistance	= 0.25f;

		public int MaxSegments				= 50;

		public Vector2 EdgeOffsets			= new Vector2(-0.5f, 0.5f);

		public Color DefaultColor			= new Color(255,255,255,255);

		public String Texture;
		public Material Material;
		public ETangentMethod TangentMethod;
		public ETexCoordMethod TexCoordMethod;
		public bool bFadeAlpha				= true;
	}
}
