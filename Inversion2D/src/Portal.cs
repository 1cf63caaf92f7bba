/*
 * Portals move fighters, projectiles and soccer balls that begin touching a portal's inner volume
 * to the matching spot at its linked portal. Each moved object is put on the ignore lists of both
 * portals, so arriving inside the partner does not send it straight back. An end-touch on a
 * portal's inner volume takes the object off that portal's list. StaticInit must run before any
 * portal builds its volumes or sprites, because the templates it fills are handed out as they are.
 * The link is resolved from a saved Guid when the entity begins, and stopped sprites play a
 * tear-close animation that copies overlay settings from the camera's post-process.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Audio;
using GameWork.Collision;
using GameWork.Serialization;
using GameWork.Types;

namespace Inversion2D
{
	public class PortalAction : ScriptableAction
	{
		/// <summary>
		/// Copied from the owning Portal when its inner volume actions are built.
		/// </summary>
		[Editable]
		public Portal.EPortalTargetPositioning TargetPositioning;
		
		public PortalAction( EActionStimulusEvent eventFilter, EActionStimulusSource sourceFilter, Portal.EPortalTargetPositioning targetPositioning )
		{
			Stimuli.EventFilter = eventFilter;
			Stimuli.SourceFilter = sourceFilter;
			TargetPositioning = targetPositioning;
		}
		
		protected PortalAction()
		{
		}

		public override void Activate( GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source )
		{
			Portal me = FindPortal(owner);
			
			// FindUniqueReference gives -1 when the object is absent; an object already on the
			// list has just arrived or is already passing through, so it is left alone.
			int existingSourceIndex = ArrayHelpers.FindUniqueReference( me.IgnoreObjects, source );
			if ( -1 != existingSourceIndex )
			{
				return;
			}
			
			Matrix theirInvTransform = me.GetInvTransform();
			
			Fighter fighter = source as Fighter;
			if ( fighter != null )
			{
				fighter.SetAirbourne();
			}
			
			TrailComponent trailComp = source.GetComponent<TrailComponent>();
			if ( trailComp != null )
			{
				// Drops the trail's existing geometry before the object jumps.
				trailComp.ClearGeometry();
			}
				
			// re-want to position the object in local space to this portal instance, which is roughly where we touched the the portal.
			Matrix objectXform = source.GetTransform();
			Vector3 objectPositionLocal;
			if ( TargetPositioning == Portal.EPortalTargetPositioning.Center )
			{
				// Center: the object's local bounding-sphere center is rotated and scaled by the
				// object's own transform, but not translated, and then negated, so for an
				// unrotated linked portal the sphere center ends up on that portal's origin.
				objectPositionLocal = Vector3.TransformNormal( -source.CollisionMesh.LocalSpaceBoundingSphere.Center, objectXform );
			}
			else if ( Portal.EPortalTargetPositioning.MaintainRelativePositioning == TargetPositioning )
			{
				// MaintainRelativePositioning: the object's position in this portal's local space,
				// e.g. 0.3 above its center, is re-expressed in the linked portal's space, so the
				// object lands 0.3 above that portal's center along the linked portal's own axes.
				objectPositionLocal = Vector3.Transform( objectXform.Translation, theirInvTransform );
			}
			else
			{
				// Any other enum value throws, so each new positioning mode must be handled here.
				throw new Exception( "Unhandled portal target positioning: " + TargetPositioning );
			}
			
			// transform the object into our portal's positioning, and get it's new position in world space for the linked portal.
			Vector3 objectPositionWorld = Vector3.Transform( objectPositionLocal, me.LinkedPortal.GetTransform() );

			// Add this object to be disabled in both our autoinstance and our portal instance.
			ArrayHelpers.AddUniqueReference( me.IgnoreObjects, source );
			// Because the object is on both lists, the BeginTouch it triggers on arriving at the
			// partner hits the early return above.
			ArrayHelpers.AddUniqueReference( me.LinkedPortal.IgnoreObjects, source );
			
			// Set the new transform.
			Matrix newTransform = objectXform;
			// Only the translation changes; the object's rotation and scale are kept.
			newTransform.Translation = objectPositionWorld;
			source.SetTransform( newTransform );
		}
		
		private static Portal FindPortal( ScriptableObject owner )
		{
			// The cast throws InvalidCastException if the action is attached to something other
			// than a Portal.
			Portal me = (Portal)owner.AttachedTo;
			return me;
		}
	}
	
	/// <summary>
	/// Runs on EndTouch and removes the source from the owning portal's ignore list, which lets
	/// that portal teleport the object again.
	/// </summary>
	public class AllowPortalAction : ScriptableAction
	{
		public AllowPortalAction( EActionStimulusEvent eventFilter, EActionStimulusSource sourceFilter )
		{
			Stimuli.EventFilter = eventFilter;
			Stimuli.SourceFilter = sourceFilter;
		}
		
		protected AllowPortalAction()
		{
		}
		
		public override void Activate( GameWorld world, EActionStimulusEvent stimulusEvent, ScriptableObject owner, ScriptableObject source )
		{
			Portal me = (Portal)owner.AttachedTo;
			ArrayHelpers.RemoveUniqueReference( me.IgnoreObjects, source );
		}
	}
	
	public class Portal : SpriteVolume
	{
		public enum EPortalTargetPositioning
		{
			Center,
			MaintainRelativePositioning,
		}

		/// <summary>
		/// Saved link; LinkedPortal is not marked for disk serialization and is filled from this
		/// Guid in EntityBegin.
		/// </summary>
		[Editable(SelectableType="EditablePortal")][DiskSerializable]
		public Guid LinkedPortalGuid;
		public Portal LinkedPortal;

		[Editable]
		public EPortalTargetPositioning TargetPositioning;

		protected static GameWork.Graphics.Material	TemplateMaterial;
		protected static GameWork.Graphics.Material	DistortionTemplateMaterial;

		protected static CollisionMesh	InnerVolumeTemplate;
		protected static CollisionMesh	OuterVolumeTemplate;
		
		private GameWork.Graphics.Sprite2DAnimating.AnimationValueFunc	TearCloseAnimDelegate;
		
		/// <summary>
		/// Objects this portal must not teleport until they stop touching its inner volume; each
		/// reference is kept only once.
		/// </summary>
		public DynamicArray<ScriptableObject>	IgnoreObjects = new DynamicArray<ScriptableObject>( 32 );		

		public Portal( Matrix xform ) : base( xform )
		{
			// Campaign game types are masked out, so portals are supported in every other mode.
			SupportedGameTypes	= GameLaunching.EGameTypeMask.All & ~GameLaunching.EGameTypeMask.Campaign;
			
			// Set to auto enable, since our parent game state won't know about us!
			bAutoEnable			= true;
		}

		protected Portal()
		{
		}
		
		public override void Destroy()
		{
			Destroy( null );
		}
		
		public override void Destroy( GameWorld world )
		{
			base.Destroy( world );
		}

		protected override void SetInnerVolumeActions()
		{
			InnerVolume.Actions = new ScriptableAction[2];
			
			// TargetPositioning is passed by value here, so a later change only takes effect when
			// the volumes are rebuilt, as Serialize does.
			InnerVolume.Actions[0] = new PortalAction( EActionStimulusEvent.BeginTouch, EActionStimulusSource.Fighter | EActionStimulusSource.Projectile | EActionStimulusSource.SoccerBall, TargetPositioning );
			InnerVolume.Actions[1] = new AllowPortalAction( EActionStimulusEvent.EndTouch, EActionStimulusSource.Fighter | EActionStimulusSource.Projectile | EActionStimulusSource.SoccerBall );
		}
		
		protected override void SetOuterVolumeActions()
		{
			base.SetOuterVolumeActions();
		}

		protected override void OnEnabled()
		{
		}

		protected override void OnDisabled( bool bSuccess )
		{
		}

		protected override GameWork.Graphics.Material GetTemplateMaterial()
		{
			return TemplateMaterial;
		}

		protected override GameWork.Graphics.Material GetDistortionTemplateMaterial()
		{
			return DistortionTemplateMaterial;
		}

		protected override CollisionMesh GetInnerVolumeTemplate()
		{
			return InnerVolumeTemplate;
		}

		protected override CollisionMesh GetOuterVolumeTemplate()
		{
			return OuterVolumeTemplate;
		}

		protected override void SetupMainSprite()
		{
			// Holds the last frame for an effectively unbounded time, so the opened portal stays
			// on its final frame.
			MainSprite.LastFrameHoldDuration = Single.MaxValue / 2f;
		}
		
		protected override void SetupDistortionSprite()
		{
			// Binds only when no scene texture was set and the scene has a camera; the first
			// camera's "<name>.Postprocess" target then becomes the texture that the distortion
			// reads.
			if ( String.IsNullOrEmpty( DistortionSpriteMaterial.GetTextureParameter( "SceneTexture" ) ) && Scene.GetNumCameraControlProxies() > 0 )
			{
				GameWork.Graphics.CameraControlProxy cameraProxy = Scene.GetCameraControlProxy(0);
				DistortionSpriteMaterial.SetTextureParameter( "SceneTexture", cameraProxy.Name + ".Postprocess" );
			}
		}
		
		/// <summary>
		/// Skips sprites that don't use the distortion effect and scenes with no camera. Otherwise
		/// it copies WorldToOverlay and OverlayOpacity from every post-process on the first camera
		/// that uses "PaperboundPostProcess.fx", so when there are several such post-processes the
		/// last one wins.
		/// </summary>
		static void SetOverlayParameters( GameWork.Graphics.Sprite2DAnimating sprite, GameWork.Graphics.Scene scene )
		{
			// Only set the parameters on sprites using our distortion effect.
			if ( !sprite.Material.Effect.Equals( DistortionTemplateMaterial.Effect ) )
			{
				return;
			}
			
			// No camera today, make tomorrow better.
			if ( 0 == scene.GetNumCameraControlProxies() )
			{
				return;
			}
			
			// Grab out the camera from scene, which is associated with the portal, and grab it's overlay parameter.
			GameWork.Graphics.CameraControlProxy cameraProxy = scene.GetCameraControlProxy(0);
			if ( null != cameraProxy.PostProcesses )
			{
				for ( int i = 0; i < cameraProxy.PostProcesses.Count; ++i )
				{
					GameWork.Graphics.Material postProcessMat = cameraProxy.PostProcesses[i].Material;
					if ( null != postProcessMat && postProcessMat.Effect.Equals( "PaperboundPostProcess.fx" ) )
					{
						sprite.Material.SetMatrixParameter( "WorldToOverlay", postProcessMat.GetMatrixParameter("WorldToOverlay").Value );
						sprite.Material.SetFloatParameter( "OverlayOpacity", postProcessMat.GetFloatParameter("OverlayOpacity").Value );
					}
				}	
			}
		}
		
		protected override void StopDistortionSprite()
		{
			// Restarts the sprite at progress 0 with rate 3 and the tear-close function, then
			// drops the portal's reference so the sprite plays out the close on its own;
			// TearCloseAnimDelegate is set in PostLoad, so this relies on PostLoad having run.
			DistortionSprite.AnimationProgress = 0f;
			DistortionSprite.AnimationRate = 3f;
			DistortionSprite.AnimationComputationFunc = TearCloseAnimDelegate;
			DistortionSprite = null;
		}
		
		// delegating the stop response because we need all sprites to function and the overlay operation.
		protected override void StopMainSprite()
		{
			// Same hand-off as the distortion sprite.
			MainSprite.AnimationProgress = 0f;
			MainSprite.AnimationRate = 3f;
			MainSprite.AnimationComputationFunc = TearCloseAnimDelegate;
			MainSprite = null;
		}

		public static void StaticInit()
		{
			// Make a material
			TemplateMaterial = new GameWork.Graphics.Material();
			TemplateMaterial.Effect = "SpriteBatcher.fx";
			TemplateMaterial.Technique = "TransparentTechnique";
			
			TemplateMaterial.SetTextureParameter( "SpriteTexture", "FX/Portal" );
			
			DistortionTemplateMaterial = new GameWork.Graphics.Material();
			DistortionTemplateMaterial.Effect = "PaperDistortion.fx";
			DistortionTemplateMaterial.Technique = "ReversedMaskFlipbookTechnique";
			
			DistortionTemplateMaterial.SetTextureParameter( "OverlayTexture", "PaperOverlay" );
			DistortionTemplateMaterial.SetTextureParameter( "MaskTexture", "FX/PaperTear01" );
			DistortionTemplateMaterial.SetTextureParameter( "WarpTexture", "FX/PaperCrinkle" );
			DistortionTemplateMaterial.SetFloatParameter( "BumpStrength", 0.5f );
			DistortionTemplateMaterial.SetFloatParameter( "WarpScale", 1f/256f );
			
			// The outer volume is a 4 by 8 rectangle and the inner one is 1 by 2, both centered on
			// the origin in the XY plane, with vertices listed counter-clockwise.
			Vector2 outerHalfExtents = new Vector2( 2f, 4f );

			
			Vector3[] outerVerts = new Vector3[4];
			outerVerts[0] = new Vector3( -outerHalfExtents.X, -outerHalfExtents.Y, 0f );
			outerVerts[1] = new Vector3(  outerHalfExtents.X, -outerHalfExtents.Y, 0f );
			outerVerts[2] = new Vector3(  outerHalfExtents.X,  outerHalfExtents.Y, 0f );
			outerVerts[3] = new Vector3( -outerHalfExtents.X,  outerHalfExtents.Y, 0f );
			
			OuterVolumeTemplate = new CollisionMesh( Matrix.Identity, outerVerts, false );
			
			
			Vector2 innerHalfExtents = new Vector2( 1f/2f, 1f );

			
			Vector3[] innerVerts = new Vector3[4];
			innerVerts[0] = new Vector3( -innerHalfExtents.X, -innerHalfExtents.Y, 0f );
			innerVerts[1] = new Vector3(  innerHalfExtents.X, -innerHalfExtents.Y, 0f );
			innerVerts[2] = new Vector3(  innerHalfExtents.X,  innerHalfExtents.Y, 0f );
			innerVerts[3] = new Vector3( -innerHalfExtents.X,  innerHalfExtents.Y, 0f );
			
			InnerVolumeTemplate = new CollisionMesh( Matrix.Identity, innerVerts, false );

			// These actions are static on SpriteVolume, so assigning them here sets them for all
			// sprite volumes, not only for portals.
			SpriteVolume.SetFrontLayerAction = new SetFighterLayerAction( 254, EActionStimulusEvent.BeginTouch );
			SpriteVolume.SetDefaultLayerAction = new SetFighterLayerAction( -1, EActionStimulusEvent.EndTouch );
		}
		
		private static float PageTearCloseAnim( GameWork.Graphics.Sprite2DAnimating sprite, GameWork.Graphics.Scene scene )
		{
			SetOverlayParameters( sprite, scene );
			// Maps progress to visibility in reverse: progress 0 gives 1, 0.25 gives 0.75 and 1
			// gives 0.
			return 1f - sprite.AnimationProgress;
		}
		
		public override void EntityBegin( Inversion2D.GameWorld world )
		{
			// The link is resolved before the base begins; the cast throws if the Guid names an
			// entity that is not a portal.
			LinkedPortal = (Portal)world.TheArena.GetEntity( LinkedPortalGuid );
					
			base.EntityBegin( world );
		}
		
		public override void LoadDependencies()
		{
			base.LoadDependencies();
			// After the base loads its dependencies, Sounds is replaced with a new AssetReference
			// built by its parameterless constructor.
			Sounds = new AssetReference<SoundLibrary>();
		}
		
		public override void Serialize( DiskSerializer serializer )
		{
			base.Serialize( serializer );
			
			// re-create distortion volumes when serialized load.
			if ( null != InnerVolume )
			{
				// When volumes already exist, both are torn down without a world, which needs
				// bAllowWorldlessDestroy. They are then rebuilt so their actions pick up the
				// fields just read, such as TargetPositioning. OuterVolume is taken to exist
				// whenever InnerVolume does.
				InnerVolume.bAllowWorldlessDestroy = true;
				InnerVolume.Destroy( null );
				InnerVolume = null;
				
				OuterVolume.bAllowWorldlessDestroy = true;
				OuterVolume.Destroy( null );
				OuterVolume = null;
				
				CreateVolumes();
			}
		}
		
		public override void PostLoad()
		{
			base.PostLoad();
			
			// Set after base.PostLoad; both stop methods hand this delegate to their sprites.
			TearCloseAnimDelegate = PageTearCloseAnim;
		}
	}
}
