/*
 * Keeps copies of collision blocks, animated sprites and foliage instances in a private Arena so
 * they live apart from the edited world, and draws the copied blocks in a given scene. CopyItem
 * creates each copy tied to that Arena. PostCopy then centres the whole set on the origin and
 * zooms camera 0 of the scene to fit. SetScene moves block visuals from the old scene to the new
 * one, and Destroy releases the Arena after the base clipboard.
 */
using System;
using GameWork;
using GameWork.Graphics;
using Inversion2D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Inversion2DEditor
{
public class WorldClipboard : Clipboard
{
	/// <summary>
	/// Owns every copied block; copied sprites and foliage are pointed at it as their containing
	/// arena.
	/// </summary>
	public Inversion2D.Arena Arena;
	private Scene Scene; // to create visuals of copied data.

	public WorldClipboard( Scene scene ) : base()
	{
		Arena = new Inversion2D.Arena( -1, scene );
		AddSupportedType( typeof(EditableCollisionBlock) );
		AddSupportedType( typeof(EditableSprite2DAnimating) );
		AddSupportedType( typeof(EditableFoliageInstance) );
		// Scene is still null at this point, so this only creates visuals.
		SetScene( scene );
	}

	/// <summary>
	/// Old visuals are removed before the scene is swapped, and a null scene simply leaves the
	/// blocks without visuals.
	/// </summary>
	public void SetScene( Scene scene )
	{
		if( null != Scene )
		{
			DestroyVisuals();
		}
		Scene = scene;
		if( null != Scene )
		{
			CreateVisuals();
		}
	}

	public override void Destroy()
	{
		base.Destroy();
		Arena.Destroy(null);
	}

	private void DestroyVisuals()
	{
		// Only collision blocks have visuals managed here; other copied types are ignored.
		foreach( EditableObject obj in Contents )
		{
			var type = obj.GetType();
			var blockObj = obj as EditableCollisionBlock;
			if( null != blockObj )
				blockObj.DestroyVisual();
		}
	}

	private void CreateVisuals()
	{
		foreach( EditableObject obj in Contents )
		{
			var type = obj.GetType();
			var blockObj = obj as EditableCollisionBlock;
			if( null != blockObj )
				blockObj.CreateVisual( Scene );
		}
	}

	/// <summary>
	/// Any type without a branch here needs a public parameterless constructor, because
	/// Activator.CreateInstance builds the copy.
	/// </summary>
	protected override void CopyItem(EditableObject obj)
	{
		Type obj_class = obj.GetType();
		if( obj is EditableCollisionBlock )
		{
			var blockObj = (EditableCollisionBlock)obj;
			var copy = new EditableCollisionBlock( Arena );
			Transaction.CopyObject( obj_class, blockObj, copy );
 			// The block the copy holds after CopyObject is destroyed and replaced by a new
 			// CollisionBlock in the clipboard's scene, and that new block is the one added to
 			// Arena.
 			copy.Block.Destroy( null );
			copy.Block = new Arena.CollisionBlock( Scene );
			copy.CreateVisual( Scene );
			Contents.Add( copy );
			Arena.AddBlock( copy.Block );
		}
		else
		{
			var copy = (EditableObject)Activator.CreateInstance( obj.GetType() );
			// Each copy gets a freshly generated Guid.
			copy.Recreate( obj, Guid.NewGuid(), false );
			copy.Update();
			if( copy is EditableSprite2DAnimating )
			{
				var sprite = (EditableSprite2DAnimating)copy;
				sprite.SetContainingArena( Arena );
			}
			else if( copy is EditableFoliageInstance )
			{
				var foliage = (EditableFoliageInstance)copy;
				foliage.SetContainingArena( Arena );
			}
			Contents.Add( copy );
		}
	}

	/// <summary>
	/// Shifts all contents so the centre of their combined bounds sits at the origin, then sets the
	/// zoom to fit. For example, bounds from (2,4) to (6,10) shift by (4,7), and the largest extent
	/// of 6 gives a zoom of 2/6.001 ≈ 0.333. With no contents, the zoom falls to the 0.001 floor.
	/// </summary>
	public override void PostCopy()
	{
		Vector2 boundsMin = new Vector2( float.MaxValue, float.MaxValue );
		Vector2 boundsMax = new Vector2( float.MinValue, float.MinValue );
		foreach( EditableObject obj in Contents )
		{
			var bounds = obj.GetBoundingBox();
			boundsMin.X = Math.Min( boundsMin.X, bounds.Min.X );
			boundsMin.Y = Math.Min( boundsMin.Y, bounds.Min.Y );
			boundsMax.X = Math.Max( boundsMax.X, bounds.Max.X );
			boundsMax.Y = Math.Max( boundsMax.Y, bounds.Max.Y );
		}
		Vector3 locShift = new Vector3( (boundsMin + boundsMax) * 0.5f, 0.0f );
		foreach( EditableObject obj in Contents )
		{
			obj.Translate( -locShift );
			var blockObj = obj as EditableCollisionBlock;
			if( null != blockObj )
			{
				// Blocks are rebuilt after the move, keeping their closed state.
				blockObj.UpdateBlock( blockObj.bClosed );
			}
		}

		if( null == Scene ) return;
		var ccp = Scene.GetCameraControlProxy(0);
		if( null == ccp ) return;
		Vector2 extents = boundsMax - boundsMin;
		float zoom = Math.Max( extents.X, extents.Y );
		ccp.Data.SetZoom( Math.Max( 2.0f / (zoom + 0.001f ), 0.001f ), new Vector2() );
	}
}
}
