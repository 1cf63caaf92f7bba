using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Graphics;

namespace GameWork.UI {

	/// <summary>
	/// Base description UI that can be added to any screen as a
	/// behavior. To create a new type of UI behavior, create a class
	/// wth some ivars, then subclass this as a "desc" class. Populate
	/// your ivars with some default data, and implement
	/// CreateItem. Then subclass UIRenderableItem to create the real
	/// version, with all the behavioral logic.
	/// </summary>
	[Serializable]
	public abstract class UIRenderableItemDesc {
        
        /// <summary>
		/// Each UI item should have a name, which is the key
		/// with which it can be retrieved by its owner
		/// </summary>
		public string Name;

		/// <summary>
		/// 2-D normalized screen coordinates
		/// </summary>
		public Vector2 Location;

		/// <summary>
		/// Should begin hidden
		/// </summary>
		public bool Hide;

		/// <summary>
		/// An optional callback function
		/// </summary>
		public string UpdateFunction;
		
		/// <summary>
		/// Comma-delinated list of platforms that I'm not allowed to be created on
		/// </summary>
		public string ExcludedPlatforms;

		/// <summary>
		/// Lock my size even if I have a parent with a different size
		/// </summary>
		public bool LockSize;

		/// <summary>
		/// Another instance of Create Item, except takes an argument for
		/// the type of UI item to create. Also, all UI items must be serializeable.
		/// To make serializable UI items easily, do not store any state in the UI
		/// item and instead only in it's "Desc" class
		/// </summary>
		public abstract UIRenderableItem CreateItem(UIScreen owner);
		
		/// <summary>
		/// Returns true when this item may be built on the current platform. A null, empty or
		/// whitespace-only exclusion list always allows creation.
		/// </summary>
		public bool ShouldCreate() {
			
			// by default, create me
			if ( string.IsNullOrWhiteSpace( ExcludedPlatforms ) ) {
				return true;
			}
			
			// if I specified an excluded platform, check against the current platform
			if (ExcludedPlatforms.Contains(EngineGlobalSettings.PlatformName)) {
				return false;
			}
			
			return true;
		}
	}

    /// <summary>
	/// Desc for all buttons
	/// </summary>
	[Serializable]
	public abstract class UIButtonDesc : UIRenderableItemDesc {

		/// <summary>
		/// When I'm activated, if I want to switch screens, I need to know what screen
		/// to switch to
		/// </summary>
		public string ActivationScreen;

		/// <summary>
		/// Instantiation data for screens with activation data
		/// </summary>
		public string ScreenInstantiationData;

		/// <summary>
		/// When I'm activated, do I call a callback function?
		/// </summary>
		public string ActivationCallback;

		/// <summary>
		/// If needed, pop the current screen when this button is activated
		/// </summary>
		public bool bPopCurrentScreen;

		/// <summary>
		/// If true, this button is never selected by the UI manager
        /// )so it cannot receive input and does not find a place in the UI graph )
		/// </summary>
		public bool bNotSelectable;
	}

	
	/// <summary>
	/// This is a sprite-backed button. Its size comes from Width and Height, and any dimension that
	/// is not positive is derived from the texture and the render target resolution.
	/// </summary>
	[Serializable]
	public class UISpriteButtonDesc : UIButtonDesc {

		/// <summary>
		/// The name of the texture for this button when it's unselected
		/// </summary>
		public string Texture;
		
		/// <summary>
		/// Whether the texture is a rendered target or a loaded texture
		/// </summary>
		public bool bRenderTargetTexture;
		
		/// <summary>
		/// The effect name for this button
		/// </summary>
		public string Effect;
		
		/// <summary>
		/// The technique name for this button
		/// </summary>
		public string Technique;
		
		/// <summary>
		/// The color of this button when it's not selected
		/// </summary>
		public Color UnselectedColor;
		
		/// <summary>
		/// This color of this button when it is selected
		/// </summary>
		public Color SelectedColor;
		
		/// <summary>
		/// The width of this button when it's unselected
		/// if this is not positive, calculate the reaulting width of the button by (1) querying
		/// the size of the texture, (2) the resolution of the screen, and
		/// (3) preserving the aspect ratio of the UI
		/// </summary>
		public float Width;
		
		/// <summary>
		/// The height of this button when it's unselected (see width)
		/// </summary>
		public float Height;
		
		/// <summary>
		/// If using the above procedure to automatically calculate a button height based on the texture,
		/// then whether or not to preserve the aspect ratio of the texture and 
		/// screen, or force the button to be exactly square
		/// </summary>
		public bool bForceSquareSize;
		
		/// <summary>
		/// The angle of the button sprite (used for stat asterisks)
		/// </summary>
		public float Angle;
		
		/// <summary>
		/// The layer of the button sprite
		/// </summary>
		public uint Layer;

		/// <summary>
		/// Each call builds a new item that keeps a reference to this desc. Setters on the item
		/// write back into these fields, so any item made from the same desc sees those changes.
		/// </summary>
		override public UIRenderableItem CreateItem(UIScreen owner) { return new UISpriteButton(this, owner); }
		
		/// <summary>
		/// In case we ever move our data to streaming pak file archiveable data, the texture there
		/// can be a localization key
		/// </summary>
		public string GetTextureName() { return Localization.LocalizationDatabase.GetLocalizedString(Texture); }
		public void SetTextureName( string tex ) { Texture = tex; }
		
		/// <summary>
		/// Size as defined in this desc file. Does NOT include the going larger/smaller on selection (if any)
		/// nor does it include the size-shrinking effect of longer text strings (if any)
		/// </summary>
		public Vector2 GetSize(CameraControlProxy cam) {
			// The returned size is in normalized screen units. Callers such as UISpriteButton
			// scale it by the selection ratio and the shrink factor afterwards.
			Vector2 Dimensions = new Vector2( Width, Height );
			
			// when either width or height have been specified, we preserve the aspect ratio of the texture by default
			// so when you set Width - we change height such that it respects the aspect ratio.
			// If you want to skew the aspect ratio, set bForceSquareSize to false and specify widht & height as two different numbers
			if ( Width > 0.0f && Height > 0.0f ) {
				// no autocalculation needed, the size has been specified completely.
				return Dimensions;
			}
			
			// The texture is only queried when at least one dimension has to be auto-calculated.
			Vector2 TextureResolution = GraphicsHelpers.GetTextureResolution( GetTextureName() );
			
			// a) if the main rendertarget is using it's own scratch resolution, use that
			// b) if the rendertarget is later remapped to fit the window, that is handled by
			//    calling code, but this camera's viewport dimensions on the screen are taken
			//    into account as well.
			// c) if it is using reference dimension, the resolution is the same as the reference
			// dimension - we use the reference dimension as a fallback
			Vector2 TargetResolution = new Vector2( cam.MainRenderTarget.Parameters.ResolutionX, cam.MainRenderTarget.Parameters.ResolutionY );
			Vector2 RefDims = GraphicsHelpers.GetWindowDimensions();
			// A resolution of zero on the render target means it has no scratch size of its own,
			// so the window dimensions are used instead. This also keeps the divisions below from
			// dividing by zero.
			if ( 0 == TargetResolution.X ) {
				TargetResolution.X = RefDims.X;
			}
			if ( 0 == TargetResolution.Y ) {
				TargetResolution.Y = RefDims.Y;
			}

            // The viewport size is a fraction of the target. For example, 1920x1080 with a
            // viewport of (0.5, 1) gives 960x1080.
            TargetResolution *= cam.Data.Viewport.Size;
			
			// With both dimensions unset, the size is texels over target pixels. For example, a
			// 96x48 texture on a 960x480 target gives (0.1, 0.1).
			if ( Width <= 0.0f && Height <= 0.0f ) {
				// calculate the height of the button by using texels relative to the manin render target
				Dimensions = TextureResolution / TargetResolution;
				
				// else autocalculate from the texture size
			} else if ( Width <= 0.0f ) {
				// calculate the width
				Dimensions.X = Dimensions.Y * TextureResolution.X / TextureResolution.Y;
					
				// normalize by the UI aspect ratio
				Dimensions.X *= ( TargetResolution.Y / TargetResolution.X ); 
					
			} else {
				// Height = Width * (texH/texW) * (targetW/targetH). For example, with Width 0.1, a
				// 64x32 texture and a 1600x900 target, this gives 0.1 * 0.5 * 1.778 ≈ 0.089. With
				// bForceSquareSize the texture ratio is treated as 1, so only the screen aspect
				// correction applies.
				float HeightRatio = bForceSquareSize ? 1.0f : TextureResolution.Y / TextureResolution.X;
				
				// calculate the Height
				Dimensions.Y = Dimensions.X * HeightRatio;
					
				// normalize by the UI aspect ratio
				Dimensions.Y *= ( TargetResolution.X / TargetResolution.Y );					
			}
			
			return Dimensions;
		}

		/// <summary>
		/// This is the multiplier applied to the size while the button is selected. UISpriteButton
		/// copies it when the button is constructed.
		/// </summary>
		public float SelectionSizeRatio = 1.1f;
	} 

	/// <summary>
	/// Desc for sprite label
	/// Currently identical to sprite button desc, but left here in case we
	/// want to do some super fancy UI
	/// </summary>
	[Serializable]
	public class UISpriteLabelDesc : UISpriteButtonDesc {		
		/// <summary>
		/// This builds a UISpriteLabel, which turns bSelectable off after the base constructor
		/// runs.
		/// </summary>
		override public UIRenderableItem CreateItem(UIScreen owner) { return new UISpriteLabel(this, owner); }					
	}
}
