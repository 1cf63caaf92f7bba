/*
 * Builds a fighter's look from serialized asset data and applies it to a Fighter. Apply first
 * prepares the skeleton. When ModelName is blank it then sets up a flipbook sprite; otherwise it
 * loads a skinned model, sets up its materials, colour replacements and texture swaps, and
 * attaches body-part sprites to named bones. It finishes by setting the model transform, the
 * animator and the colour. LoadDependencies streams the models, textures and animations that Apply
 * and the selection screen later read, and PostLoad makes sure SpriteSet is never null. The
 * name-to-animation lookup is filled lazily, once, by InitAnims. StickmanFighterVisualProperties
 * supplies the concrete animator type and factory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameWork;
using GameWork.Animation;
using GameWork.Graphics;
using GameWork.Serialization;
using GameWork.Streaming;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Inversion2D
{
	public class FighterVisualProperties : GameAsset, IDiskSerializable
	{
		[DiskSerializable]
		public string ModelName;
		[DiskSerializable]
		public string DamageModelName;
		[DiskSerializable]
		public Vector3 ModelOffset;
		[DiskSerializable]
		public float ModelScale = 1.0f;

		[DiskSerializable]
		public FighterSpriteSet SpriteSet;
		[DiskSerializable]
		public bool ApplyColorToCharacter = false;

		[DiskSerializable]
		public ShaderReplacementColors ModelReplacementColors;
		[DiskSerializable]
		public ShaderReplacementColors SelectionImageReplacementColors;
		[DiskSerializable]
		public CharacterScorePuckDef Puck;

		[DiskSerializable]
		public string CharacterSelectionImage;
		[DiskSerializable]
		public string CharacterSelectionImage2;
		[DiskSerializable]
		public string CharacterSelectionEffect;
		[DiskSerializable]
		public string CharacterSelectionTechnique;

		[DiskSerializable]
		public TextureSwapDesc[] TextureSwaps;

		[DiskSerializable]
		public AnimationEntry[] Animations;
		/// <summary>
		/// Not serialized. InitAnims fills it from the valid entries of Animations and GetAnimation
		/// reads it, so it stays empty until a model or flipbook has been set up.
		/// </summary>
		public Dictionary<string, AnimationEntry> AnimationDictionary = new Dictionary<string, AnimationEntry>();

		[Transactable]
		[DiskSerializable]
		public float FootstepInterval = 0.1666f; // Time between footstep sounds
		[Transactable]
		[DiskSerializable]
		public float FootstepOffset = 0.0f;
		/// <summary>
		/// These deprecated descriptors are only touched in PostLoad, which resets them when legacy
		/// data has no SpriteSet.
		/// </summary>
		[DiskSerializable(bDeprecated=true)]
		protected BoneVisualDesc Head;
		[DiskSerializable(bDeprecated=true)]
		protected BoneVisualDesc Torso;
		[DiskSerializable(bDeprecated=true)]
		protected BoneVisualDesc LeftArm;
		[DiskSerializable(bDeprecated=true)]
		protected BoneVisualDesc RightArm;
		[DiskSerializable(bDeprecated=true)]
		protected BoneVisualDesc LeftLeg;
		[DiskSerializable(bDeprecated=true)]
		protected BoneVisualDesc RightLeg;

		[DiskSerializable]
		public bool WideStance = true;
		[DiskSerializable]
		public bool ShowMeleeWeapon = true;
		[DiskSerializable]
		public bool FlipJump = true;
		[DiskSerializable]
		public Color Color = Color.White;

		[DiskSerializable]
		public bool DarkenGibs = true;

		[DiskSerializable]
		public Vector2 ProjectileCarryOffset = new Vector2( -0.5f, 0.0f );		// Where to position projectile held particles

		[DiskSerializable]
		public float ProjectileCarryBounceMagnitude = 0.05f; // Particles bounce around the projectile proportional to the fighter's physical size, this value can control how intense that effect is
		[DiskSerializable]
		public float ProjectileCarryBounceSpeed = 20;  // Speed at which particles bounce, this just flips between -1/0/1 so sine isn't necessary to find a good range

		/// <summary>
		/// CreateAnimatorIfNeeded keeps a fighter's existing animator only if that animator is of
		/// this type.
		/// </summary>
		public readonly Type AnimatorType;

		public FighterVisualProperties(Type animatorType)
		{
			this.AnimatorType = animatorType;
		}

		/// <summary>
		/// Leaves AnimatorType unset, so this base type never matches an existing animator for
		/// reuse.
		/// </summary>
		protected FighterVisualProperties()
			: base()
		{
		}

		public override void ClearReferences()
		{
		}

		/// <summary>
		/// The base returns null, so unless a subclass overrides this, Apply leaves the fighter
		/// with no animator when the existing one is not reused.
		/// </summary>
		public virtual FighterAnimator CreateAnimator(Fighter fighter)
		{
			return null;
		}

		private FighterAnimator CreateAnimatorIfNeeded(Fighter fighter)
		{
			// Reusing a matching animator lets Apply run again on the same fighter without
			// replacing its animation state.
			if (null != fighter.Animator && TypeHelpers.IsA(fighter.Animator, this.AnimatorType))
			{
				return fighter.Animator;
			}
			return CreateAnimator(fighter);
		}

		/// <summary>
		/// The skeleton is set up first because both branches below hide it. The flipbook branch is
		/// taken when ModelName is null, empty or whitespace. The transform applies translation
		/// before scale in XNA's row-vector order, so the offset is scaled too: ModelOffset (1,0,0)
		/// with ModelScale 2 puts the model origin at (2,0,0).
		/// </summary>
		public virtual void Apply(Fighter fighter)
		{
			SetupFighterSkeleton(fighter);

			if (UsesFlipbookAnimations() == true)
			{
				SetupFighterFlipbookSprite(fighter);
				fighter.Skeleton.bVisible = false;
			}
			else if (!string.IsNullOrEmpty(ModelName))
			{
				SetupFighterModel(fighter);

				fighter.Skeleton.bVisible = false;

				// Only reached on the model path, so flipbook fighters get no bone sprites.
				AttachSpritesToModel(fighter);
			}

			fighter.ModelRelativeTransform = Matrix.CreateTranslation(ModelOffset) * Matrix.CreateScale(ModelScale);
			fighter.Animator = CreateAnimatorIfNeeded(fighter);

			fighter.bApplyColor = ApplyColorToCharacter;
			fighter.Color = Color;
		}

		private void SetupFighterSkeleton(Fighter fighter)
		{
			// The skeleton is created only once; later calls just reapply visuals from this
			// object.
			if (null == fighter.Skeleton)
			{
				fighter.CreateSkeleton();
			}
			fighter.Skeleton.ApplyVisuals(this);
		}

		private void SetupFighterModel(Fighter fighter)
		{
			// Builds the animation lookup before the model is assigned.
			InitAnims();

			Model model = ContentStreamer.GetContent<Model>(ModelName, EContentType.Model);

			if (null == fighter.RenderModel)
			{
				fighter.CreateModel(model);
			}
			else
			{
				fighter.SetModel(model);	// since models are shared objects, this is cheaper than creating one each time
			}

			SkinnedModelControlProxy skin = fighter.RenderModel;
			skin.UpdateBones();

			// Materials is indexed in step with Meshes; a null slot gets a new material. Every
			// mesh is forced onto the same skinned effect and colour-replacement technique.
			for (int m = 0; m < skin.Model.Meshes.Count; ++m)
			{
				if (null == skin.Materials[m])
				{
					// regenerate a material
					skin.Materials[m] = new GameWork.Graphics.Material();
				}

				Material mat = skin.Materials[m];

				mat.Effect = "SkinnedModel.fx";
				mat.Technique = "TransparentColorReplacementTechnique";

				ModelMesh mesh = skin.Model.Meshes[m];

				for (int m2 = 0; m2 < mesh.MeshParts.Count; ++m2)
				{
					ModelMeshPart part = mesh.MeshParts[m2];
					// Runs for each part, writing into the one material shared by the whole mesh.
					ApplyColorReplacements( mat, ref ModelReplacementColors );
					ApplyTextures(mat, part);
				}
			}
		}

		private void AttachSpritesToModel(Fighter fighter)
		{
			// PostLoad normally guarantees a SpriteSet, so this only guards objects that never
			// went through loading.
			if (SpriteSet == null)
			{
				return;
			}

			// Each body-part sprite is pinned to a fixed skeleton bone by name, so the model must
			// contain bones with exactly these names.
			AttachSpriteToBone(fighter, SpriteSet.Head, "Neck_01");
			AttachSpriteToBone(fighter, SpriteSet.Torso, "Pelvis_01");
			AttachSpriteToBone(fighter, SpriteSet.LeftArm, "L_Shoulder_01");
			AttachSpriteToBone(fighter, SpriteSet.RightArm, "R_Shoulder_01");
			AttachSpriteToBone(fighter, SpriteSet.LeftLeg, "L_Leg_01");
			AttachSpriteToBone(fighter, SpriteSet.RightLeg, "R_Leg_01");
		}

		private void AttachSpriteToBone(Fighter fighter, FighterSpriteDef sprite, string boneName)
		{
			// A part whose texture name is null, empty or whitespace gets no attachment.
			if (string.IsNullOrWhiteSpace(sprite.TextureName))
			{
				return;
			}

			// Ignore object attachments that have already been attached
			if (fighter.Attachments != null)
			{
				// A SpriteObject already on this bone with the same texture name is kept as is, so
				// calling Apply again does not stack duplicate sprites.
				for (int attachmentIndex = 0; attachmentIndex < fighter.Attachments.Count; attachmentIndex++)
				{
					if (fighter.Attachments[attachmentIndex].BoneName == boneName)
					{
						SpriteObject spriteObject = fighter.Attachments[attachmentIndex].Attached as SpriteObject;
						if (spriteObject != null)
						{
							if (spriteObject.Sprite != null && spriteObject.Sprite.TextureName.Equals(sprite.TextureName))
							{
								return;
							}
						}
					}
				}
			}

			var world = fighter.World;

			var attachment = new SpriteObject();
			// Size is the normalized size times fighter height; for example 0.5 with height 2
			// gives a square of (1,1).
			attachment.Size = new Vector2(sprite.NormalizedSpriteSize * fighter.PhysicalSize.Y);
			attachment.Sprite = (GameSprite)fighter.Scene.SpawnAnimatingSprite();
			attachment.Sprite.TextureName = sprite.TextureName;
			attachment.Sprite.bLooping = true;
			// A rate of 0 holds the sprite on one frame even though it loops.
			attachment.Sprite.AnimationRate = 0;
			attachment.Sprite.Color = ApplyColorToCharacter ? Color : Color.White;
			attachment.bCollide = false;
			attachment.Sprite.RenderPasses = RenderCamera.ERenderPass.Collision | RenderCamera.ERenderPass.PostProcess;
			// Drawn one layer above the fighter itself.
			attachment.Sprite.Layer = fighter.GetRenderLayer() + 1;
			attachment.Activate(world);
			attachment.Sprite.bVisible = false; // Default all to invisible. Gibbing handles some visibility logic.
			// The normalized centre is scaled per axis by the fighter's size: centre (0.1,0.4) on
			// size (1,2) offsets by (0.1,0.8) from the bone.
			Vector2 offset = sprite.NormalizedSpriteCenter * fighter.PhysicalSize;
			var transform = Matrix.CreateTranslation(offset.X, offset.Y, 0);
			// Attach to Fighter so we can track these attached objects and clean them up later
			fighter.AttachObject(attachment, transform, boneName);
		}

		private void SetupFighterFlipbookSprite(Fighter fighter)
		{
			InitAnims();

			fighter.CreateFlipbookSprite();
		}

		/// <summary>
		/// The part's Tag is cast to string[] and its first element is taken as the original
		/// texture name. A swap sets both Texture and SpriteTexture by name; without one,
		/// SpriteTexture takes the texture baked into the part's own skinned or basic effect, and
		/// is left untouched if neither has one.
		/// </summary>
		private void ApplyTextures(Material mat, ModelMeshPart part)
		{
			// Does the model part's tag which has the original texture name specify a replacement?
			string replacementTexture = null;
			if (null != part.Tag)
			{
				string[] tags = (string[])part.Tag;
				replacementTexture = FindReplacementTexture(tags[0]);
			}

			if (replacementTexture != null)
			{
				mat.SetTextureParameter("Texture", replacementTexture);
				mat.SetTextureParameter("SpriteTexture", replacementTexture);
			}
			else
			{
				Texture2D texture = null;
				SkinnedEffect skinFX = part.Effect as SkinnedEffect;
				if (null != skinFX)
				{
					texture = skinFX.Texture;
				}
				BasicEffect basicFX = part.Effect as BasicEffect;
				if (null != basicFX)
				{
					texture = basicFX.Texture;
				}
				if (null != texture)
				{
					mat.SetTextureParameter("SpriteTexture", texture);
				}
			}
		}

		/// <summary>
		/// Sends each of the five colour pairs through ReplaceColor under matching numbered
		/// parameter names.
		/// </summary>
		public static void ApplyColorReplacements( Material mat, ref ShaderReplacementColors replacements )
		{
			ReplaceColor( mat, replacements.ColorToReplace1, replacements.ReplacementColor1, "ColorToReplace1", "ReplacementColor1" );
			ReplaceColor( mat, replacements.ColorToReplace2, replacements.ReplacementColor2, "ColorToReplace2", "ReplacementColor2" );
			ReplaceColor( mat, replacements.ColorToReplace3, replacements.ReplacementColor3, "ColorToReplace3", "ReplacementColor3" );
			ReplaceColor( mat, replacements.ColorToReplace4, replacements.ReplacementColor4, "ColorToReplace4", "ReplacementColor4" );
			ReplaceColor( mat, replacements.ColorToReplace5, replacements.ReplacementColor5, "ColorToReplace5", "ReplacementColor5" );
		}

		/// <summary>
		/// Writes default Color values into all five pairs, overwriting anything set by
		/// ApplyColorReplacements.
		/// </summary>
		public static void ClearColorReplacements( Material mat )
		{
			ReplaceColor( mat, new Color(), new Color(), "ColorToReplace1", "ReplacementColor1" );
			ReplaceColor( mat, new Color(), new Color(), "ColorToReplace2", "ReplacementColor2" );
			ReplaceColor( mat, new Color(), new Color(), "ColorToReplace3", "ReplacementColor3" );
			ReplaceColor( mat, new Color(), new Color(), "ColorToReplace4", "ReplacementColor4" );
			ReplaceColor( mat, new Color(), new Color(), "ColorToReplace5", "ReplacementColor5" );
		}


		/// <summary>
		/// Both colours are converted from RGBA vectors to HSV before being stored under the given
		/// parameter names.
		/// </summary>
		public static void ReplaceColor( Material mat, Color toReplace, Color ModelReplacementColor, string toReplaceParamName, string replacementParamName )
		{
			mat.SetVectorParameter( toReplaceParamName, GraphicsHelpers.RGB2HSV( toReplace.ToVector4() ) );
			mat.SetVectorParameter( replacementParamName, GraphicsHelpers.RGB2HSV( ModelReplacementColor.ToVector4() ) );
		}

		/// <summary>
		/// Linear, case-sensitive search; returns null when there are no swaps or no match.
		/// </summary>
		private string FindReplacementTexture(string original)
		{
			if (TextureSwaps != null)
			{
				for (int i = 0; i < TextureSwaps.Length; ++i)
				{
					if (original.Equals(TextureSwaps[i].Original))
					{
						return TextureSwaps[i].Replacement;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Falls back to the sprite batcher effect and colour-replacement technique when none is
		/// authored. SpriteTexture2 is only set for a non-blank second image, so a value already on
		/// the material is otherwise left in place.
		/// </summary>
		public void SetupCharacterSelectionImageMaterial( Material characterMaterial )
		{
			ApplyColorReplacements( characterMaterial, ref SelectionImageReplacementColors );
			string realSelectionEffect = CharacterSelectionEffect ?? "SpriteBatcher.fx";
			string realSelectionTechnique = CharacterSelectionTechnique ?? "TransparentColorReplacementTechnique";

			characterMaterial.Effect = realSelectionEffect;
			characterMaterial.Technique = realSelectionTechnique;

			string selectionImage2 = CharacterSelectionImage2;
			if ( !string.IsNullOrWhiteSpace(selectionImage2))
			{
				characterMaterial.SetTextureParameter("SpriteTexture2", selectionImage2);
			}
		}

		/// <summary>
		/// Returns null for unknown names, including every name before InitAnims has run.
		/// </summary>
		public AnimationEntry GetAnimation(string name)
		{
			if (AnimationDictionary.ContainsKey(name) == false)
				return null;

			return AnimationDictionary[name];
		}

		#region IDiskSerializable
		public void PreSave()
		{
		}
		public void PostSave()
		{
		}
		#endregion

		/// <summary>
		/// Everything is requested at priority 0. Replacement texture names are passed through
		/// without a null check, unlike the selection and sprite textures below.
		/// </summary>
		public void LoadDependencies()
		{
			// Stream in the model as it is important
			if ( !string.IsNullOrEmpty(ModelName) )
			{
				ContentStreamer.LoadContent(ModelName, EContentType.Model, 0);
			}

			// Stream in the model as it is important
			if (!string.IsNullOrEmpty(DamageModelName))
			{
				ContentStreamer.LoadContent(DamageModelName, EContentType.Model, 0);
			}

			// Load up all replacement swap textures
			if (TextureSwaps != null)
			{
				for (int i = 0; i < TextureSwaps.Length; ++i)
				{
					string newTex = TextureSwaps[i].Replacement;
					ContentStreamer.LoadContent(newTex, EContentType.Texture, 0);
				}
			}

			// Stream in images and their optional alternates needed for the character selection
			ConditionalLoadTexture(CharacterSelectionImage);
			ConditionalLoadTexture(CharacterSelectionImage2);

			// Stream in the sprite assets
			if (null != SpriteSet)
			{
				ConditionalLoadTexture(SpriteSet.Head.TextureName);
				ConditionalLoadTexture(SpriteSet.Torso.TextureName);
				ConditionalLoadTexture(SpriteSet.LeftArm.TextureName);
				ConditionalLoadTexture(SpriteSet.RightArm.TextureName);
				ConditionalLoadTexture(SpriteSet.LeftLeg.TextureName);
				ConditionalLoadTexture(SpriteSet.RightLeg.TextureName);

				ConditionalLoadTexture(SpriteSet.Gib_Head.TextureName);
				ConditionalLoadTexture(SpriteSet.Gib_Torso.TextureName);
				ConditionalLoadTexture(SpriteSet.MeleeWeapon.TextureName);
			}

			// Only loads animation data; the lookup is built later by InitAnims.
			LoadAnims();
		}

		/// <summary>
		/// Legacy data without a SpriteSet gets an empty set and fresh bone descriptors. A melee
		/// weapon centre equal to (0,0) is always rewritten to (-0.3,0), so an authored exact zero
		/// cannot survive loading.
		/// </summary>
		public void PostLoad()
		{
			if (null == SpriteSet)
			{
				// First, reset the set over the boneVisualDesc making up all the guys (this init's them all)
				SpriteSet = new FighterSpriteSet();

				// clear out the BoneVisualDescs
				Head = new BoneVisualDesc();
				Torso = new BoneVisualDesc();
				LeftArm = new BoneVisualDesc();
				RightArm = new BoneVisualDesc();
				LeftLeg = new BoneVisualDesc();
				RightLeg = new BoneVisualDesc();
			}

			if (default(Vector2) == SpriteSet.MeleeWeapon.NormalizedSpriteCenter)
			{
				// This is for legacy content, which did not apply this normalized value correctly before
				SpriteSet.MeleeWeapon.NormalizedSpriteCenter = new Vector2(-0.3f, 0);
			}
		}

		public void Serialize(DiskSerializer serializer)
		{
		}

		private void LoadAnims()
		{
			if (Animations == null)
			{
				return;
			}

			for (int i = 0; i < Animations.Length; ++i)
			{
				Animations[i].LoadAnim();
			}
		}

		/// <summary>
		/// Blank ModelName means sprite flipbook; any other value means skinned model.
		/// </summary>
		public bool UsesFlipbookAnimations()
		{
			return string.IsNullOrWhiteSpace(ModelName);
		}

		/// <summary>
		/// Runs at most once per object while the dictionary is non-empty. Invalid entries are
		/// skipped, so if none is valid the loop repeats on every call. Two valid entries with the
		/// same Name make Dictionary.Add throw.
		/// </summary>
		private void InitAnims()
		{
			if (Animations == null)
			{
				return;
			}
			if (AnimationDictionary.Count > 0)
			{
				return;
			}
			for (int i = 0; i < Animations.Length; ++i)
			{
				Animations[i].InitAnim();
				if (Animations[i].IsValid() == true)
				{
					AnimationDictionary.Add(Animations[i].Name, Animations[i]);
				}
			}
		}

		/// <summary>
		/// Skips null and empty names, but a whitespace-only name is still requested.
		/// </summary>
		protected static void ConditionalLoadTexture(string textureName)
		{
			if (textureName != null && textureName.Length != 0)
				ContentStreamer.LoadContent(textureName, EContentType.Texture, 0);
		}
	}

	/// <summary>
	/// Ties the stickman animator type to its factory, so Apply reuses a fighter's existing
	/// StickmanFighterAnimator instead of creating a new one.
	/// </summary>
	public class StickmanFighterVisualProperties : FighterVisualProperties
	{
		public StickmanFighterVisualProperties()
			: base(typeof(StickmanFighterAnimator))
		{
		}

		public override FighterAnimator CreateAnimator(Fighter fighter)
		{
			return new StickmanFighterAnimator(this, fighter);
		}
	}
}
