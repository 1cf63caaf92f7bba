/*
 * Builds, in code rather than from archetype items, an arena selection page. The page holds a
 * preview image with a frame, the book title, the level name (which launches the game), a
 * description, a book quote, and, outside campaigns, bot-count and mutator buttons. Each Update
 * reads the owner's current arena selection and refreshes these texts, picks a locked, default or
 * streamed preview texture, and sizes the frame. HandleInputEvent turns shoulder and next/previous
 * inputs into book or arena changes, depending on the library layout, and opens the newly chosen
 * book. Focus changes set LibraryScene.BookPage.bRenderingDoublePages, which other screens read to
 * choose their layout.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.UI;
using System.IO;
using Inversion2D.GameLaunching;
using Inversion2D.MainLoop;
using GameWork;
using GameWork.Localization;
using GameWork.Input;
using GameWork.Streaming;

namespace Inversion2D.UI
{
	public class UILevelPreviewScreen : UIBotCountScreen
	{
		/// <summary>
		/// Shown when an arena names no preview and while its streamed texture is still loading.
		/// </summary>
		protected const string DefaultPreviewImage = "UI/Arenas/DefaultArenaPreview";
		private const string LockedArenaImage = "UI/LockIcon";

		/// <summary>
		/// A single-entry cache, so the same preview name reuses one combined path on every frame
		/// instead of rebuilding it.
		/// </summary>
		private string CachedPreviewImageFilename = null;
		private string CachedPreviewImagePath = null;

		protected string PreviewImagesDirectory;
		protected UISpriteLabel LevelPreviewImage;
		protected UISpriteLabel LevelPreviewFrameImage;
		protected UITextLabel BookNameLabel;
		protected UITextButton LevelNameButton;
		protected UITextLabel LevelDescLabel;
		protected UITextLabel QuoteLabel;
		protected UITextButton ChooseOptionsButton;

		/// <summary>
		/// After a book-change input is handled, further book changes are ignored for this many
		/// seconds. Update counts the timer down.
		/// </summary>
		protected float BookSelectCooldownDuration = 0.2f;
		protected float BookSelectCooldownTimer = 0;
		/// <summary>
		/// Compared by Filename to detect a new selection, so the quote is chosen once per change
		/// rather than every frame.
		/// </summary>
		protected ArenaDesc LastSelectedArena;

		/// <summary>
		/// With double pages, the preview column is centred at x 0.75 on the right page and has
		/// half the screen width available.
		/// </summary>
		protected bool bDoublePages = true;

		public UILevelPreviewScreen(UILevelPreviewScreenArchetype arch, UserInterface owner)
			: base(arch, owner)
		{
			PreviewImagesDirectory = System.IO.Path.Combine("UI", "Arenas");

			Logger.Assert(arch.Items == null || arch.Items.Length == 0
				, "UILevelPreviewScreen is populated programmatically and should not have any items specified in XML", false);

			float leftScreenX = bDoublePages ? 0.75f : 0.5f;
			float availableHalfWidth = bDoublePages ? 0.5f : 1;
			UISpriteLabelDesc itemDesc = new UISpriteLabelDesc();
			{
				itemDesc.Name = "Arena Preview";
				itemDesc.Texture = DefaultPreviewImage;
				itemDesc.Location = new Vector2(leftScreenX, 0.45f);
				// With double pages the width is 0.75 × 0.5 = 0.375.
				itemDesc.Width = 0.75f * availableHalfWidth;
				itemDesc.Height = 0;
				itemDesc.Layer = 16;
				itemDesc.SelectedColor = Color.White;
				itemDesc.UnselectedColor = Color.White;
			}
			LevelPreviewImage = (UISpriteLabel)itemDesc.CreateItem(this);
			AddItem(LevelPreviewImage);

			InversionUserInterface inversionOwner = (InversionUserInterface)Owner;
			var libraryType = inversionOwner.LibraryScene.LibrarySceneType;
			var book = inversionOwner.LibraryScene.GetCurrentBook();
			Vector2 res = inversionOwner.GetRenderResolution();
			UISpriteLabelDesc frameDesc = new UISpriteLabelDesc();
			{
				frameDesc.Name = "Arena Preview Frame";
				// A book without its own frame texture falls back to the black texture.
				frameDesc.Texture = book.PreviewFrameTextureName ?? "FX/black.png";
				frameDesc.Location = itemDesc.Location;
				// Zero size here. Update calls SetSize each frame to make the frame 1.14 times the
				// preview.
				frameDesc.Width = 0;
				frameDesc.Height = 0;
				// The frame's layer is one higher than the preview image's layer.
				frameDesc.Layer = itemDesc.Layer + 1;
				frameDesc.SelectedColor = Color.White;
				frameDesc.UnselectedColor = Color.White;
			}
			LevelPreviewFrameImage = (UISpriteLabel)frameDesc.CreateItem(this);
			AddItem(LevelPreviewFrameImage);

			LevelNameButton = AddTextButton("LevelName", "level name", "LaunchGame", null, null);
			// The unselected colour is reused as the selected colour, so the button shows no
			// highlight until Update finds the library idle.
			LevelNameButton.SelectedColor = LevelNameButton.UnselectedColor;
			LevelNameButton.UnselectedTextHeight = 0.05f;
			LevelNameButton.SelectedTextHeight = 0.06f;
			LevelNameButton.bAutoLocation = false;
			LevelNameButton.SetPosition(new Vector2(leftScreenX, 0.6f));

			LevelDescLabel = AddTextLabel("LevelDescription", "level description", null);
			LevelDescLabel.UnselectedColor = Color.DarkGray;
			LevelDescLabel.UnselectedTextHeight = 0.03f;
			LevelDescLabel.bAutoLocation = false;
			LevelDescLabel.SetPosition(new Vector2(leftScreenX, 0.65f));

			BookNameLabel = AddTextLabel("BookName", "book name", null);
			BookNameLabel.SetPosition(new Vector2(leftScreenX, 0.15f));
			BookNameLabel.bAutoLocation = false;
			BookNameLabel.UnselectedColor = new Color(150, 0, 0);
			BookNameLabel.UnselectedTextHeight = 0.035f;

			QuoteLabel = AddTextLabel("BookQuote", "This is an example book quote. It should span multiple lines. Benny, Benny Benny Spaghetti. Monkeyzblittenkartoffelkleinenmunchphfragilicious", null);
			QuoteLabel.bAutoLocation = false;
			QuoteLabel.MultiLineMaxWidth = 0.8f * availableHalfWidth;
			QuoteLabel.bForceWithinSafeArea = false;
			QuoteLabel.UnselectedTextHeight = 0.04f;
			QuoteLabel.SetPosition(new Vector2(0.25f, book.QuoteLocation));

			UIItemGroupDesc Group = new UIItemGroupDesc();
			Group.Location = new Vector2(0.75f, 0.75f);
			Group.ItemAlignment = GameWork.Graphics.EImageAlignment.TopCenter;
			Group.Name = "Buttons";
			Group.SelectedColor = SelectedColor;
			Group.UnselectedColor = UnselectedColor;
			// Forces the unselected colour fully opaque, whatever the screen's own alpha is.
			Group.UnselectedColor.A = 255;
			Group.SelectedTextHeight = 0.045f;
			Group.UnselectedTextHeight = 0.04f;
			UIItemGroup ButtonsGroup = new UIItemGroup(Group, this);


			GameLaunchParameters parms = InversionUserInterface.GetGameLaunchParameters();
			// Campaign launches get no bot-count or mutators buttons. The bot-count button is
			// added only for game types that support bots.
			if (!parms.bCampaign)
			{
				if (GameLaunchParameters.SupportsBots(parms.GameType))
				{
					AddBotCountButton(ButtonsGroup, true);
				}

				ChooseOptionsButton = (UITextButton)AddNamedItemToGroup("Mutators Button", ButtonsGroup);
				ChooseOptionsButton.SetActivationScreen("MutatorsScreen", null);
			}

			AddItem(ButtonsGroup);

			ComputeButtonLocations();

			SelectNextItem();
		}

		public override void PreGainedFocus()
		{
			base.PreGainedFocus();
			LibraryScene.BookPage.bRenderingDoublePages = true;
		}

		public override void PostGainedFocus()
		{
			base.PostGainedFocus();
		}

		public override void PreLostFocus()
		{
			base.PreLostFocus();
			LibraryScene.BookPage.bRenderingDoublePages = false;
		}

		public override void PostLostFocus()
		{
			base.PostLostFocus();
			((InversionUserInterface)Owner).StopSelectingArena();
		}

		public override Vector4 GetBorderZone()
		{
			return new Vector4(0.04f, 0.02f, 0.05f, 0.02f);
		}

		public override void Update(GameTime time)
		{
			base.Update(time);

			var InversionOwner = (InversionUserInterface)Owner;
			
			// The cooldown steps down by at most 0.1 s per frame, so a single long frame cannot
			// skip it. The 0.2 s duration therefore spans at least two frames.
			float realTime = (float)(time.ElapsedGameTime.Milliseconds / 1000.0);
			if (BookSelectCooldownTimer > 0)
			{
				BookSelectCooldownTimer -= Math.Min(realTime, 0.1f);
			}
			var arch = (GameLaunchParameters)UIDataStash.GetOrCreateData("GameLaunchParameters", typeof(GameLaunchParameters));

			ArenaDesc currentArena = InversionOwner.GetCurrentArenaSelection();
			// With no arena file selected, the labels and images keep whatever they last showed.
			if (currentArena.Filename == null)
			{
				return;
			}

			var book = InversionOwner.LibraryScene.GetCurrentBook();

			if (book.AnimStatus == LibraryScene.Book.EAnimStatus.Closed)
			{
				SelectItem(LevelNameButton);
			}

			float leftScreenX = bDoublePages ? 0.75f : 0.5f;
			BookNameLabel.Text = currentArena.BookName;
			float booknameY = book.TitleLocation;
			BookNameLabel.SetPosition(new Vector2(leftScreenX, booknameY));

			LevelDescLabel.Text = currentArena.Description;
			LevelNameButton.Text = currentArena.FriendlyName;
			string localizedLevelName = LocalizationDatabase.GetLocalizedString(LevelNameButton.Text);
			// Level names longer than 20 localized characters keep a 0.05 text height even when
			// selected, instead of growing to 0.06.
			if (localizedLevelName.Length > 20)
				LevelNameButton.SelectedTextHeight = LevelNameButton.UnselectedTextHeight = 0.05f;

			string previewImage = currentArena.PreviewImageName;

			// A locked arena takes priority and shows the lock icon. After that comes the default
			// image for a missing name, and only then the arena's own streamed texture.
			if (InversionOwner.IsArenaLocked(currentArena))
			{
				previewImage = LockedArenaImage;
			}
			else if (string.IsNullOrWhiteSpace(previewImage))
			{
				previewImage = DefaultPreviewImage;
			}
			else
			{
				previewImage = GetPreviewImagePath(previewImage);
				Texture2D tex = ContentStreamer.GetContent<Texture2D>(previewImage, EContentType.Texture, false);
				// While the texture is not yet available, a load is requested only when the
				// streamer is idle and the default image is shown. Later frames check again until
				// the texture arrives.
				if (tex == null)
				{
					if (ContentStreamer.IsLoading() == false)
					{
						ContentStreamer.LoadContent(previewImage, EContentType.Texture, 0);
					}
					previewImage = DefaultPreviewImage;
				}
			}

			LevelPreviewImage.SetTextureName(previewImage);

			if (false == String.IsNullOrWhiteSpace(book.PreviewFrameTextureName))
			{
				LevelPreviewFrameImage.SetTextureName(book.PreviewFrameTextureName);
			}

			Vector2 resolution = InversionOwner.GetRenderResolution();
			Vector2 dim = LevelPreviewImage.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected) * 1.14f;
			LevelPreviewFrameImage.SetSize(dim);

			// The level name is highlighted only while the library scene is idle.
			if (InversionOwner.LibraryScene.IsIdle())
			{
				LevelNameButton.SelectedColor = SelectedColor;
			}
			else
			{
				LevelNameButton.SelectedColor = UnselectedColor;
			}

			if (currentArena.Filename != LastSelectedArena.Filename)
			{
				ChooseBookQuote(currentArena);

				LastSelectedArena = currentArena;
			}

			ComputeButtonLocations();
		}

		public virtual void OnMatchExited()
		{
		}

		/// <summary>
		/// Example: "Castle" becomes Path.Combine("UI/Arenas" directory, "Castle"). A repeated call
		/// with "Castle" returns the cached string.
		/// </summary>
		private string GetPreviewImagePath(string texName)
		{
			if (texName == CachedPreviewImageFilename)
				return CachedPreviewImagePath;

			CachedPreviewImageFilename = texName;
			CachedPreviewImagePath = System.IO.Path.Combine(PreviewImagesDirectory, texName);
			return CachedPreviewImagePath;
		}

		protected void ChooseBookQuote(ArenaDesc arena)
		{
			// Arenas with no book name clear the quote and leave its position and colours
			// unchanged.
			if (String.IsNullOrEmpty(arena.BookName))
			{
				QuoteLabel.Text = "";
				return;
			}

			var InversionOwner = (InversionUserInterface)Owner;
			var book = InversionOwner.LibraryScene.GetBook(arena.BookName);
			QuoteLabel.SetPosition(new Vector2(QuoteLabel.GetPosition().X, book.QuoteLocation));
			QuoteLabel.Text = arena.Quote;
			// A book whose quote colour is default(Color) uses the screen's unselected colour
			// instead. The book title always takes the same colour as the quote.
			QuoteLabel.UnselectedColor = book.QuoteColor != default(Color) ? book.QuoteColor : UnselectedColor;
			BookNameLabel.UnselectedColor = QuoteLabel.UnselectedColor;
		}

		public override bool HandleInputEvent(InputReceiverEvent e)
		{
			InversionUserInterface InversionOwner = (InversionUserInterface)Owner;
			var libraryType = InversionOwner.LibraryScene.LibrarySceneType;
			var book = InversionOwner.LibraryScene.GetCurrentBook();
			// The book counts as choosable when it is opening or open, or when an open is queued.
			// Otherwise navigation inputs go to switching books.
			bool bCanChooseMode = book.IsOpenOrOpening() || book.bOpenQueued;

			bool bLevelSpecialActionPressed = false;


			// Shoulder buttons always switch books, with no cooldown check.
			if (e.Name.Equals("RightShoulder"))
			{
				InversionOwner.SelectArenaFromNextBook();
				bLevelSpecialActionPressed = true;
			}
			else if (e.Name.Equals("LeftShoulder"))
			{
				InversionOwner.SelectArenaFromPreviousBook();
				bLevelSpecialActionPressed = true;
			}
			
			int bookCount = InversionOwner.LibraryScene.GetBookCount();


			// Any input arrives here while the book is not choosable. Once the cooldown has
			// expired, the timer restarts at its full duration even if the event matched no
			// action.
			if (bCanChooseMode == false || e.Name.Equals("SelectNext") || e.Name.Equals("SelectPrevious"))
			{
				if (BookSelectCooldownTimer <= 0.0f)
				{
					// Stacked books also map SelectNext/SelectPrevious to book changes. Circular
					// and pedestal layouts react only to NextValue/PreviousValue.
					if (LibraryScene.ELibrarySceneType.StackedBooks == libraryType)
					{
						if (e.Name.Equals("SelectNext") || e.Name.Equals("NextValue"))
						{
							InversionOwner.SelectArenaFromNextBook();
							bLevelSpecialActionPressed = true;
						}
						else if (e.Name.Equals("SelectPrevious") || e.Name.Equals("PreviousValue"))
						{
							InversionOwner.SelectArenaFromPreviousBook();
							bLevelSpecialActionPressed = true;
						}
					}
					else if (LibraryScene.ELibrarySceneType.Circular == libraryType)
					{
						if (e.Name.Equals("NextValue"))
						{
							InversionOwner.SelectArenaFromNextBook();
							bLevelSpecialActionPressed = true;
						}
						else if (e.Name.Equals("PreviousValue"))
						{
							InversionOwner.SelectArenaFromPreviousBook();
							bLevelSpecialActionPressed = true;
						}
					}
					else if (LibraryScene.ELibrarySceneType.PedestalsFlyOut == libraryType || LibraryScene.ELibrarySceneType.PedestalsPanning == libraryType)
					{
						var currentBookIndex = InversionOwner.LibraryScene.GetCurrentBookIndex();
						if (e.Name.Equals("NextValue"))
						{
							InversionOwner.SelectArenaFromNextBook();
							bLevelSpecialActionPressed = true;
						}
						else if (e.Name.Equals("PreviousValue"))
						{
							InversionOwner.SelectArenaFromPreviousBook();
							bLevelSpecialActionPressed = true;
						}
						else if (e.Name.Equals("SelectNext"))
						{

						}
						else if (e.Name.Equals("SelectPrevious"))
						{

						}
					}

					BookSelectCooldownTimer = BookSelectCooldownDuration;
				}
			}

			if (bLevelSpecialActionPressed)
			{
				// After a book change the new current book is opened, unless it is the main book
				// or the book was not choosable when the input arrived.
				if (bCanChooseMode)
				{
					book = InversionOwner.LibraryScene.GetCurrentBook();
					if (false == LibraryScene.IsMainBook(book))
					{
						InversionOwner.LibraryScene.OpenCurrentBook(LibraryScene.BookOpenSpeed);
					}
				}
			}

			LibraryScene.Book.EAnimStatus animState = InversionOwner.LibraryScene.GetCurrentBook().AnimStatus;
			// While the book is opening, the event is reported as handled and the base handler
			// never sees it.
			if (LibraryScene.Book.EAnimStatus.Opening == animState)
			{
				return true;
			}

			bool bAdvanceTutorial = bLevelSpecialActionPressed;
			IUISelectableItem selectedItem = GetSelectedItem();
			bool bIsSelectingBotCountButton = AIBotCountContainer.AIBotCountButton != null && selectedItem == AIBotCountContainer.AIBotCountButton;
			bool bIsSelectingBotDifficultyButton = AIBotCountContainer.AIBotDifficultyButton != null && selectedItem == AIBotCountContainer.AIBotDifficultyButton;
			// When a bot button is selected, NextValue/PreviousValue are not used to change
			// arenas. Arena changes also need the current book to be fully open.
			if (false == bIsSelectingBotCountButton && false == bIsSelectingBotDifficultyButton)
			{
				if (e.Name.Equals("NextValue") && InversionOwner.LibraryScene.IsCurrentBookFullyOpen())
				{
					InversionOwner.SelectNextArena();
					bAdvanceTutorial = true;
				}
				else if (e.Name.Equals("PreviousValue") && InversionOwner.LibraryScene.IsCurrentBookFullyOpen())
				{
					InversionOwner.SelectPreviousArena();
					bAdvanceTutorial = true;
				}
			}

			if (e.Name.Equals("ScreenSpecialAction"))
			{
				InversionOwner.SelectRandomArena();
				bAdvanceTutorial = true;
			}

			// Any book or arena change moves selection back to the level name button, so
			// confirming launches the newly chosen arena.
			if (bAdvanceTutorial)
			{
				SelectItem(LevelNameButton);
			}

			return base.HandleInputEvent(e);
		}
	}
}
