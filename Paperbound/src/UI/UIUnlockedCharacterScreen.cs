/*
 * Shows a campaign reward page with the unlocked character's selection image and a yellow message,
 * and decides what the book does when the page is dismissed. PreGainedFocus saves the owner's
 * ScreenPopAction and overrides it from campaign progress; PostLostFocus restores it, so the
 * override lasts only while this screen has focus. SetInstantiationData must run before
 * PostGainedFocus and HandleInputEvent, because both read InstData directly. The image and label
 * are built on the first focus and repositioned on each later one.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using GameWork;
using GameWork.UI;
using GameWork.Graphics;
using GameWork.Input;

namespace Inversion2D.UI {
	public class UIUnlockedCharacterScreen : UIScreen {
		private InstantiationData InstData;


		private UISpriteLabel CharacterImage;
		private Material CharacterMaterial;
		private UITextLabel UnlockMessage;

		private InversionUserInterface.EPageAction PreviousPopAction;


		/// <summary>
		/// Passed in as an object through SetInstantiationData; bEndOfCampaign decides whether
		/// Activate leads to the credits or back to the book.
		/// </summary>
		public class InstantiationData {
			public AssetReference<CharacterDefinition> CharDef;
			public bool bEndOfCampaign;
		}


		/**
		 * Constructor.
		 */
		public UIUnlockedCharacterScreen( UIUnlockedCharacterScreenArchetype arch, UserInterface owner ) : base( arch, owner ) {}


		/**
		 * Stores the instantiation data for the screen
		 */
		public override void SetInstantiationData( object data ) {
			InstData = (InstantiationData) data;
		}


		public override void PreGainedFocus() {
			base.PreGainedFocus();
			InversionUserInterface UserInterface = (InversionUserInterface) Owner;
			PreviousPopAction = UserInterface.ScreenPopAction;

			// setup a page-turn action
			CampaignMetagame Metagame = ((InversionUserInterface)Owner).GetMetagame() as CampaignMetagame;
			// The pop action changes only for a campaign metagame while the library book is
			// visible; otherwise the saved action stays in force.
			if ( Metagame != null ) {
				if ( UserInterface.LibraryScene.IsVisible() ) {
					if ( Metagame.Data.IsComplete() ) {
						UserInterface.ScreenPopAction = InversionUserInterface.EPageAction.CloseBook;
					} else {
						CampaignChallenge CurChallenge = Metagame.Data.GetCurrentChallenge();

						// if the current and previous challenges are in different books, just close the book... otherwise flip to the next page...
						if ( !StringHelpers.AreStringsEqualIgnoreCase( CurChallenge.Arena.BookName, Metagame.Data.Challenges[Math.Max( 0, Metagame.Data.ChallengeIndex - 1 )].Arena.BookName, int.MaxValue ) ) {
							UserInterface.ScreenPopAction = InversionUserInterface.EPageAction.CloseBook;
						} else {
							UserInterface.ScreenPopAction = InversionUserInterface.EPageAction.FlipNext;

							// Selects the next challenge's arena so the flipped page shows it.
							UserInterface.SelectArena( CurChallenge.Arena, CurChallenge.LaunchParams.GameType );
						}
					}
				}
			}
		}

		public override void PreLostFocus() {
			base.PreLostFocus();
		}
		
		public override void PostLostFocus() {
			base.PostLostFocus();
			InversionUserInterface UserInterface = (InversionUserInterface) Owner;
			UserInterface.ScreenPopAction = PreviousPopAction;
		}

		public override void PostGainedFocus() {
			base.PostGainedFocus();
			
			AssetReference<FighterVisualProperties> Visuals = InstData.CharDef.Asset.Visuals;

			// setup the character image, using a gigantic sprite button setup.
			if ( CharacterImage == null ) {
				UISpriteLabelDesc desc = new UISpriteLabelDesc();
				desc.Texture = Visuals.Asset.CharacterSelectionImage;
				desc.Width = 0.65f;
				desc.SelectedColor = Color.White;
				desc.UnselectedColor = Color.White;
				CharacterImage = new UISpriteLabel( desc, this );
				AddItem( CharacterImage );
			}

			// place the character
			CharacterImage.bAutoLocation = false;
			CharacterImage.SetPosition( new Vector2( 0.5f, 0.575f ) );

			// setup the material for the character's image
			if ( CharacterMaterial == null ) {
				CharacterMaterial = new Material();
			}
			Visuals.Asset.SetupCharacterSelectionImageMaterial( CharacterMaterial );
			CharacterImage.SetMaterial( CharacterMaterial );
			
			// setup the unlock message
			if ( UnlockMessage == null ) {
				UnlockMessage = AddTextLabel( "UnlockMessage", "You have unlocked a new character!", null );
			}
			UnlockMessage.bAutoLocation = false;
			UnlockMessage.SetPosition( new Vector2( 0.5f, 0.15f ) );
			UnlockMessage.Proxy.Justification = EImageAlignment.Center;
			UnlockMessage.UnselectedColor = Color.Yellow;
			UnlockMessage.MultiLineMaxWidth = 0.8f;
		}

		public override bool HandleInputEvent( InputReceiverEvent e ) {
			if ( e.Name.Equals( "Activate" ) ) {
				// At the end of the campaign the credits screen is pushed instead of popping, so
				// the stored pop action is not used here.
				if ( InstData.bEndOfCampaign ) {
					Owner.PushScreen( "CreditsScreen", true );
				} else {
					Owner.PopScreen();
				}
				return true;
			} else if ( e.Name.Equals( "PopScreen" ) ) {
				return true;
			} else {
				return base.HandleInputEvent( e );
			}
		}
	}
}
