/*
 * Builds one options screen (Video, Audio, Input or Miscellaneous, chosen by the archetype's
 * ScreenType) as two row-aligned columns: text labels on the left and value selectors on the
 * right, with a Confirm button always last. Video and audio values are written into
 * EngineGlobalSettings every frame from Update, and the language selector is applied as soon as it
 * changes, so edits take effect while the screen is open. The constructor snapshots the graphics,
 * audio and input settings; PreLostFocus restores those snapshots unless ConfirmOptions has set
 * bChangesConfirmed first. ConfirmOptions also applies fullscreen, resolution, controller image
 * and reflection-bound input fields, then asks the Simulation thread to save. StaticInit must run
 * before any Video screen is built, because it registers the button callbacks and fills the static
 * resolution table.
 */
namespace Inversion2D.UI
{
	using System.Reflection;
	using System.ComponentModel;
	using System;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Input;
	using Microsoft.Xna.Framework.Graphics;
	using GameWork;
	using GameWork.UI;
	using GameWork.Types;

	////////////////////////////////////////////////////////////////////////////////
	// UIOptionsScreen

	public class UIOptionsScreen : UILabeledButtonsScreen
	{
		////////////////////////////////////////////////////////////////////////////////
		// Private Members

		GameGraphicsSettings OldGraphicsSettings;
		/// <summary>
		/// Copies of the settings taken when the screen is constructed; PreLostFocus puts them back
		/// when leaving without confirming, undoing the live edits made by Update and UpdateLayout.
		/// </summary>
		AudioConfig OldAudioSettings;
		InputConfig OldInputConfig;
		/// <summary>
		/// Set only by ConfirmOptions; decides in PreLostFocus whether the live edits are kept or
		/// reverted.
		/// </summary>
		bool bChangesConfirmed;
		UIOptionsScreenArchetype OptionsArchetype;
		/// <summary>
		/// Holds only the option items made by AddButtonsFromReflection, which happens on the Input
		/// screen, so ConfirmOptions can write their values back to their target objects.
		/// </summary>
		DynamicArray<UIScreen.OptionItem> Options = new DynamicArray<UIScreen.OptionItem>(10);

		/// <summary>
		/// Each selector is created only by the constructor block for its own screen type and stays
		/// null otherwise, so every method that reads one is gated by the same ScreenType check.
		/// </summary>
		private UIFloatValueSelectButton GammaSelector;
		private UIFloatValueSelectButton BackgroundSaturationSelector;
		private UIEnumSelectorButton ParticleCountSelector;
		private UIEnumSelectorButton ShowHUDSelector;
		private UIEnumSelectorButton ShowGlowsSelector;
		private UIIntegerValueSelectButton AudioVolumeSelector;
		private UIIntegerValueSelectButton MusicVolumeSelector;
		private UIIntegerValueSelectButton SoundFXVolumeSelector;
		private UIEnumSelectorButton ControllerImageSelector;
		private UIMultiValueSelectItem<string> ScreenResolutionSelector;
		private UIEnumSelectorButton FullscreenSelector;
		private UIIntegerValueSelectButton TitleSafeZoneSelector;
		private UITextLabel ScreenResolutionRestartReminder;
		private UIEnumSelectorButton LanguageButton;
		/// <summary>
		/// Static and shared by all instances; filled by InitSupportedResolutions from StaticInit,
		/// and its order is the index order of the resolution selector.
		/// </summary>
		private static DynamicArray<SupportedResolution> SupportedResolutions;

		/// <summary>
		/// Pairs the display name shown by the resolution selector with its pixel size;
		/// ConfirmOptions maps the chosen name back to a size by matching Name exactly.
		/// </summary>
		private struct SupportedResolution
		{
			public string Name; 
			public int Width;
			public int Height;
			public SupportedResolution(string name, int width, int height) { Name = name; Width = width; Height = height; }
		}

		////////////////////////////////////////////////////////////////////////////////
		// Constructor

		public UIOptionsScreen(UIOptionsScreenArchetype arch, UserInterface owner)
			: base(arch, owner)
		{
			OptionsArchetype = arch;
			// The Duplicate calls pass false for the argument labelled bDeep; the results are kept
			// untouched until PreLostFocus needs them.
			OldGraphicsSettings = (GameGraphicsSettings)Duplicator.Duplicate(EngineGlobalSettings.GraphicsSettings, /*bDeep=*/false, false);
			OldAudioSettings = (AudioConfig)Duplicator.Duplicate(EngineGlobalSettings.AudioSettings, /*bDeep=*/false, false);
			OldInputConfig = (InputConfig)Duplicator.Duplicate(EngineGlobalSettings.InputSettings, /*bDeep=*/false, false);

			LabelsGroup = GetGroup("OptionsLabelsGroup");
			ButtonsGroup = GetGroup("OptionsButtonsGroup");

			// Both columns and the screen must start at the same text height so that after the 0.8
			// scale below they still match row for row; for example, a height of 0.05 becomes 0.04
			// everywhere.
			Logger.Assert(LabelsGroup.UnselectedTextHeight == ButtonsGroup.UnselectedTextHeight, "Text groups size mismatch");
			Logger.Assert(this.UnselectedTextHeight == ButtonsGroup.UnselectedTextHeight, "Text size mismatch");
			const float shrinkRatio = 0.8f; 
			this.SelectedTextHeight *= shrinkRatio;
			this.UnselectedTextHeight *= shrinkRatio;
			LabelsGroup.SelectedTextHeight *= shrinkRatio;
			LabelsGroup.UnselectedTextHeight *= shrinkRatio;
			ButtonsGroup.SelectedTextHeight *= shrinkRatio;
			ButtonsGroup.UnselectedTextHeight *= shrinkRatio;

			Vector4 borderZone = GetBorderZone();
			Vector2 labelsPos = LabelsGroup.GetPosition();
			labelsPos.Y = borderZone.Y;
			Vector2 buttonsPos = ButtonsGroup.GetPosition();

			/// Video Tab
			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				// Every label added to LabelsGroup is paired with exactly one item added to
				// ButtonsGroup in the same order, which keeps each label on the row of its
				// control.
				this.AddTextLabel("Resolution", null, LabelsGroup);
				UIMultiValueSelectDesc<string> screenResolutionDesc = new UIMultiValueSelectDesc<string>();
				screenResolutionDesc.Name = "Resolution: ";
				screenResolutionDesc.SelectedColor = SelectedColor;
				screenResolutionDesc.UnselectedColor = UnselectedColor;
				screenResolutionDesc.SelectedTextHeight = SelectedTextHeight;
				screenResolutionDesc.UnselectedTextHeight = UnselectedTextHeight;

				DynamicArray<string> resolutionNames = new DynamicArray<string>();
				// Names are copied in table order, so selector index i always stands for
				// SupportedResolutions[i].
				for (int resNameIndex = 0; resNameIndex < SupportedResolutions.Count; ++resNameIndex)
				{
					resolutionNames.Add(SupportedResolutions[resNameIndex].Name);
				}
				resolutionNames.Trim();
				screenResolutionDesc.Items = resolutionNames.Data;
				ScreenResolutionSelector = new UIMultiValueSelectItem<string>(screenResolutionDesc, this);

				GameGraphicsSettings graphicsSettings = (GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings;
				int targetWidth = graphicsSettings.ScreenWidth;
				int targetHeight = graphicsSettings.ScreenHeight;
				// Index 0 is the fallback when the current size matches no entry; for example,
				// 1280x720 selects index 2, while a size that is not in the table stays on the
				// first entry, "Desktop Default".
				ScreenResolutionSelector.SetCurrentIndex(0);
				for (int resolutionIndex = 0; resolutionIndex < SupportedResolutions.Count; ++resolutionIndex)
				{
					if (targetWidth == SupportedResolutions[resolutionIndex].Width && targetHeight == SupportedResolutions[resolutionIndex].Height)
					{
						ScreenResolutionSelector.SetCurrentIndex(resolutionIndex);
						break;
					}
				}

				ButtonsGroup.AddItem(ScreenResolutionSelector);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				this.AddTextLabel("Fullscreen", null, LabelsGroup);
				UIEnumSelectorButtonDesc fullscreenDesc = new UIEnumSelectorButtonDesc();
				fullscreenDesc.Enum = "EYesNo";
				fullscreenDesc.Name = fullscreenDesc.Enum;
				fullscreenDesc.SelectedColor = SelectedColor;
				fullscreenDesc.UnselectedColor = UnselectedColor;
				fullscreenDesc.SelectedTextHeight = SelectedTextHeight;
				fullscreenDesc.UnselectedTextHeight = UnselectedTextHeight;
				FullscreenSelector = new UIEnumSelectorButton(fullscreenDesc, this);
				// EYesNo is stored as an int, with 1 for true and 0 for false; ConfirmOptions
				// reads it back with a != 0 test, so the two mappings must agree.
				FullscreenSelector.SetValue(EngineGlobalSettings.GraphicsSettings.FullScreen ? 1 : 0);
				ButtonsGroup.AddItem(FullscreenSelector);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				FieldInfo gammaFieldInfo = typeof(GraphicsConfig).GetField("Gamma");
				this.AddTextLabel("Gamma", null, LabelsGroup);
				// The float button is bound through reflection to the Gamma field of the live
				// settings object; RealtimeUpdateGraphics reads its CurrentValue back every frame.
				GammaSelector = AddFloatButton(gammaFieldInfo, EngineGlobalSettings.GraphicsSettings, ButtonsGroup, 0.1f, 1, false);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				FieldInfo backgroundSaturationFieldInfo = typeof(GameGraphicsSettings).GetField("BackgroundSaturation");
				this.AddTextLabel("Background Color Saturation", null, LabelsGroup);
				BackgroundSaturationSelector = AddFloatButton(backgroundSaturationFieldInfo, (GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings, ButtonsGroup, 0.1f, 1, false);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				this.AddTextLabel("Dust Particles", null, LabelsGroup);
				UIEnumSelectorButtonDesc dustParticleDesc = new UIEnumSelectorButtonDesc();
				dustParticleDesc.Enum = "EDustParticleQuantity";
				dustParticleDesc.Name = dustParticleDesc.Enum;
				dustParticleDesc.SelectedColor = SelectedColor;
				dustParticleDesc.UnselectedColor = UnselectedColor;
				dustParticleDesc.SelectedTextHeight = SelectedTextHeight;
				dustParticleDesc.UnselectedTextHeight = UnselectedTextHeight;
				this.ParticleCountSelector = new UIEnumSelectorButton(dustParticleDesc, this);
				// DustParticleCount is passed straight to the enum selector as its value, and
				// RealtimeUpdateGraphics writes GetValue() straight back, so no conversion happens
				// either way.
				this.ParticleCountSelector.SetValue(((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).DustParticleCount);
				ButtonsGroup.AddItem(ParticleCountSelector);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				this.AddTextLabel("Safe Zone", null, LabelsGroup); 
				FieldInfo titleSafeZoneFieldInfo = typeof(GameGraphicsSettings).GetField("TitleSafeZonePercentage");
				// Bound by reflection to TitleSafeZonePercentage; RealtimeUpdateGraphics copies
				// the selector's CurrentValue into that field every frame.
				this.TitleSafeZoneSelector = AddIntButton(titleSafeZoneFieldInfo, (GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings, ButtonsGroup, false);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				this.AddTextLabel("Show HUD", null, LabelsGroup);
				UIEnumSelectorButtonDesc showHUDSelectorDesc = new UIEnumSelectorButtonDesc();
				showHUDSelectorDesc.Enum = "EYesNo";
				showHUDSelectorDesc.Name = showHUDSelectorDesc.Enum;
				showHUDSelectorDesc.SelectedColor = SelectedColor;
				showHUDSelectorDesc.UnselectedColor = UnselectedColor;
				showHUDSelectorDesc.SelectedTextHeight = SelectedTextHeight;
				showHUDSelectorDesc.UnselectedTextHeight = UnselectedTextHeight;
				this.ShowHUDSelector = new UIEnumSelectorButton(showHUDSelectorDesc, this);
				this.ShowHUDSelector.SetValue(EngineGlobalSettings.GraphicsSettings.bShowHUD ? 1 : 0);
				ButtonsGroup.AddItem(ShowHUDSelector);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				this.AddTextLabel("Show Glow Trails", null, LabelsGroup);
				UIEnumSelectorButtonDesc showGlowsSelectorDesc = new UIEnumSelectorButtonDesc();
				showGlowsSelectorDesc.Enum = "EYesNo";
				showGlowsSelectorDesc.Name = showGlowsSelectorDesc.Enum;
				showGlowsSelectorDesc.SelectedColor = SelectedColor;
				showGlowsSelectorDesc.UnselectedColor = UnselectedColor;
				showGlowsSelectorDesc.SelectedTextHeight = SelectedTextHeight;
				showGlowsSelectorDesc.UnselectedTextHeight = UnselectedTextHeight;
				this.ShowGlowsSelector = new UIEnumSelectorButton(showGlowsSelectorDesc, this);
				this.ShowGlowsSelector.SetValue(((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).ShowGlows ? 1 : 0);
				ButtonsGroup.AddItem(ShowGlowsSelector);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				this.AddTextLabel("Controller Image", null, LabelsGroup);
				UIEnumSelectorButtonDesc controllerImageDesc = new UIEnumSelectorButtonDesc();
				controllerImageDesc.Enum = "EControllerImageType";
				controllerImageDesc.Name = controllerImageDesc.Enum;
				controllerImageDesc.SelectedColor = SelectedColor;
				controllerImageDesc.UnselectedColor = UnselectedColor;
				controllerImageDesc.SelectedTextHeight = SelectedTextHeight;
				controllerImageDesc.UnselectedTextHeight = UnselectedTextHeight;
				this.ControllerImageSelector = new UIEnumSelectorButton(controllerImageDesc, this);
				// The enum is cast to int for the selector; ConfirmOptions casts it back and
				// applies it only when it differs, because changing it also calls
				// UpdateControllerImageType.
				this.ControllerImageSelector.SetValue((int)((GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings).ControllerImageType);
				ButtonsGroup.AddItem(ControllerImageSelector);
			}

			/// Audio Tab
			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Audio)
			{
				this.AddTextLabel("Master Volume", null, LabelsGroup);
				UIIntegerValueSelectDesc volumeOptionDesc = new UIIntegerValueSelectDesc();
				volumeOptionDesc.Name = "Audio Volume";
				volumeOptionDesc.MinimumValue = 0;
				volumeOptionDesc.MaximumValue = 10;
				volumeOptionDesc.SelectedColor = SelectedColor;
				volumeOptionDesc.UnselectedColor = UnselectedColor;
				volumeOptionDesc.SelectedTextHeight = SelectedTextHeight;
				volumeOptionDesc.UnselectedTextHeight = UnselectedTextHeight;
				AudioVolumeSelector = new UIIntegerValueSelectButton(volumeOptionDesc, this);
				// Volumes are stored as floats and shown as whole steps from 0 to 10; for example,
				// 0.73 becomes Round(7.3) = 7. The clamp keeps any stored value outside 0..1
				// within the selector's range.
				AudioVolumeSelector.SetValue(MiscMath.Clamp(((int)Math.Round(EngineGlobalSettings.AudioSettings.AudioVolume * 10.0f)), /*min=*/0,/*max=*/10));
				ButtonsGroup.AddItem(AudioVolumeSelector);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Audio)
			{
				this.AddTextLabel("Music Volume", null, LabelsGroup);
				UIIntegerValueSelectDesc volumeOptionDesc = new UIIntegerValueSelectDesc();
				volumeOptionDesc.Name = "Music Volume";
				volumeOptionDesc.MinimumValue = 0;
				volumeOptionDesc.MaximumValue = 10;
				volumeOptionDesc.SelectedColor = SelectedColor;
				volumeOptionDesc.UnselectedColor = UnselectedColor;
				volumeOptionDesc.SelectedTextHeight = SelectedTextHeight;
				volumeOptionDesc.UnselectedTextHeight = UnselectedTextHeight;
				MusicVolumeSelector = new UIIntegerValueSelectButton(volumeOptionDesc, this);
				MusicVolumeSelector.SetValue(MiscMath.Clamp(((int)Math.Round(EngineGlobalSettings.AudioSettings.MusicVolume * 10.0f)), /*min=*/0,/*max=*/10));
				ButtonsGroup.AddItem(MusicVolumeSelector);
			}

			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Audio)
			{
				this.AddTextLabel("Sound FX Volume", null, LabelsGroup); 
				UIIntegerValueSelectDesc volumeOptionDesc = new UIIntegerValueSelectDesc();
				volumeOptionDesc.Name = "SoundFX Volume";
				volumeOptionDesc.MinimumValue = 0;
				volumeOptionDesc.MaximumValue = 10;
				volumeOptionDesc.SelectedColor = SelectedColor;
				volumeOptionDesc.UnselectedColor = UnselectedColor;
				volumeOptionDesc.SelectedTextHeight = SelectedTextHeight;
				volumeOptionDesc.UnselectedTextHeight = UnselectedTextHeight;
				SoundFXVolumeSelector = new UIIntegerValueSelectButton(volumeOptionDesc, this);
				SoundFXVolumeSelector.SetValue(MiscMath.Clamp(((int)Math.Round(EngineGlobalSettings.AudioSettings.SoundFXVolume * 10.0f)), /*min=*/0,/*max=*/10));
				ButtonsGroup.AddItem(SoundFXVolumeSelector);
			}

			/// Controls Tab
			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Input)
			{
				// The empty-string labels keep the label column in step with the two controls
				// buttons added to ButtonsGroup, so later reflection rows still line up.
				AddNamedItemToGroup("EmptyString", LabelsGroup);
				AddNamedItemToGroup("GamepadControlsButton", ButtonsGroup);
				AddNamedItemToGroup("EmptyString", LabelsGroup);
				AddNamedItemToGroup("KeyboardControlsButton", ButtonsGroup);

				// Every editable InputSettings field gets a label/button pair and is recorded in
				// Options; the Language selector is then found by its item name so UpdateLayout
				// can watch it.
				AddButtonsFromReflection(EngineGlobalSettings.InputSettings);
				LanguageButton = (UIEnumSelectorButton)GetItem("Language");
			}

			/// Misc
			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Miscellaneous)
			{
				// Only the Language field is exposed here, and it is not added to Options; its
				// value reaches InputSettings through UpdateLayout as soon as the selector
				// changes.
				OptionItem option = AddReflectionBasedButton(EngineGlobalSettings.InputSettings, EngineGlobalSettings.InputSettings.GetType().GetField("Language"), LabelsGroup, ButtonsGroup);
				LanguageButton = (UIEnumSelectorButton)option.Button;

				// Replays
				UITextButtonDesc viewReplaysButton = new UITextButtonDesc();
				viewReplaysButton.Text = "Replays";
				viewReplaysButton.SelectedColor = SelectedColor;
				viewReplaysButton.UnselectedColor = UnselectedColor;
				viewReplaysButton.SelectedTextHeight = SelectedTextHeight;
				viewReplaysButton.UnselectedTextHeight = UnselectedTextHeight;
				// The ActivationCallback string names the static method registered in StaticInit.
				viewReplaysButton.ActivationCallback = "OpenPlaybacksMenu";
				ButtonsGroup.AddItem(new UITextButton(viewReplaysButton, this));
			}

			// Confirm / cancel
			UITextButtonDesc confirmDesc = new UITextButtonDesc();
			// Added last on every screen type, so the Confirm button is always the final item of
			// ButtonsGroup; UpdateLayout depends on that when it places the Video reminder.
			confirmDesc.Text = "Confirm Changes";
			confirmDesc.Name = "ConfirmOptions";
			confirmDesc.SelectedColor = SelectedColor;
			confirmDesc.UnselectedColor = UnselectedColor;
			confirmDesc.SelectedTextHeight = SelectedTextHeight;
			confirmDesc.UnselectedTextHeight = UnselectedTextHeight;
			confirmDesc.ActivationCallback = "ConfirmOptions";
			ButtonsGroup.AddItem(new UITextButton(confirmDesc, this));

			int numItemsInGroup = Selectables.Count;
			// The first item is selected only when something is selectable, since SelectNextItem
			// would have nothing to land on in an empty screen.
			if (numItemsInGroup > 0)
			{
				SelectNextItem();
			}

			// Compute the locations, so the subsequent headings and info message can work off them
			ComputeButtonLocations();

			// The reminder goes on the screen itself rather than in ButtonsGroup, so the Confirm
			// button stays the last group item; its starting location is replaced each frame by
			// UpdateLayout, and layout is recomputed to include it.
			if (arch.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				UITextLabelDesc screenResolutionMessageDesc = new UITextLabelDesc();
				screenResolutionMessageDesc.Text = "Screen resolution change requires game restart";
				screenResolutionMessageDesc.Name = "ScreenResRestartReminder";
				screenResolutionMessageDesc.UnselectedColor = Color.White;
				screenResolutionMessageDesc.Location = new Vector2(0.50f, 0.90f);
				screenResolutionMessageDesc.UnselectedTextHeight = UnselectedTextHeight;
				ScreenResolutionRestartReminder = new UITextLabel(screenResolutionMessageDesc, this);
				ScreenResolutionRestartReminder.bForceWithinSafeArea = false;
				this.AddItem(ScreenResolutionRestartReminder);
				ComputeButtonLocations();
			}

			// Vertically centres both columns now so the first frame is placed correctly before
			// Animate takes over.
			RepositionColumns();
		}

		void AddButtonsFromReflection(object obj)
		{
			// Instance fields of every visibility are scanned, and only those carrying
			// EditableAttribute get a control, so adding that attribute to an InputConfig field is
			// enough to show it on the Input screen.
			FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
			foreach (FieldInfo fieldInfo in fields)
			{
				Attribute editable = Attribute.GetCustomAttribute(fieldInfo, typeof(EditableAttribute));
				if (editable != null)
				{
					Type elementType = fieldInfo.FieldType;
					OptionItem option = AddReflectionBasedButton(obj, fieldInfo, LabelsGroup, ButtonsGroup);
					Options.Add(option);
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		// Animate (UIRenderableItem interface)

		public override void Animate(GameTime time)
		{
			// Column heights can change from frame to frame (text rescaling, language switches),
			// so the columns are re-centred after every base animation step.
			base.Animate(time);
			this.RepositionColumns();
		}

		void RepositionColumns()
		{
			Vector4 borderZone = this.GetBorderZone();

			Vector2 labelsPos = this.LabelsGroup.GetPosition();
			// Centres the label column on 0.45 of the screen; for example, a column 0.30 tall gets
			// a top of 0.45 - 0.15 = 0.30. The buttons column copies this Y so rows stay level.
			labelsPos.Y = 0.45f - this.LabelsGroup.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected).Y * 0.5f;
			this.LabelsGroup.SetPosition(labelsPos);

			Vector2 buttonPos = this.ButtonsGroup.GetPosition();
			buttonPos.Y = labelsPos.Y;
			this.ButtonsGroup.SetPosition(buttonPos);
		}

		////////////////////////////////////////////////////////////////////////////////
		// Update (UIRenderableItem interface)

		public override void Update(GameTime time)
		{
			base.Update(time);
			// Layout and language run first, then the live settings copy for the current screen
			// type; the selectors read below exist only for that type.
			this.UpdateLayout();

			if (OptionsArchetype.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Audio)
			{
				this.UpdateVolumes();
			}

			if (OptionsArchetype.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				GameGraphicsSettings graphicsSettings = (GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings;
				this.RealtimeUpdateGraphics(graphicsSettings);
			}
		}

		void RealtimeUpdateGraphics(GameGraphicsSettings graphicsSettings)
		{
			// Values are rounded to one decimal so float steps do not pile up error; for example,
			// 1.26 becomes Round(12.6) / 10 = 1.3. Math.Round rounds halves to even, so 2.5
			// becomes 2.
			float gamma = GammaSelector.CurrentValue;
			gamma = (float)(Math.Round(gamma * 10.0f) / 10.0);
			graphicsSettings.Gamma = gamma;

			float backgroundColorSaturation = BackgroundSaturationSelector.CurrentValue;
			backgroundColorSaturation = (float)(Math.Round(backgroundColorSaturation * 10.0f) / 10.0f);
			graphicsSettings.BackgroundSaturation = backgroundColorSaturation;

			graphicsSettings.DustParticleCount = this.ParticleCountSelector.GetValue();
			// Written through the base GraphicsSettings reference, which is the same object passed
			// in as graphicsSettings by both callers.
			EngineGlobalSettings.GraphicsSettings.bShowHUD = !(this.ShowHUDSelector.GetValue() == 0);
			graphicsSettings.ShowGlows = !(this.ShowGlowsSelector.GetValue() == 0);

			graphicsSettings.TitleSafeZonePercentage = TitleSafeZoneSelector.CurrentValue;
		}

		void UpdateVolumes()
		{
			// Turns the 0..10 selector step back into a float; for example, 7 becomes 0.7.
			EngineGlobalSettings.AudioSettings.AudioVolume = (float)(AudioVolumeSelector.CurrentValue) / 10.0f;
			EngineGlobalSettings.AudioSettings.MusicVolume = (float)(MusicVolumeSelector.CurrentValue) / 10.0f;
			EngineGlobalSettings.AudioSettings.SoundFXVolume = (float)(SoundFXVolumeSelector.CurrentValue) / 10.0f;
		}

		void UpdateLayout()
		{
			// Runs every frame on every screen type; only the reminder placement is limited to
			// Video.
			this.TransformColumnsForBestUseOfScreenSpace();

			if (OptionsArchetype.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				// The last item is the Confirm button, and the reminder is placed 1.5 of its
				// selected height below the button's top.
				UIRenderableItem lastItem = ButtonsGroup.GetItem(ButtonsGroup.NumItems - /*ConfirmButton=*/1);
				Vector2 newReminderLocation = new Vector2(this.ScreenResolutionRestartReminder.GetPosition().X, lastItem.GetPosition().Y + (1.5f * lastItem.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected).Y));
				ScreenResolutionRestartReminder.SetPosition(newReminderLocation);

				Vector4 borderZone = GetBorderZone();
				// The reminder is shrunk to fit between the border zones with a 0.02 margin; for
				// example, with X = Z = 0.05 the limit is 0.88, and a message 1.1 wide has its
				// text height scaled by 0.8.
				float remainingWidthUnit = 1.0f - borderZone.X - borderZone.Z - 0.02f;
				Vector2 screenResolutionMessageWidth = ScreenResolutionRestartReminder.GetSizeOnScreen(UIRenderableItem.ESelectionForce.UseActualValue);
				if (screenResolutionMessageWidth.X > remainingWidthUnit)
				{
					ScreenResolutionRestartReminder.UnselectedTextHeight *= (remainingWidthUnit / screenResolutionMessageWidth.X);
				}
			}

			if (LanguageButton != null)
			{
				ELanguageID currentLanguageID = (ELanguageID)LanguageButton.GetValue();
				// ELanguageID.Default is not a real choice; when the selector lands on it, the value
				// is stepped forward to the next language.
				if (currentLanguageID == ELanguageID.Default)
				{
					++currentLanguageID;
					LanguageButton.SetValue((int)currentLanguageID);
				}

				// The settings are compared first so the enum refresh and the font message are
				// sent once per change rather than every frame.
				if (currentLanguageID != EngineGlobalSettings.InputSettings.Language)
				{
					EngineGlobalSettings.InputSettings.Language = currentLanguageID;
					GameWork.Localization.LocalizationDatabase.CurrentLanguage = currentLanguageID;
					RefreshEnums();

					// Asks the Simulation thread to pick a font for the newly selected language.
					GameWork.Threading.Messages.GenericMessage fontMessage = new GameWork.Threading.Messages.GenericMessage("ChooseDefaultFont", null, GameWork.Threading.EThreadID.UI, GameWork.Threading.EThreadID.Simulation);
					GameWork.Threading.ThreadMessageManager.GetManager().SendMessage(fontMessage);
				}
			}
		}

		void RefreshEnums()
		{
			RefreshEnums(this.LabelsGroup);
			RefreshEnums(this.ButtonsGroup);
		}

		/// <summary>
		/// Only direct items of the group are checked; each enum selector rebuilds its display text
		/// in the current language.
		/// </summary>
		void RefreshEnums(UIItemGroup group)
		{
			int numItems = group.NumItems;
			for (int itemIndex = 0; itemIndex < numItems; ++itemIndex)
			{
				UIRenderableItem item = group.GetItem(itemIndex);
				UIEnumSelectorButton enumButton = item as UIEnumSelectorButton;
				if (enumButton != null)
				{
					enumButton.UpdateDisplayString();
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		// Gaining / losing focus

		public override void PreGainedFocus()
		{
			base.PreGainedFocus();

			// Rendering to screen space
			LibraryScene.BookPage.bRenderingToScreenDimensions = true;
		}

		public override void PostGainedFocus()
		{
			base.PostGainedFocus();
			this.UpdateLayout();
			// Laying out and animating once with a tiny time step settles the positions before the
			// first frame is drawn.
			this.Animate(MiscMath.MinisculeGameTime);
		}

		public override void PreLostFocus()
		{
			base.PreLostFocus();

			// Rendering to screen space
			LibraryScene.BookPage.bRenderingToScreenDimensions = false;

			// Update and UpdateLayout have already changed the live settings, so leaving without
			// confirming must put the snapshots back.
			if (!bChangesConfirmed)
			{
				// Revert changes
				EngineGlobalSettings.GraphicsSettings = (GameGraphicsSettings)Duplicator.Duplicate(OldGraphicsSettings, /*bDeep=*/false, false);
				EngineGlobalSettings.AudioSettings = (AudioConfig)Duplicator.Duplicate(OldAudioSettings, /*bDeep=*/false, false);
				EngineGlobalSettings.InputSettings = (InputConfig)Duplicator.Duplicate(OldInputConfig, /*bDeep=*/false, false);

				// The language and font were switched live by UpdateLayout, so both are reset to
				// match the restored InputSettings.
				GameWork.Localization.LocalizationDatabase.CurrentLanguage = EngineGlobalSettings.InputSettings.Language;

				GameWork.Threading.Messages.GenericMessage fontMessage = new GameWork.Threading.Messages.GenericMessage("ChooseDefaultFont", null, GameWork.Threading.EThreadID.UI, GameWork.Threading.EThreadID.Simulation);
				GameWork.Threading.ThreadMessageManager.GetManager().SendMessage(fontMessage);
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		// Static Methods

		public static void StaticInit()
		{
			// These registrations let the ActivationCallback strings "ConfirmOptions" and
			// "OpenPlaybacksMenu" on this screen's buttons find their methods.
			GameWork.Callbacks.CallbackManager.GetManager().RegisterUICallback("UI", ConfirmOptions);
			GameWork.Callbacks.CallbackManager.GetManager().RegisterUICallback("UI", OpenPlaybacksMenu);

			// Resolutions
			InitSupportedResolutions();
		}

		/// <summary>
		/// Entry order sets the selector's index order, and index 0 (0x0) is the constructor's
		/// fallback choice.
		/// </summary>
		static void InitSupportedResolutions()
		{
			SupportedResolutions = new DynamicArray<SupportedResolution>();
			SupportedResolutions.Add(new SupportedResolution("Desktop Default", /*width=*/0, /*height=*/0));
			SupportedResolutions.Add(new SupportedResolution("1080p", 1920, 1080));
			SupportedResolutions.Add(new SupportedResolution("720p", 1280, 720));
			SupportedResolutions.Add(new SupportedResolution("540p", 960, 540));
			SupportedResolutions.Add(new SupportedResolution("1024 x 768", 1024, 768));
			SupportedResolutions.Add(new SupportedResolution("640 x 480", 640, 480));
		}

		/// <summary>
		/// Runs from the Confirm button. The screen and its owner are cast to their concrete types,
		/// so it only works with a UIOptionsScreen owned by an InversionUserInterface.
		/// </summary>
		public static void ConfirmOptions(UIScreen screen, PlayerIndex player)
		{
			UIOptionsScreen optionsScreen = (UIOptionsScreen)screen;
			InversionUserInterface ui = (InversionUserInterface)screen.Owner;

			if (optionsScreen.OptionsArchetype.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Video)
			{
				GameGraphicsSettings graphicsSettings = (GameGraphicsSettings)EngineGlobalSettings.GraphicsSettings;

				// The graphics values are copied once more so the settings match the selectors
				// exactly at the moment of confirmation.
				optionsScreen.RealtimeUpdateGraphics(graphicsSettings);

				EControllerImageType controllerImageType = (EControllerImageType)optionsScreen.ControllerImageSelector.GetValue();
				if (controllerImageType != graphicsSettings.ControllerImageType)
				{
					graphicsSettings.ControllerImageType = controllerImageType;
					ui.UpdateControllerImageType();
				}

				// Fullscreen, controller image and resolution are written only here, never live,
				// so they change only when the player confirms.
				graphicsSettings.FullScreen = !(optionsScreen.FullscreenSelector.GetValue() == 0);

				string resolutionName = optionsScreen.ScreenResolutionSelector.GetValue();
				// Finds the table entry whose name matches the selected item and copies its size;
				// if no name matches, the stored size stays as it was.
				for (int resolutionIndex = 0; resolutionIndex < SupportedResolutions.Count; ++resolutionIndex)
				{
					if (resolutionName.Equals(SupportedResolutions[resolutionIndex].Name))
					{
						int width = SupportedResolutions[resolutionIndex].Width;
						int height = SupportedResolutions[resolutionIndex].Height;
						if (width != graphicsSettings.ScreenWidth || height != graphicsSettings.ScreenHeight)
						{
							graphicsSettings.ScreenWidth = width;
							graphicsSettings.ScreenHeight = height;
						}
						break;
					}
				}
			}

			// Options has entries only on the Input screen; on other screen types an empty list is
			// passed.
			UIScreen.ApplyReflectiveButtonValuesToTargetObjects(optionsScreen.Options);

			GameWork.Localization.LocalizationDatabase.CurrentLanguage = EngineGlobalSettings.InputSettings.Language;

			if (optionsScreen.OptionsArchetype.ScreenType == UIOptionsScreenArchetype.OptionsScreenType.Audio)
			{
				optionsScreen.UpdateVolumes();
			}

			// Must be set before the screen loses focus, or PreLostFocus would restore the
			// snapshots and discard what was just confirmed.
			optionsScreen.bChangesConfirmed = true;

			// Saving is handed to the Simulation thread as a message, so this call returns without
			// waiting for the write.
			GameWork.Threading.Messages.GenericMessage configMessage = new GameWork.Threading.Messages.GenericMessage("SaveSettings", null, GameWork.Threading.EThreadID.UI, GameWork.Threading.EThreadID.Simulation);
			GameWork.Threading.ThreadMessageManager.GetManager().SendMessage(configMessage);

			screen.Owner.PopScreen();
		}

		/// <summary>
		/// Pushes the "PlaybacksScreen" archetype instance on top of this one. The options screen
		/// is not popped, so the new screen opens above it.
		/// </summary>
		public static void OpenPlaybacksMenu(UIScreen screen, PlayerIndex player)
		{
			// Find the desired archetype
			UIScreenArchetype arch = UIScreenArchetypesManager.GetManager().GetArchetype("PlaybacksScreen");

			// Create an instance
			UIScreen item = arch.CreateInstance(screen.Owner);

			// Add to the UI's screen list
			screen.Owner.PushScreen(item);
		}
	}
}
