using Microsoft.Xna.Framework;

using XnaGraphicsDevice = Microsoft.Xna.Framework.Graphics.GraphicsDevice;
using XnaVertexDeclaration = Microsoft.Xna.Framework.Graphics.VertexDeclaration;
using XnaBasicEffect = Microsoft.Xna.Framework.Graphics.BasicEffect;
using XnaEffect = Microsoft.Xna.Framework.Graphics.Effect;
using XnaPrimitiveType = Microsoft.Xna.Framework.Graphics.PrimitiveType;

namespace GameWork.Graphics
{
	public class PointList : ThreadedRenderObject
	{
		public DynamicArray<PointListVertex> Verts;
		public PointListDrawType DrawType;
		public float DefaultPointSize;


		public PointList( RenderControlProxy proxy )
			: base( proxy )
		{
			// Throws InvalidCastException if the proxy is not a PointListControlProxy.
			PointListControlProxy pointProxy = ((PointListControlProxy)proxy);

			DrawType = pointProxy.DrawType;
		}

		public override bool Initialize( XnaGraphicsDevice device )
		{
			return PointListVertex.Initialize( device );
		}

		public override bool IsEnabled()
		{
			// Empty or missing vertex data disables drawing, so Render never sees zero primitives
			// from a null list.
			if( Verts != null && Verts.Count > 0 )
			{
				return true;
			}

			return false;
		}

		public override void SetEffectParameters( XnaEffect effect, RenderSettings settings )
		{
			SetEffectParameters( effect, settings, false );

			// The exact type check skips subclasses of BasicEffect.
			if( typeof( XnaBasicEffect ) == effect.GetType() )
			{
				XnaBasicEffect basicEffect = (XnaBasicEffect)effect;
				basicEffect.AmbientLightColor = Microsoft.Xna.Framework.Color.White.ToVector3();
				basicEffect.DiffuseColor = basicEffect.AmbientLightColor;
				basicEffect.SpecularColor = basicEffect.DiffuseColor;

				basicEffect.VertexColorEnabled = true;
			}

			GraphicsHelpers.SetWorldMatrixParameter( effect, Transform, true );
		}

		public override void Render( RenderSettings settings )
		{
			// Vertex counts that do not fit the primitive are truncated, e.g. 7 vertices as a
			// LineList draw 3 lines and drop the last vertex.
			int primCount = 0;
			XnaPrimitiveType drawType = XnaPrimitiveType.TriangleList;
			switch( DrawType )
			{
			case PointListDrawType.LineList:
				primCount = Verts.Count / 2;
				drawType = XnaPrimitiveType.LineList;
				break;

			case PointListDrawType.LineStrip:
				// A strip needs at least two vertices; with one, primCount would be zero.
				primCount = Verts.Count - 1;
				drawType = XnaPrimitiveType.LineStrip;
				break;

			case PointListDrawType.PointList:
				// this is a trick:
				// the spec doesn't call for it, but XNA treats points and triangle lists as the same
				// if we want to create huge points, we can do it with triangles, so we give them all the same vertex count
				// - and then ignore the point size (preventing the renderer from expanding them to quads or something)
			case PointListDrawType.TriangleList:
			case PointListDrawType.Quad:
				primCount = Verts.Count / 3;
				drawType = XnaPrimitiveType.TriangleList;
				break;

			case PointListDrawType.TriangleStrip:
				// A triangle strip of n vertices yields n - 2 triangles, e.g. 5 vertices give 3.
				primCount = Verts.Count - 2;
				drawType = XnaPrimitiveType.TriangleStrip;
				break;
			}

			if( primCount <= 0 )
			{
				return;
			}

			// Verts.Data may be longer than Count; only primCount primitives are read from its
			// start.
			settings.Device.DrawUserPrimitives<PointListVertex>( drawType, Verts.Data, 0, primCount );
		}

		public override void PostRenderCleanup( XnaEffect effect, RenderSettings settings )
		{
			// Undoes the vertex colouring turned on in SetEffectParameters so the shared effect
			// does not keep it for the next object.
			if( typeof( XnaBasicEffect ) == effect.GetType() )
			{
				XnaBasicEffect basicEffect = (XnaBasicEffect)effect;
				basicEffect.VertexColorEnabled = false;
			}
		}
	}
}
