using System;
using Microsoft.Xna.Framework;
using GameWork;
using GameWork.Graphics;
using GameWork.UI;
using GameWork.Input;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Callbacks;
using GameWork.Localization;

namespace Inversion2D.UI
{
    /// <summary>
    /// A screen that has a message that the player can "continue" to dismiss it.
    /// </summary>
    class UIContinuePromptScreen : UIScreen
    {
        protected bool bRenderDoublePages;
        protected EAutoPromptFrequency PromptFrequency;
        protected ContinuePromptButton Prompt;
        protected CallbackManager.UICallbackFunction PromptCallback;

        /// <summary>
        /// For screens that want to auto-step through autoplaced items,
        /// this array is where we keep track of them.
        /// </summary>
        private DynamicArray<UIRenderableItem> AutoPlacedItems = null;
        private int StepCount;

        public UIContinuePromptScreen(UIContinuePromptScreenArchetype arch, UserInterface owner)
            : base(arch, owner)
        {
            bRenderDoublePages = arch.RenderDoublePages;
            PromptFrequency = arch.PromptFrequency;
            if (!string.IsNullOrWhiteSpace(arch.PromptCallback))
            {
                PromptCallback = CallbackManager.GetManager().GetUICallback("UI", arch.PromptCallback);
            }
        }

        /// <see cref="UIScreen.PreGainedFocus"/>
        public override void PreGainedFocus()
        {
            base.PreGainedFocus();

            LibraryScene.BookPage.bRenderingDoublePages = bRenderDoublePages;

            // In step mode the auto-located items are collected once, on the first focus, and kept
            // in screen order for every later visit.
            if (EAutoPromptFrequency.ForEveryAutoplacedItem == PromptFrequency)
            {
                //If this is the first time showing this screen, populate the list of auto-step items.
                if (AutoPlacedItems == null)
                {
                    AutoPlacedItems = new DynamicArray<UIRenderableItem>();
                    int numItems = GetNumItems();
                    for (int i = 0; i < numItems; i++)
                    {
                        UIRenderableItem itm = GetItem(i);
                        if (itm.bAutoLocation)
                        {
                            AutoPlacedItems.Add(itm);
                        }
                    }
                }

                //Hide everything except the first item
                HideAutoplacedItems();
                StepCount = 0;
            }
        }

        /// <see cref="UIScreen.PostGainedFocus"/>
        public override void PostGainedFocus()
        {
            base.PostGainedFocus();

            if (EAutoPromptFrequency.ForEveryAutoplacedItem == PromptFrequency)
            {
                //Hide everything except the first item
                HideAutoplacedItems();
                // The state is reset again after focus and the first step is shown, so each visit
                // starts from the first item.
                StepCount = 0;
                StepPrompt();
            }
        }

        /// <summary>
        /// Hide all the items on this screen except the first one.
        /// </summary>
        private void HideAutoplacedItems()
        {
            // Starts at 1 so the first item stays visible; an empty list hides nothing.
            for (int i = 1; i < AutoPlacedItems.Count; i++)
            {
                AutoPlacedItems[i].SetVisibility(false);
            }
        }

        /// <see cref="UIScreen.PreLostFocus"/>
        public override void PreLostFocus()
        {
            base.PreLostFocus();

            LibraryScene.BookPage.bRenderingDoublePages = false;
        }

        /// <summary>
        /// Handles trigerring the callback when the player presses the correct button.
        /// </summary>
        /// <returns>True if the event was handled</returns>
        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            // Check you waited a little bit since it initially appeared.
            if (InputEnableCountdownTimer > 0)
            {
                return false;
            }

            if (e.Name.Equals("Activate"))
            {
                bool bProcedVerb = false;

                if (PromptFrequency == EAutoPromptFrequency.ForEveryAutoplacedItem)
                {
                    // The callback fires only after every item has been stepped through; before
                    // that each Activate shows the next item.
                    if (StepCount == AutoPlacedItems.Count)
                    {
                        bProcedVerb = true;
                    }
                    else
                    {
                        StepPrompt();
                    }
                }
                else
                {
                    bProcedVerb = true;
                }

                if (bProcedVerb)
                {
                    if (PromptCallback != null)
                    {
                        // The callback always receives PlayerIndex.One, whoever pressed the
                        // button.
                        PromptCallback(this, Microsoft.Xna.Framework.PlayerIndex.One);
                    }
                }

                return true;
            }

            return base.HandleInputEvent(e);
        }

        private void StepPrompt()
        {
            // Does nothing once every item has been shown, so extra calls are harmless.
            if (StepCount >= AutoPlacedItems.Count)
            {
                return;
            }

            UIRenderableItem itm = AutoPlacedItems[StepCount];
            itm.SetVisibility(true);
            // Runs one animation tick of about 17 ms so the item just made visible has a valid
            // position and size before they are read below.
            this.Animate(new GameTime(new TimeSpan(0, 0, 0, 0, 17), new TimeSpan(0, 0, 0, 0, 17)));
            // The prompt is created lazily on the first step, without text, reusing one prompt for
            // every step.
            if (!Prompt.IsCreated())
            {
                Prompt.Create(this, false);
            }

            Vector2 pos = itm.GetPosition();
            Vector2 size = itm.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected);

            float verticalAlignment;
            EImageAlignment alignment = this.DefaultGroup.ItemAlignment;
            // The prompt goes below the item, so the item's height counts fully for top alignment,
            // not at all for bottom alignment, and half when centered.
            if ((EImageAlignment.TopLeft == alignment) || (EImageAlignment.TopCenter == alignment) || (EImageAlignment.TopRight == alignment))
            {
                verticalAlignment = 1.0f;
            }
            else if ((EImageAlignment.BottomLeft == alignment) || (EImageAlignment.BottomCenter == alignment) || (EImageAlignment.BottomRight == alignment))
            {
                verticalAlignment = 0.0f;
            }
            else
            {
                verticalAlignment = 0.5f;
            }

            // For example, a top-aligned item 0.1 tall with an icon 0.07 tall moves the prompt
            // down 0.12 + 0.035 = 0.155.
            pos.Y += (size.Y * verticalAlignment * 1.2f + 0.5f * Prompt.IconSize.Y);

            Prompt.SetVisibility(true);
            Prompt.SetPosition(pos);

            ++StepCount;

            if (StepCount < AutoPlacedItems.Count)
            {
                UITextButton textButton = itm as UITextButton;
                if (textButton != null)
                {
                    // Items whose name starts with "EmptyString" are spacers, so the next item is
                    // shown at once rather than making the player press for a blank line.
                    bool bEmptyText = textButton.Name.StartsWith("EmptyString");
                    if (bEmptyText)
                    {
                        StepPrompt();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sprite + text label that looks like an in-line element of a text label,
    /// but somehow isn't part of that label (they're two separate UIRenderableItems).
    /// Useful when you have stuff like "Press (X) Button To ..." where if you tried
    /// to translate that to another language, to pattern '(X)' would have to remain untranslated.
    /// </summary>
    public struct ContinuePromptButton
    {
        private const float DefaultIconSize = 0.07f;

        private UIScreen Screen;
        private UITextLabel ContinueLabel;
        private UISpriteButton ContinueButton;
        private Vector2 DefaultLabelPosition;
        private Vector2 DefaultButtonPosition;
        private Vector2 ForcedPosition;
        private bool bForcePosition;
        private float InitialTextShrink;

        private bool bShowText;
        private bool bShowShortText;

        /// <summary>
        /// A 1 ms frame time used to refresh an item's visuals immediately after its color changes.
        /// </summary>
        private static GameTime DummyTime = new GameTime(new System.TimeSpan(0, 0, 0, 0, 1), new System.TimeSpan(0, 0, 0, 0, 1));

        /// <summary>
        /// The size in (0,1) space.
        /// </summary>
        public Vector2 IconSize { get; private set; }

        /// <summary>
        /// True if the user is using a controller instead of the keyboard to play.
        /// </summary>
        private bool bUseControllerImage;

        /// <summary>
        /// Sets the ContinuePromptButton's visibility.
        /// Different from calling RenderableItem::SetVisibility() in that this
        /// remembers what you sent to the function, and will override anything
        /// Inversion2D wants, such as Text being invisible because it's not using a controller.
        /// </summary>
        public void SetVisibility(bool bButtonVisible)
        {
            if (ContinueLabel != null)
            {
                ContinueLabel.SetVisibility(bButtonVisible && bShowText);
            }

            if (ContinueButton != null)
            {
                // The icon shows only for controller users; with keyboard only, the text label
                // carries the prompt.
                ContinueButton.SetVisibility(bButtonVisible && bUseControllerImage); 
            }
        }

        public bool IsVisible()
        {
            return (ContinueButton != null && ContinueButton.IsVisible) || (ContinueLabel != null && ContinueLabel.IsVisible);
        }

        /// <summary>
        /// Sets the alpha/transparency of the prompt.
        /// </summary>
        public void SetAlpha(byte alpha)
        {
            if (ContinueLabel != null)
            {
                ContinueLabel.UnselectedColor.A = alpha;
                ContinueLabel.Animate(DummyTime); //pass elapsed = 0
            }

            if (ContinueButton != null)
            {
                // Without a controller the icon's alpha stays at 0 whatever value is asked for.
                ContinueButton.SetUnselectedColor(new Color(255, 255, 255, (byte)(bUseControllerImage ? alpha : 0)));
                ContinueButton.Animate(DummyTime); //pass elapsed = 0
            }
        }

        /// <summary>
        /// Sets the position of the prompt.
        /// </summary>
        public void SetPosition(Vector2 pos)
        {
            ForcedPosition = pos;
            bForcePosition = true;
            UpdatePositioning();
        }

        /// <summary>
        /// Updates the positions of this prompt's components to take text into account.
        /// </summary>
        private void UpdatePositioning()
        {
            // Scales the icon's offset from the label by how much the text has shrunk since
            // creation; for example a shrink going from 1.0 to 0.8 brings the icon 20% closer to
            // the label's position.
            float ratio = (ContinueLabel != null) ? (ContinueLabel.TextShrink / InitialTextShrink) : 1.0f;

            Vector2 offset = (DefaultButtonPosition - DefaultLabelPosition);
            offset *= ratio;

            if (bForcePosition)
            {
                if (ContinueLabel != null)
                {
                    ContinueLabel.SetPosition(ForcedPosition);
                }

                if (ContinueButton != null)
                {
                    ContinueButton.SetPosition(ForcedPosition + offset);
                }
            }
            else
            {
                if (ContinueLabel != null)
                {
                    ContinueLabel.SetPosition(DefaultLabelPosition);
                }

                if (ContinueButton != null)
                {
                    // Here the button is placed relative to the label's default position, not the
                    // button's own default.
                    ContinueButton.SetPosition(DefaultLabelPosition + offset);
                }
            }
        }

        public bool IsCreated()
        {
            return (ContinueButton != null) || (null != ContinueLabel);
        }

        /// <summary>
        /// Creates this prompt object
        /// </summary>
        public void Create(UIScreen owner, bool showText)
        {
            Vector2 dims = owner.GetPhysicalDimensions();
            float propRatio = dims.Y / dims.X;
            // Width is scaled by height over width so the icon is square on screen; on a 1280x720
            // screen it is about 0.039 by 0.07.
            Vector2 iconSize = DefaultIconSize * new Vector2(propRatio, 1);
            Create(owner, iconSize, showText);
        }

        public void Create(UIScreen owner, Vector2 iconSize, bool showText)
        {
            Screen = owner;
            InversionUserInterface inversionOwner = (InversionUserInterface)owner.Owner;
            bUseControllerImage = inversionOwner.IsAnyActivePlayerUsingController();
            bShowText = showText;
            // A keyboard user with no text would see nothing, so the short text form is forced on.
            if (!bUseControllerImage && !bShowText)
            {
                bShowText = true;
                bShowShortText = true;
            }
            IconSize = iconSize;

            string labelName = "Start Game";

            this.ContinueLabel = (UITextLabel)owner.GetItem(labelName);

            Color clr = bUseControllerImage ? Color.White : new Color(0, 0, 0, 0);
            UISpriteButtonDesc buttonDesc = new UISpriteButtonDesc();
            buttonDesc.Name = "ContinueButton";
            buttonDesc.SelectedColor = clr;
            buttonDesc.UnselectedColor = clr;
            buttonDesc.SetTextureName(inversionOwner.AButtonImage);
            buttonDesc.ActivationCallback = "StartGame";

            if (!bShowText) // This has no text label at all.
            {
                buttonDesc.Width = IconSize.X;
                buttonDesc.Height = IconSize.Y;
                
                ContinueButton = new UISpriteButton(buttonDesc, owner);
                DefaultButtonPosition = ContinueButton.GetPosition();
                ContinueButton.bAutoLocation = false;

                owner.AddItem(ContinueButton);

                if (ContinueLabel != null)
                {
                    ContinueLabel.SetVisibility(false);
                    InitialTextShrink = ContinueLabel.TextShrink;
                }
                return;
            }
            else //This has a text label, and we want the X button to be inline with it.
            {
                if (null == this.ContinueLabel)
                {
                    this.ContinueLabel = (UITextLabel)owner.AddNamedItem(labelName);
                }
                DefaultLabelPosition = ContinueLabel.GetPosition();
                
                if (bShowShortText)
                {
                    ContinueLabel.Text = LocalizationDatabase.GetLocalizedString("Press (X) Button");
                }
                else
                {
                    ContinueLabel.Text = LocalizationDatabase.GetLocalizedString(ContinueLabel.Text);
                }

                // IndexOf is used for both parentheses, so this only works when '(' comes before
                // ')'; the part in brackets is removed and the button is drawn in its place.
                int firstParen = this.ContinueLabel.Text.IndexOf('(');
                int lastParen = this.ContinueLabel.Text.IndexOf(')');
                if (firstParen >= 0 && lastParen >= 0)
                {
                    string firstPart = this.ContinueLabel.Text.Substring(0, firstParen);
                    string lastPart = this.ContinueLabel.Text.Substring(firstParen, lastParen - firstParen + 1);
                    string trailing = "";
                    if (lastParen < ContinueLabel.Text.Length - 1)
                    {
                        trailing = this.ContinueLabel.Text.Substring(lastParen + 1, this.ContinueLabel.Text.Length - lastParen - 1);
                    }
                    this.ContinueLabel.Text = firstPart;

                    Vector2 oldSize = ContinueLabel.GetSizeOnScreen(UIRenderableItem.ESelectionForce.UseActualValue);

                    //Let's test how much space would be required if we had 5 spaces where the button should go
                    if (bUseControllerImage)
                    {
                        // Five spaces hold room for the controller icon; keyboard users get the
                        // Enter key name written into the text instead.
                        ContinueLabel.Text = ContinueLabel.Text + "     ";
                    }
                    else
                    {
                        ContinueLabel.Text = this.ContinueLabel.Text + Microsoft.Xna.Framework.Input.Keys.Enter;
                    }
                    Vector2 newSize = ContinueLabel.GetSizeOnScreen(UIRenderableItem.ESelectionForce.UseActualValue);
                    ContinueLabel.Text = ContinueLabel.Text + trailing;
                    Vector2 totalSize = ContinueLabel.GetSizeOnScreen(UIRenderableItem.ESelectionForce.UseActualValue);

                    Vector4 borders = owner.GetBorderZone();
                    float limit = 1.0f - borders.X - borders.Z;
                    // When the whole line is wider than the space between the borders, all
                    // measurements are scaled by the same ratio; for example a limit of 0.8 with a
                    // width of 1.0 scales them all to 0.8.
                    if (totalSize.X > limit)
                    {
                        float ratio = limit / totalSize.X;
                        oldSize *= ratio;
                        newSize *= ratio;
                        totalSize *= ratio;
                    }

                    Vector2 labelPos = ContinueLabel.GetPosition();
                    // The icon is centered in the gap between the text before it and the text
                    // including the spacer, with the whole line centered on the label's X
                    // position.
                    float start = labelPos.X - totalSize.X * 0.5f + (newSize.X + oldSize.X) * 0.5f;

                    // Place the controller image that many spaces into the text, based on a width of 5 spaces being the full "extents" of the original text.
                    Vector2 newImagePos = new Vector2(start, labelPos.Y + 0.15f * totalSize.Y);

                    // The icon fills 80% of the spacer's width, and its height follows the icon's
                    // aspect ratio.
                    float width = 0.8f * (newSize.X - oldSize.X);
                    float ratio2 = IconSize.Y / IconSize.X;
                    buttonDesc.Width = width;
                    buttonDesc.Height = width * ratio2;
                    buttonDesc.Location = newImagePos;
                    ContinueButton = new UISpriteButton(buttonDesc, owner);
                    DefaultButtonPosition = ContinueButton.GetPosition();
                    ContinueButton.bAutoLocation = false;

                    owner.AddItem(ContinueButton);
                }
            }

            // Must run after the label text is final, because UpdatePositioning compares later
            // shrink values to this one.
            InitialTextShrink = ContinueLabel.TextShrink;

            UpdatePositioning();
        }
    }
}
