/*
 * Shows a two-column options screen for random free-play game modes. Labels are right-aligned on
 * the left and enum selector buttons left-aligned on the right. The rows are built by reflection
 * from every field of the options object that carries EditableAttribute, and team-related fields
 * are hidden outside team games. Pressing Activate writes each button's choice back into its field
 * as EYesNo. The Confirm button stores the options on the user interface and moves on to character
 * selection. The menu is built once, on first focus, and Update keeps both columns scaled alike.
 */
using System;
using System.Reflection;




using GameWork;
using GameWork.Callbacks;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.UI;

using Inversion2D.GameLaunching;
using Inversion2D.ThreadMessages;

using static Inversion2D.UI.LibraryScene;

using Microsoft.Xna.Framework;


namespace Inversion2D.UI
{
    public class UIRandomGameModesOptionsScreen : UILabeledButtonsScreen
    {
	    public UIRandomGameModesOptionsScreen(UIRandomGameModesOptionsScreenArchetype arch, UserInterface owner) : base(arch, owner) 
	    {
	    }

	    /// <summary>
	    /// Creates both item groups, then a blank label and the Confirm button. It then adds one
	    /// label and one enum button per editable field, and only at the end adds the groups to the
	    /// screen.
	    /// </summary>
	    void PopulateMenu()
	    {
		    UIItemGroupDesc LabelsGroupDesc = new UIItemGroupDesc()
		    {
			    Location = new Vector2(0.44f, 0.15f),
			    ItemAlignment = EImageAlignment.TopRight,
			    Name = "Labels",
                UnselectedColor = new Color(200, 200, 255),

			    SelectedTextHeight = SelectedTextHeight,
			    UnselectedTextHeight = UnselectedTextHeight,
		    };
    		
		    // PreGainedFocus prevents a second build by calling this only while LabelsGroup is
		    // still null.
		    Logger.Assert(null == LabelsGroup, "Labels group created more than once!");
		    LabelsGroup = new UIItemGroup(LabelsGroupDesc, this);

		    UIItemGroupDesc ButtonsGroupDesc = new UIItemGroupDesc()
		    {
			    Location = new Vector2(0.53f, 0.15f),
			    ItemAlignment = EImageAlignment.TopLeft,
			    Name = "Buttons",
                SelectedColor = SelectedColor,
                UnselectedColor = UnselectedColor,

			    SelectedTextHeight = SelectedTextHeight,
			    UnselectedTextHeight = UnselectedTextHeight,
		    };

		    Logger.Assert(null == ButtonsGroup, "Buttons group created more than once!");
		    ButtonsGroup = new UIItemGroup(ButtonsGroupDesc, this);

		    // The blank label pairs with the Confirm button, so both groups hold the same number
		    // of items.
		    AddTextLabel("", "", LabelsGroup);

            ConfirmButton = AddTextButton("Confirm", "Confirm", null, null, ButtonsGroup);
            ConfirmButton.SetActivationCallback(OnChangesConfirmed);

            // Default
            InversionUserInterface gameUI = (InversionUserInterface)Owner;

            // Starts from the options already stored on the user interface, and uses a
            // default-constructed options object only when none are stored yet.
            OptionsData = gameUI.GetRandomFreePlayOptions();

            if (OptionsData == null)
            {
                OptionsData = new InversionUserInterface.RandomGameModesOptions();
            }

            // Team-ness comes from the current launch parameters' game type and decides which
            // fields are shown below.
            bool bIsTeamGame = GameLaunchParameters.IsTeamGameType(InversionUserInterface.GetGameLaunchParameters().GameType);

            // add entries
            Type type = OptionsData.GetType();
            foreach (FieldInfo field in type.GetFields())
            {
                if (Attribute.GetCustomAttribute(field, typeof(EditableAttribute)) != null)
                {
                    // In a non-team game any field whose name contains "Quill" or "Team" is
                    // skipped, so a field named TeamScoring, for example, never gets a row.
                    if (!bIsTeamGame && field.Name.Contains("Quill"))
                    {
                        continue;
                    }

                    if (!bIsTeamGame && field.Name.Contains("Team"))
                    {
                        continue;
                    }

                    OptionItem option = new OptionItem();
                    option.Field = field;

                    string labelText = field.Name;
                    EditableAttribute desc = (EditableAttribute)Attribute.GetCustomAttribute(field, typeof(EditableAttribute));

                    // The friendly name replaces the raw field name only when it is non-blank.
                    if (desc != null && !string.IsNullOrWhiteSpace(desc.FriendlyName))
                    {
                        labelText = desc.FriendlyName;
                    }


                    option.Label = AddTextLabel(field.Name + "Label", labelText, LabelsGroup);
                    // The enum button is bound to this field on OptionsData; its selection is
                    // copied back into the field when Activate is handled.
                    option.Button = AddEnumButton(field, OptionsData, ButtonsGroup);
                    OptionItems.Add(option);
                }
            }

            AddItem(LabelsGroup);
            AddItem(ButtonsGroup);
        }

        public override void PreGainedFocus()
        {
            base.PreGainedFocus();

            // This forces the background render to use fullscreen art
            BookPage.bRenderingDoublePages = true;

            // LabelsGroup doubles as the built-once marker for PopulateMenu.
            if (LabelsGroup == null)
            {
                PopulateMenu();
            }

            ComputeButtonLocations();
        }

        public override void PostGainedFocus()
        {
            base.PostGainedFocus();

            // Places Confirm directly beneath the buttons group by offsetting the group's position
            // by its measured height.
            Vector2 confirm_location = ButtonsGroup.GetPosition();
            Vector2 buttons_size = ButtonsGroup.GetSizeOnScreen(UIRenderableItem.ESelectionForce.UseActualValue);

            Vector2 confirm_button_location = confirm_location + new Vector2(0, buttons_size.Y);
            ConfirmButton.SetPosition(confirm_button_location);

            // Starts with the first item of the buttons group selected; Confirm was the first item
            // added to that group.
            SelectItem((IUISelectableItem)ButtonsGroup.GetItem(0));

            // Cannot do in PreGainedFocus, because UIItemGroup.ComputeProperties isn't reset until after this
            ComputeButtonLocations();
        }

        public override void PreLostFocus()
        {
            base.PreLostFocus();

            // This forces the background render to stop using fullscreen art
            BookPage.bRenderingDoublePages = false;
        }

        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            bool ret = base.HandleInputEvent(e);

            // Selector index 0 becomes EYesNo.No and any other index becomes Yes. Every editable
            // field must therefore be of type EYesNo, or FieldInfo.SetValue rejects the value.
            if ("Activate".Equals(e.Name))
            {
                foreach (OptionItem option in OptionItems)
                {
                    UIEnumSelectorButton option_button = (UIEnumSelectorButton)option.Button;
                    EYesNo value = option_button.CurrentValueIndex == 0 ? EYesNo.No : EYesNo.Yes;
                    option.Field.SetValue(OptionsData, value);
                }
            }

            return ret;
        }

        public override void Update(GameTime time)
        {
            base.Update(time);

            // Both columns follow the smaller of the two shrink factors; for example, labels at
            // 0.9 and buttons at 0.8 force the labels to 0.8, so the rows stay aligned.
            float minShrink = Math.Min(LabelsGroup.CurrentShrinkFactor, ButtonsGroup.CurrentShrinkFactor);

            if (minShrink < LabelsGroup.CurrentShrinkFactor)
            {
                LabelsGroup.ForcedShrinkFactor = minShrink;
            }

            if (minShrink < ButtonsGroup.CurrentShrinkFactor)
            {
                ButtonsGroup.ForcedShrinkFactor = minShrink;
            }
        }

        /// <summary>
        /// Activation callback for Confirm: stores OptionsData on the user interface, then pushes
        /// the character select screen with no arguments.
        /// </summary>
        void OnChangesConfirmed(UIScreen screen, PlayerIndex player)
        {
            // Jump into gameplay
            InversionUserInterface gameUI = (InversionUserInterface)Owner;

            gameUI.SetRandomFreePlayOptions(OptionsData);
            gameUI.PushScreen("CharacterSelectScreen", /* Arguments */ null);
        }

        /// <summary>
        /// Null until PopulateMenu fills it from the user interface or with defaults.
        /// </summary>
        private InversionUserInterface.RandomGameModesOptions OptionsData = null;

        private DynamicArray<OptionItem> OptionItems = new DynamicArray<OptionItem>(10);
        private UITextButton ConfirmButton;
    }
}
