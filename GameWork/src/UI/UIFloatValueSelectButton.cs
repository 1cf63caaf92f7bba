/*
 * Defines a text button that steps a float between a minimum and a maximum by a fixed increment
 * and shows the value as its text. UIFloatValueSelectDesc holds the serialized settings, and its
 * CreateItem builds the button from them. Input names step the value, and each change rebuilds one
 * reused StringBuilder that becomes the button text.
 */
using GameWork;
using GameWork.Input;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System;
using System.Text;

namespace GameWork.UI
{
    /// <summary>
    /// The defaults give a range from 0 to 1 in steps of 0.1, shown to one decimal place.
    /// </summary>
    [Serializable]
    public class UIFloatValueSelectDesc : UITextButtonDesc
    {
        public float MinimumValue = 0;
        public float MaximumValue = 1;
        public float Increment = 0.1f;
        public int DecimalPlaces = 1;
        public bool bShowName = false;

        public override UIRenderableItem CreateItem(UIScreen owner)
        {
            return new UIFloatValueSelectButton(this, owner);
        }
    }

    public class UIFloatValueSelectButton : UITextButton
    {
        public float MinimumValue;
        public float MaximumValue;
        public float Increment;
        public int DecimalPlaces;
        public bool bShowName;

        public float CurrentValue
        {
            get; protected set;
        }

        //==================================================
        // Implementation
        //==================================================
        private StringBuilder DisplayString = new StringBuilder(100);

        public UIFloatValueSelectButton(UIFloatValueSelectDesc desc, UIScreen owner)
            : base(desc, owner)
        {
            MinimumValue = desc.MinimumValue;
            MaximumValue = desc.MaximumValue;
            Increment = desc.Increment;
            DecimalPlaces = desc.DecimalPlaces;
            bShowName = desc.bShowName;
            // Starts at 0 without clamping to the range; only SetValue clamps.
            CurrentValue = 0.0f;

            UpdateDisplayString();
        }

        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            bool bProccessedEvents = false;

            if (e.Name != null)
            {
                switch (e.Name)
                {
                    // Activate and NextValue both step forward; true tells the caller the event
                    // was consumed, and unknown names return false.
                    case "Activate":
                    case "NextValue":
                        SelectNext();
                        Activate(e.Player);
                        bProccessedEvents = true;
                        break;

                    case "PreviousValue":
                        SelectPrevious();
                        Activate(e.Player);
                        bProccessedEvents = true;
                        break;
                }
            }

            return bProccessedEvents;
        }

        //==================================================
        // Getter/setters
        //==================================================
        public void SetValue(float val)
        {
            // Example: range 0..1, SetValue(1.7) stores 1.0 and SetValue(-2) stores 0.0.
            CurrentValue = MiscMath.Clamp(val, MinimumValue, MaximumValue);
            UpdateDisplayString();
        }

        public void SelectNext()
        {
            // Stops at the end rather than wrapping: with max 1 and increment 0.1, 0.95 becomes
            // min(1.05, 1) = 1.0, and later calls leave it there.
            if (CurrentValue < MaximumValue)
            {
                CurrentValue = Math.Min(CurrentValue + Increment, MaximumValue);
            }
            UpdateDisplayString();
        }

        public void SelectPrevious()
        {
            if (CurrentValue > MinimumValue)
            {
                // Mirrors SelectNext; clamps to MinimumValue instead of wrapping to the top.
                CurrentValue = Math.Max(CurrentValue - Increment, MinimumValue);
            }
            UpdateDisplayString();
        }

        protected void UpdateDisplayString()
        {
            // The text is rebuilt in place in one buffer, with the optional localized name and ":
            // " first, then the value rounded to DecimalPlaces.
            DisplayString.Clear();
            // Set button text
            if (bShowName)
            {
                DisplayString.Append(Localization.LocalizationDatabase.GetLocalizedString(Name));
                DisplayString.Append(": ");
            }
            StringHelpers.AppendFloat(DisplayString, CurrentValue, DecimalPlaces);

            // The same StringBuilder instance is assigned on every update.
            TextBuilder = DisplayString;
        }

        public override void Activate(PlayerIndex player)
        {
            // Restarts the activation animation from its beginning.
            AnimState = ESelectableAnimState.Activated;
            AnimProgress = 0.0f;
        }
    }
}
