using System;
using System.Linq;
using Microsoft.Xna.Framework;
using GameWork.Callbacks;
using GameWork.Threading;
using GameWork.Input;
using GameWork.Graphics;

namespace GameWork.UI
{
    /// <summary>
    /// A screen owns its renderables, the selectable subset of them, a default group and any other
    /// groups. Selection is an index into Selectables, with -1 meaning nothing is selected.
    /// </summary>
    public class UIScreen
    {
        /// <summary>
        /// The parent UI in which the data in this screen is contained.
        /// </summary>
        public readonly UserInterface Owner;
        /// <summary>
        /// The source archetype, used to retrieve some sane defaults, as well as any callbacks regarding
        /// menu initialization.
        /// </summary>
        public readonly UIScreenArchetype Archetype;
        /// <summary>
        /// Unique identifier for this screen, given to the archetype file it was built from. Used for
        /// all callbacks and item management.
        /// </summary>
        public string Name;

        public CallbackManager.UICallbackFunction ActivationCallback;
        public CallbackManager.UICallbackFunction DeactivationCallback;

        public EImageAlignment Alignment = EImageAlignment.TopLeft;


        /// <summary>
        /// The sub-area of the screen that should be operated within.
        /// This area is aligned with the top-left corner of the screen.
        /// If 0, 0, the entire client area of the UI is used, and this becomes
        /// equivalent to the ClientAreaSize.
        /// Note that this area is not necessarily padding from the top left of the UI, as rendering content can
        /// stretch to the larger ClientAreaSize. 
        /// If it's larger on at least one axis of the physical backbuffer (what ClientAreaSize is based on), then 
        /// the calculated value will just equal the client area, so it will be used instead.
        /// </summary>
        public Vector2 DesiredClientAreaSize;
        /// <summary>
        /// The sub-area of the screen that should be operated within.
        /// This area is aligned with the top-left corner of the screen.
        /// Gets set during OnViewportChanged based on the backbuffer and DesiredClientAreaSize.
        /// If the desired area is larger on at least one axis, the client area metrics are used instead.
        /// </summary>
        public Vector2 ClientAreaSize;
        /// <summary>
        /// Color that will be used when drawing the item if the item is unselected.
        /// </summary>
        public Color UnselectedColor;
        /// <summary>
        /// Color that will be used when drawing the item if the item is selected.
        /// </summary>
        public Color SelectedColor;
        /// <summary>
        /// Rendering scale applied to the item when drawing it if the item is unselected.
        /// </summary>
        public float UnselectedTextHeight;
        /// <summary>
        /// Rendering scale applied to the item when drawing it if it is selected.
        /// </summary>
        public float SelectedTextHeight;
        public bool CanBePopped;
        public bool ForceTop;
        /// <summary>
        /// Informs the UI system that it should suppress rendering from any lower screens.
        /// Generally used when a screen will entirely occlude all other possible rendered components.
        /// </summary>
        private bool bHidesOtherScreens = false;
        /// <summary>
        /// When set to false, all items owned by this screen are not rendered.
        /// </summary>
        public bool Visible
        {
            get => bVisible;
            set
            {
                bVisible = value;
                // Hiding always hides every item, but showing only re-shows items flagged
                // IsAutoVisible, so items hidden on purpose stay hidden when the screen comes
                // back.
                for (int i = 0; i < Renderables.Count; ++i)
                {
                    UIRenderableItem renderable = Renderables[i];
                    if (!bVisible || renderable.IsAutoVisible)
                        renderable.SetVisibility(bVisible);
                }
            }
        }
        private bool bVisible = false;
        /// <summary>
        /// Main group belonging to this screen. Created by default.
        /// </summary>
        public UIItemGroup DefaultGroup;
        /// <summary>
        /// All other groups.
        /// </summary>
        public DynamicArray<UIItemGroup> Groups;
        /// <summary>
        /// All renderable items owned by this screen.
        /// </summary>
        public DynamicArray<UIRenderableItem> Renderables = new DynamicArray<UIRenderableItem>();
        /// <summary>
        /// All receivers of input events for this screen.
        /// </summary>
        public DynamicArray<IUISelectableItem> Selectables = new DynamicArray<IUISelectableItem>();

        /// <summary>
        /// Index of the currently selected receiver, -1 when nothing is selected.
        /// </summary>
        protected int CurrentSelectionIndex = -1;

        /// <summary>
        /// This delay artificially blocks input for a small amount of time after activation.
        /// Useful when a screen with input receivers immediately gets attention while pushing.
        /// This enables the user to release a held down button before input gets enabled,
        /// which could confuse the gui if the button is programmed to activate when released.
        /// </summary>
        public float InputEnableDelay = 0.1f;
        /// <summary>
        /// Tracks how much longer until input is allowed.
        /// </summary>
        protected float InputEnableCountdownTimer = 0.0f;

        /// <summary>
        /// Keeps track of how long this screen has been at the top of the
        /// stack as time passes.
        /// </summary>
        protected double TimeAsActiveScreen = 0;

        /// <summary>
        /// Cheat sequences for the menu that track key presses while the menu is active.
        /// </summary>
        private DynamicArray<CheatSequence> CheatSequences;

        public bool HidesOtherScreens
        {
            get => bHidesOtherScreens;
            set
            {
                bHidesOtherScreens = value;
                // Screen visibility is only recomputed while this screen is on the active stack.
                // Changing the flag on an inactive screen takes effect when it is next arranged.
                if (Owner.IsScreenActive(this))
                {
                    Owner.SetScreensVisibility();
                }
            }
        }

        /// <summary>
        /// Set once the screen has been destroyed.
        /// </summary>
        private bool bDestroyed = false;

        public UIScreen(UIScreenArchetype arch, UserInterface owner)
        {
            Archetype = arch;
            Owner = owner;

            Name = arch.Name;
            Alignment = arch.Alignment;
            DesiredClientAreaSize = new Vector2();
            ClientAreaSize = DesiredClientAreaSize;

            UnselectedColor = arch.UnselectedColor;
            SelectedColor = arch.SelectedColor;
            UnselectedTextHeight = arch.UnselectedTextHeight;
            SelectedTextHeight = arch.SelectedTextHeight;


            CanBePopped = arch.CanBePopped;
            ForceTop = arch.ForceTop;
            // This goes through the property setter, which already calls Owner.IsScreenActive, so
            // Owner must be assigned before this line.
            HidesOtherScreens = arch.HidesOtherScreens;

            if (arch.ActivationCallback != null && arch.ActivationCallback.Length > 0)
            {
                ActivationCallback = CallbackManager.GetManager().GetUICallback("UI", arch.ActivationCallback);
            }

            if (arch.DeactivationCallback != null && arch.DeactivationCallback.Length > 0)
            {
                DeactivationCallback = CallbackManager.GetManager().GetUICallback("UI", arch.DeactivationCallback);
            }

            UIItemGroupDesc desc = new UIItemGroupDesc();
            desc.Location = arch.Location;
            desc.Font = arch.Font;
            DefaultGroup = new UIItemGroup(desc, this);
            DefaultGroup.SetSelectionAnimationParameters(UnselectedColor, SelectedColor, UnselectedTextHeight, SelectedTextHeight);
            DefaultGroup.ItemAlignment = Alignment;
            DefaultGroup.AnchorPoint = Alignment;
            // An all-zero location in the archetype means none was given, so the group is placed
            // from the alignment instead. Because of this, a deliberate location of exactly (0,0)
            // cannot be expressed.
            if (new Vector2() == desc.Location)
                ComputeDefaultGroupLocation();

            // Groups is still null during the default-group setup above, so nothing before this
            // line may reach AddItem or ComputeButtonLocations.
            Groups = new DynamicArray<UIItemGroup>();

            UIItemsManager itemsManager = UIItemsManager.GetManager();
            if (arch.Items != null)
            {
                foreach (string itemName in arch.Items)
                {
                    UIRenderableItem newItem = itemsManager.CreateItem(itemName, this);
                    if (newItem != null)
                    {
                        AddItem(newItem);
                    }
                }
            }

            // select the first item that can receive input, since we always need something to be selected.
            if (Selectables.Count > 0)
            {
                SelectNextItem();
            }
            ComputeButtonLocations();
            // Screens start hidden, and this also hides every item created above.
            Visible = false;
        }

        public virtual void SetInstantiationData(System.Object data)
        {

        }

        /// <summary>
        /// Processes a received message.
        /// </summary>
        /// <param name="msg">Message to process.</param>
        /// <returns>True if the message does something, false if discarded or ignored.</returns>
        public virtual bool ReceiveMessage(ThreadMessage msg)
        {
            // by default, received messages are discarded.
            return false;
        }

        public int GetNumGroups() { return Groups.Count; }
        public UIItemGroup GetGroup(int index) { return Groups[index]; }
        public UIItemGroup GetGroup(string grpName)
        {
            int numGroups = GetNumGroups();
            for (int i = 0; i < numGroups; ++i)
            {
                UIItemGroup group = GetGroup(i);
                // The match is by substring, not equality, so "Opt" returns the first group whose
                // name contains it, such as "Options". This lookup is also case sensitive.
                if (group.Name.Contains(grpName))
                {
                    return group;
                }
            }

            // nothing found
            return null;
        }

        public UIRenderableItem CreateNamedItem(string name)
        {
            UIItemsManager itemsManager = UIItemsManager.GetManager();

            UIRenderableItem newItem = itemsManager.CreateItem(name, this);
            return newItem;
        }

        public UIRenderableItem AddNamedItem(string name)
        {
            UIRenderableItem newItem = CreateNamedItem(name);
            if (newItem == null)
                return null;
            if (TypeHelpers.TypeCanCastTo(newItem.GetType(), typeof(UITextButton)))
            {
                DefaultGroup.PropagatePropertiesToButton((UITextButton)newItem);
            }
            AddItem(newItem);
            return newItem;
        }

        public UIRenderableItem AddNamedItemToGroup(string name, UIItemGroup group)
        {
            UIRenderableItem newItem = CreateNamedItem(name);
            if (newItem == null)
                return null;
            if (TypeHelpers.TypeCanCastTo(newItem.GetType(), typeof(UITextButton)))
            {
                group.PropagatePropertiesToButton((UITextButton)newItem);
            }
            group.AddItem(newItem);
            return newItem;
        }

        public void AddItem(UIRenderableItem item)
        {
            // Only the default group is checked for duplicates. An item added twice to a custom
            // group is listed twice in Renderables and Selectables.
            if (DefaultGroup.ContainsItem(item))
                return;

            // Groups are kept only in Groups, never in Renderables or Selectables, so they neither
            // receive input nor get visibility toggles from this screen.
            if (TypeHelpers.IsA(item, typeof(UIItemGroup)))
            {
                Groups.Add((UIItemGroup)item);
                return;
            }

            Renderables.Add(item);

            // Check if the new renderable item is a valid event receiving button.
            Type SelectableInterfaceType = TypeHelpers.GetInterface(item.GetType(), "IUISelectableItem");
            if (null != SelectableInterfaceType)
            {
                Selectables.Add((IUISelectableItem)item);
            }

            // Items already placed in another group keep that placement. Only ungrouped items fall
            // into the default group.
            if (!item.bGrouped)
                DefaultGroup.AddItem(item);
        }

        /// <summary>
        /// Simple creation method for a text button that sets all of the desired properties,
        /// assigns it to this screen, and adds it to its owner.
        /// </summary>
        /// <param name="name">The name this item will be added as in the lookup. Cannot be null or blank.</param>
        /// <param name="text">The text this button will display.</param>
        /// <param name="activationCallback">The name of the static void (screen, controller) method callback when activated. Case sensitive.</param>
        /// <param name="updateFunc">Name of the static void (item, screen, controller, gameTime) method to invoke to update this item, if any. Case sensitive.</param>
        /// <param name="group">If this item is to be part of a group, the specific group this item will be added to. If left empty, item is added to the main group.</param>
        public UITextButton AddTextButton(string name, string text, string activationCallback = null, string updateFunc = null, UIItemGroup group = null)
        {
            UITextButtonDesc desc = new UITextButtonDesc();
            desc.Name = name;
            desc.Text = text;
            desc.ActivationCallback = activationCallback;
            desc.UpdateFunction = updateFunc;

            PropagateBasicPropertiesToTextButtonDesc(desc, group);

            UITextButton newItem = (UITextButton)desc.CreateItem(this);
            // Passing the default group explicitly goes through AddItem, so the item is registered
            // with the screen as well as with the group.
            if (group == null || group == DefaultGroup)
                AddItem(newItem);
            else
                group.AddItem(newItem);
            return newItem;
        }

        public UITextLabel AddTextLabel(string name, string text = null, UIItemGroup group = null)
        {
            UITextLabelDesc desc = new UITextLabelDesc();
            desc.Name = name;
            desc.Text = text;

            PropagateBasicPropertiesToTextButtonDesc(desc, group);

            UITextLabel newItem = (UITextLabel)desc.CreateItem(this);
            if (group == null || group == DefaultGroup)
                AddItem(newItem);
            else
                group.AddItem(newItem);
            return newItem;
        }

        /// <summary>
        /// Simple creation method for an item that sets all of the desired properties,
        /// assigns it to this screen, and adds it to its owner.
        /// </summary>
        /// <param name="name">The name this item will be added as in the lookup. Cannot be null or blank.</param>
        /// <param name="text">The text this button will display.</param>
        /// <param name="multiLineMaxWidth">The amount of horizontal space the text should span across before word wrapping. No word wrap if below or equal to zero.</param>
        /// <param name="group">If this item is to be part of a group, the specific group this item will be added to. If left empty, item is added to the main group.</param>
        public UITextEntryField AddTextEntryField(string name, string text = null, float multiLineMaxWidth = 0f, UIItemGroup group = null)
        {
            UITextEntryFieldDesc desc = new UITextEntryFieldDesc();
            desc.Name = name;
            desc.Text = text;
            desc.MultiLineMaxWidth = multiLineMaxWidth;
            desc.MultiLineSeparator = ' ';

            PropagateBasicPropertiesToTextButtonDesc(desc, group);

            UITextEntryField newItem = (UITextEntryField)desc.CreateItem(this);
            if (group == null || group == DefaultGroup)
                AddItem(newItem);
            else
                group.AddItem(newItem);
            return newItem;
        }

        public UIRenderableItem GetItem(string name)
        {
            for (int i = 0; i < Renderables.Count; ++i)
            {
                UIRenderableItem item = Renderables[i];
                if (name == item.Name)
                    return item;
            }
            return null;
        }

        public UIRenderableItem GetItem(int index)
        {
            return Renderables[index];
        }

        public int GetNumItems()
        {
            return Renderables.Count;
        }

        public IUISelectableItem GetSelectedItem()
        {
            if (CurrentSelectionIndex >= 0 && CurrentSelectionIndex < Selectables.Count)
                return Selectables[CurrentSelectionIndex];
            return null;
        }

        /// <summary>
        /// Simple accessor to select a specific item by index. Intended for use with
        /// the callback events specified in the menu archetype.
        /// </summary>
        /// <param name="index">Item index to select. Must be between 0 and # of items -1.</param>
        public virtual void SelectItem(int index)
        {
            // An index out of range throws on the Select call. Re-selecting the current index
            // skips Select and Deselect but still animates.
            int oldSelection = CurrentSelectionIndex;
            CurrentSelectionIndex = index;
            if (oldSelection != CurrentSelectionIndex)
            {
                if (oldSelection >= 0 && oldSelection < Selectables.Count)
                {
                    Selectables[oldSelection].Deselect();
                }
                Selectables[CurrentSelectionIndex].Select();
            }
            if (bVisible)
            {
                // A zero game time re-runs the layout and selection visuals immediately, without
                // advancing any timers.
                Animate(MiscMath.ZeroGameTime);
            }
        }

        public virtual void SelectItem(IUISelectableItem item)
        {
            for (int i = 0; i < Selectables.Count; ++i)
            {
                if (item == Selectables[i])
                {
                    SelectItem(i);
                    return;
                }
            }
            Logger.LogFailure("Menu " + Name + " could not find/select item " + (item == null ? "<null>" : item.GetName()), false);
        }

        public void ComputeButtonLocations()
        {
            for (int i = 0; i < Groups.Count; ++i)
            {
                Groups[i].RefreshPosition();
            }
            DefaultGroup.ComputeButtonLocations(GetSelectedItem());
        }

        public void SelectNextItem()
        {
            if (Selectables.Count > 0)
            {
                int numSelectables = Selectables.Count;
                int nextIndex = CurrentSelectionIndex;
                // The loop makes at most Count steps, so it visits every item once and stops. With
                // 3 items and the index at 2, it checks 0, 1, 2 in that order.
                for (int i = 0; i < numSelectables; ++i)
                {
                    nextIndex = (nextIndex + 1) % Selectables.Count;
                    if (Selectables[nextIndex].IsCurrentlySelectable())
                        break;
                }
                if (Selectables[nextIndex].IsCurrentlySelectable())
                {
                    SelectItem(nextIndex);
                }
                else
                {
                    // If nothing is selectable, the old item is not deselected. Only the index is
                    // cleared.
                    CurrentSelectionIndex = -1;
                }
            }
        }

        protected void SelectPreviousItem()
        {
            if (Selectables.Count > 0)
            {
                int numSelectables = Selectables.Count;
                int nextIndex = CurrentSelectionIndex;
                for (int i = 0; i < numSelectables; ++i)
                {
                    // Adding Count before the modulo keeps the result non-negative. From -1 with 3
                    // items, this gives (-1-1+3)%3 = 1.
                    nextIndex = (nextIndex - 1 + Selectables.Count) % Selectables.Count;
                    if (Selectables[nextIndex].IsCurrentlySelectable())
                        break;
                }
                if (Selectables[nextIndex].IsCurrentlySelectable())
                {
                    SelectItem(nextIndex);
                }
                else
                {
                    CurrentSelectionIndex = -1;
                }
            }
        }

        public virtual bool HandleInputEvent(GameWork.Input.InputReceiverEvent e)
        {
            return BaseHandleInputEvent(e);
        }

        protected bool BaseHandleInputEvent(InputReceiverEvent e)
        {
            bool wasHandled = false;
            // Input is swallowed until the post-focus delay runs out, so a button still held from
            // the previous screen cannot trigger this one.
            if (InputEnableCountdownTimer > 0.0f)
                return false;

            // Cheat sequences see every event first, including ones the selected item goes on to
            // consume.
            UpdateCheatSequences(e);

            if (CurrentSelectionIndex >= 0 && CurrentSelectionIndex < Selectables.Count)
            {
                // The selected item gets first refusal. Navigation commands below apply only if it
                // declines the event.
                wasHandled = Selectables[CurrentSelectionIndex].HandleInputEvent(e);
            }
            if (!wasHandled)
            {
                switch (e.Name)
                {
                    case "SelectNext":
                        SelectNextItem();
                        return true;
                    case "SelectPrevious":
                        SelectPreviousItem();
                        return true;
                    case "SelectByName":
                        {
                            for (int i = 0; i < Selectables.Count; ++i)
                            {
                                // This compares the event's own name, which is "SelectByName" in
                                // this branch, against the item names, so only an item with that
                                // name can match.
                                if (e.Name == Selectables[i].GetName())
                                {
                                    SelectItem(i);
                                    break;
                                }
                            }
                        }
                        return true;
                    case "SelectByIndex":
                        {
                            // The index arrives as a float in Parameters.X and is truncated.
                            // Out-of-range values are ignored but still count as handled.
                            int index = (int)(e.Parameters.X);
                            if (index >= 0 && index < Selectables.Count)
                            {
                                SelectItem(index);
                            }
                        }
                        return true;
                    case "Activate":
                        {
                            if (CurrentSelectionIndex >= 0 && Selectables.Count > CurrentSelectionIndex)
                            {
                                Selectables[CurrentSelectionIndex].Activate(e.Player);
                            }
                        }
                        return true;
                    case "PopScreen":
                        {
                            if (CanBePopped)
                                Owner.PopScreen();
                        }
                        return true;
                }
            }
            return wasHandled;
        }

        private void UpdateCheatSequences(InputReceiverEvent e)
        {
            // Sequences advance only while this screen is the owner's active screen, so key
            // presses aimed at an overlay do not count.
            if (CheatSequences == null || this != Owner.ActiveScreen)
                return;

            for (int i = 0; i < CheatSequences.Count; ++i)
            {
                if (CheatSequences[i].SequenceIndex < CheatSequences[i].Sequence.Length)
                {
                    // On a mismatch, a key equal to the first step restarts the sequence at 1
                    // rather than 0. With the sequence A,A,B, typing A,A,A,B still completes it.
                    if (e.Name.Equals(CheatSequences[i].Sequence[CheatSequences[i].SequenceIndex]))
                    {
                        // CheatSequence is a struct, so it is mutated through Data[i] by
                        // reference. Calling it on the indexer's copy would lose the change.
                        CheatSequences.Data[i].Increment(this, e.Player);
                    }
                    else if (e.Name.Equals(CheatSequences[i].Sequence[0]))
                    {
                        CheatSequences.Data[i].SetSequenceIndex(1, this, e.Player);
                    }
                    else
                    {
                        CheatSequences.Data[i].SetSequenceIndex(0, this, e.Player);
                    }
                }
            }
        }

        /// <summary>
        /// A key-name sequence that invokes a named UI callback when completed, then resets to the
        /// start.
        /// </summary>
        protected struct CheatSequence
        {
            public string[] Sequence;
            public int SequenceIndex;
            public string Callback;
            public void Increment(UIScreen screen, PlayerIndex player)
            {
                SetSequenceIndex(SequenceIndex + 1, screen, player);
            }
            public void SetSequenceIndex(int index, UIScreen screen, PlayerIndex player)
            {
                SequenceIndex = index;
                if (index >= Sequence.Length)
                {
                    // The callback is looked up by name each time the sequence completes. It is
                    // invoked without a null check and always for the player who pressed the last
                    // key.
                    CallbackManager.UICallbackFunction callback = CallbackManager.GetManager().GetUICallback("UI", Callback);
                    callback(screen, player);
                    SequenceIndex = 0;
                }
            }
        }

        protected void AddCheatSequence(CheatSequence cheat)
        {
            if (CheatSequences == null)
                CheatSequences = new DynamicArray<CheatSequence>();
            CheatSequences.Add(cheat);
        }

        public virtual void OnButtonPressed(int button)
        {
            IUISelectableItem selectedItem = GetSelectedItem();
            if (selectedItem != null)
            {
                selectedItem.OnButtonPressed(button);
            }
        }

        public virtual void OnActive()
        {
            if (null != ActivationCallback)
            {
                ActivationCallback(this, PlayerIndex.One);
            }
        }

        public virtual void PreGainedFocus()
        {
            TimeAsActiveScreen = 0;
        }

        public virtual void PostGainedFocus()
        {
            // The input block starts after focus is gained. Its length comes from
            // InputEnableDelay, which defaults to 0.1 s.
            InputEnableCountdownTimer = InputEnableDelay;
        }

        public virtual void PreLostFocus() { }
        public virtual void PostLostFocus() { }

        public virtual void OnDeactivated()
        {
            if (null != DeactivationCallback)
            {
                DeactivationCallback(this, PlayerIndex.One);
            }
        }

        public virtual void OnUserAdded(LocalUser user) { }
        public virtual void OnUserRemoved(LocalUser user) { }

        public virtual void Update(GameTime time)
        {
            if (InputEnableCountdownTimer > 0.0f)
            {
                InputEnableCountdownTimer -= (float)(time.ElapsedGameTime.TotalSeconds);
                // The timer is clamped so that it reads exactly zero once expired.
                if (InputEnableCountdownTimer <= 0.0f)
                    InputEnableCountdownTimer = 0.0f;
            }

            for (int i = 0; i < Renderables.Count; ++i)
            {
                UIRenderableItem item = Renderables[i];
                if (item.UpdateFunction != null)
                {
                    item.UpdateFunction(item, this, PlayerIndex.One, time);
                }
            }

            if (bVisible)
            {
                Animate(time);
            }

            // This is seconds as a double. For example, a 16 ms frame adds 0.016.
            double elapsedTime = time.ElapsedGameTime.TotalMilliseconds / 1000.0;
            TimeAsActiveScreen += elapsedTime;
        }

        public virtual void Animate(GameTime time)
        {
            for (int i = 0; i < Selectables.Count; ++i)
            {
                IUISelectableItem item = Selectables[i];
                item.Animate(time);
            }

            // do this every animation step in case the size and consequently the location
            // of some item has changed.
            ComputeButtonLocations();
        }

        public virtual bool NeedsToFinishAnimation()
        {
            for (int i = 0; i < Selectables.Count; ++i)
            {
                IUISelectableItem item = Selectables[i];
                if (ESelectableAnimState.Activated == item.GetAnimState())
                    return true;
            }
            return false;
        }


        public virtual void OnViewportChanged(Vector2 resolution)
        {
            // A zero desired size means the whole resolution is used. Otherwise each axis is
            // capped separately. For example, a desired size of (1920,600) at (1280,720) gives
            // (1280,600).
            if (DesiredClientAreaSize != new Vector2(0, 0))
            {
                ClientAreaSize = Vector2.Min(DesiredClientAreaSize, resolution);
            }
            else
            {
                ClientAreaSize = resolution;
            }
            // update all screens that belong to this one.
            for (int i = 0; i < Groups.Count; ++i)
            {
                Groups[i].RefreshPosition();
            }

            ComputeDefaultGroupLocation();

            for (int i = 0; i < Renderables.Count; ++i)
            {
                // This matches the exact type only, so subclasses of UIItemGroup are skipped.
                // Groups are also never added to Renderables by AddItem.
                if (Renderables[i].GetType() == typeof(UIItemGroup))
                {
                    UIItemGroup group = (UIItemGroup)Renderables[i];
                    group.OnViewportChanged(resolution);
                }
            }
        }

        protected void ComputeDefaultGroupLocation()
        {
            // The UI client area is offset by the viewport. Take that into account when setting the location.
            Vector2 defaultLoc = Owner.GetViewportOrigin();
            Vector2 viewportSize = Owner.GetViewportSize();
            switch (Alignment)
            {
                case EImageAlignment.TopLeft:
                    // Each alignment picks a fraction of the viewport size and adds it to the
                    // origin. For example, Center on a 1280x720 viewport at (0,0) gives (640,360).
                    // Alignments not listed here stay at the origin.
                    defaultLoc += new Vector2(0.0f, 0.0f) * viewportSize;
                    break;
                case EImageAlignment.BottomLeft:
                    defaultLoc += new Vector2(0.0f, 1.0f) * viewportSize;
                    break;
                case EImageAlignment.Center:
                    defaultLoc += new Vector2(0.5f, 0.5f) * viewportSize;
                    break;
                case EImageAlignment.TopCenter:
                    defaultLoc += new Vector2(0.5f, 0.0f) * viewportSize;
                    break;
                case EImageAlignment.BottomCenter:
                    defaultLoc += new Vector2(0.5f, 1.0f) * viewportSize;
                    break;
                case EImageAlignment.TopRight:
                    defaultLoc += new Vector2(1.0f, 0.0f) * viewportSize;
                    break;
                case EImageAlignment.BottomRight:
                    defaultLoc += new Vector2(1.0f, 1.0f) * viewportSize;
                    break;
            }
            DefaultGroup.SetPosition(defaultLoc);

        }

        /// <summary>
        /// Computes the physical border zone along each axis.
        /// </summary>
        /// <returns>Returns the safe x, safe y, size x, and size y.</returns>
        public virtual Vector4 GetBorderZone()
        {
            float border = EngineGlobalSettings.GraphicsSettings.GetSafeZoneBorder();
            Vector2 fracBorder = new Vector2(border);
            var commGroup = Owner.GetScene().GetCameraControlProxy(0);
            // When rendering off the backbuffer, the horizontal border is fixed at 2 percent while
            // the vertical border keeps the safe-zone value.
            if (!commGroup.MainRenderTarget.Parameters.bRenderToBackBuffer)
            {
                fracBorder.X = 0.02f;
            }
            // The last two components repeat the border fractions rather than giving a size.
            return new Vector4(
                fracBorder, 
                fracBorder.X, 
                fracBorder.Y
            );
        }

        public UIEnumSelectorButton AddEnumButton(System.Reflection.FieldInfo field, System.Object valueSource, UIItemGroup group, string activationCallback = null, string updateFunc = null)
        {
            UIEnumSelectorButtonDesc desc = new UIEnumSelectorButtonDesc();
            desc.Enum = field.FieldType.FullName;
            desc.Name = field.Name;
            desc.ActivationCallback = activationCallback;
            desc.UpdateFunction = updateFunc;

            PropagateBasicPropertiesToTextButtonDesc(desc, group);

            UIEnumSelectorButton newItem = new UIEnumSelectorButton(desc, this);
            if (valueSource != null)
            {
                // The unboxing cast to int only succeeds for enums whose underlying type is int.
                newItem.SetValue((int)field.GetValue(valueSource));
            }

            if (group == null || group == DefaultGroup)
                AddItem(newItem);
            else
                group.AddItem(newItem);
            return newItem;
        }

        public UIEnumSelectorButton AddEnumButton(System.Type enumType, UIItemGroup group, string activationCallback = null, string updateFunc = null)
        {
            return AddEnumButton(enumType.Name, false, enumType, group, activationCallback, updateFunc);
        }

        public UIEnumSelectorButton AddEnumButton(string name, bool bShowName, System.Type enumType, UIItemGroup group, string activationCallback = null, string updateFunc = null)
        {
            UIEnumSelectorButtonDesc desc = new UIEnumSelectorButtonDesc();
            desc.Enum = enumType.FullName;
            desc.Name = name;
            desc.bShowName = bShowName;
            desc.ActivationCallback = activationCallback;
            desc.UpdateFunction = updateFunc;

            PropagateBasicPropertiesToTextButtonDesc(desc, group);

            UIEnumSelectorButton newItem = new UIEnumSelectorButton(desc, this);

            if (group == null || group == DefaultGroup)
                AddItem(newItem);
            else
                group.AddItem(newItem);
            return newItem;
        }

        public UIIntegerValueSelectButton AddIntButton(System.Reflection.FieldInfo field, System.Object valueSource, UIItemGroup group, bool bShowName)
        {
            int currentSettingValue = 0;
            if (valueSource != null)
            {
                if (typeof(int) == field.FieldType || typeof(uint) == field.FieldType)
                {
                    currentSettingValue = Convert.ToInt32(field.GetValue(valueSource));
                }
                else if (typeof(float) == field.FieldType)
                {
                    // Float and double values are truncated toward zero. For example, 2.9 shows as
                    // 2.
                    currentSettingValue = (int)(float)field.GetValue(valueSource);
                }
                else if (typeof(double) == field.FieldType)
                {
                    currentSettingValue = (int)(double)field.GetValue(valueSource);
                }
            }
            

            UIIntegerValueSelectDesc desc = new UIIntegerValueSelectDesc();
            EditableAttribute attr = (EditableAttribute)Attribute.GetCustomAttribute(field, typeof(EditableAttribute));
            // A Min and Max of both zero counts as no range given. In that case the range is only
            // widened to include the current value, starting from the desc defaults.
            if (attr != null && (0.0 != attr.Min || 0.0 != attr.Max))
            {
                desc.MinimumValue = (int)attr.Min;
                desc.MaximumValue = (int)attr.Max;
            }
            else
            {
                desc.MinimumValue = Math.Min(desc.MinimumValue, currentSettingValue);
                desc.MaximumValue = Math.Max(desc.MaximumValue, currentSettingValue);
            }

            desc.Text = currentSettingValue.ToString();
            desc.Name = attr != null && !string.IsNullOrWhiteSpace(attr.FriendlyName) ? attr.FriendlyName : field.Name;
            desc.bShowName = bShowName;

            PropagateBasicPropertiesToTextButtonDesc(desc, group);

            UIIntegerValueSelectButton newItem = new UIIntegerValueSelectButton(desc, this);
            newItem.SetValue(currentSettingValue);
            // Unlike the text and enum helpers, any non-null group, including DefaultGroup, takes
            // the item directly without registering it with the screen.
            if (group != null)
            {
                group.AddItem(newItem);
            }
            else
            {
                AddItem(newItem);
            }
            return newItem;
        }

        public UIFloatValueSelectButton AddFloatButton(System.Reflection.FieldInfo field, System.Object valueSource, UIItemGroup group, float increment, int decimalPlaces, bool bShowName)
        {
            float currentSettingValue = 0;
            if (valueSource != null)
            {
                if (typeof(int) == field.FieldType || typeof(uint) == field.FieldType)
                {
                    currentSettingValue = Convert.ToSingle(field.GetValue(valueSource));
                }
                else if (typeof(float) == field.FieldType)
                {
                    currentSettingValue = (float)field.GetValue(valueSource);
                }
                else if (typeof(double) == field.FieldType)
                {
                    currentSettingValue = (float)(double)field.GetValue(valueSource);
                }
            }

            float Minimum = 0;
            // With no range given, the range defaults to 0..1 and is widened to include the
            // current value. For example, a current value of 3.5 gives 0..3.5.
            float Maximum = 1;
            EditableAttribute attr = (EditableAttribute)Attribute.GetCustomAttribute(field, typeof(EditableAttribute));
            if (attr != null && (0.0 != attr.Min || 0.0 != attr.Max))
            {
                Minimum = (float)attr.Min;
                Maximum = (float)attr.Max;
            }
            else
            {
                Minimum = Math.Min(Minimum, currentSettingValue);
                Maximum = Math.Max(Maximum, currentSettingValue);
            }
            string name = attr != null && !string.IsNullOrWhiteSpace(attr.FriendlyName) ? attr.FriendlyName : field.Name;
            return AddFloatButton(group, name, currentSettingValue, Minimum, Maximum, increment, decimalPlaces, bShowName);
        }

        /// <summary>
        /// Creates a UI element specifically for a float value that is unconcerned with reading from a reflected item.
        /// </summary>
        /// <param name="group">Group to add to. Set to this screen's DefaultGroup if null.</param>
        /// <param name="name">Name for the button.</param>
        /// <param name="initialValue">Value will be 'snapped' to the closest factor of increment diveded into initialValue, but not smaller than min.</param>
        /// <param name="min">Minimum value this button accepts.</param>
        /// <param name="max">Maximum value this button accepts.</param>
        /// <param name="increment">Jump applied with each up/down input when selected.</param>
        /// <param name="decimalPlaces">Number of decimal places to truncate to. No truncation if less than zero.</param>
        /// <param name="bShowName">True if the name should be displayed in the UI</param>
        /// <returns>Created button item.</returns>
        public UIFloatValueSelectButton AddFloatButton(UIItemGroup group, string name, float initialValue, float min, float max, float increment, int decimalPlaces, bool bShowName)
        {
            UIFloatValueSelectDesc desc = new UIFloatValueSelectDesc();
            desc.MinimumValue = min;
            desc.MaximumValue = max;
            desc.Increment = increment;
            desc.DecimalPlaces = decimalPlaces;
            desc.Name = name;
            desc.Text = initialValue.ToString();
            desc.bShowName = bShowName;
            PropagateBasicPropertiesToTextButtonDesc(desc, group);

            UIFloatValueSelectButton newItem = new UIFloatValueSelectButton(desc, this);
            newItem.SetValue(initialValue);

            if (group != null)
            {
                group.AddItem(newItem);
            }
            else
            {
                AddItem(newItem);
            }
            return newItem;
        }

        public UISpriteButton AddSpriteButton(UISpriteButtonDesc desc, UIItemGroup group = null)
        {
            UISpriteButton newItem = new UISpriteButton(desc, this);

            if (group != null)
            {
                group.AddItem(newItem);
            }
            else
            {
                AddItem(newItem);
            }
            return newItem;
        }

        public UISpriteLabel AddSpriteLabel(UISpriteLabelDesc desc, UIItemGroup group = null)
        {
            UISpriteLabel newItem = new UISpriteLabel(desc, this);

            if (group != null)
            {
                group.AddItem(newItem);
            }
            else
            {
                AddItem(newItem);
            }
            return newItem;
        }

        private void PropagateBasicPropertiesToTextButtonDesc(UITextButtonDesc desc, UIItemGroup group)
        {
            // A null group falls back to the default group for colours, heights and font. The font
            // is left unset when the group has none.
            group = group ?? DefaultGroup;
            desc.SelectedColor = group.SelectedColor;
            desc.UnselectedColor = group.UnselectedColor;
            desc.SelectedTextHeight = group.SelectedTextHeight;
            desc.UnselectedTextHeight = group.UnselectedTextHeight;
            if (group.DefaultFont != null)
            {
                desc.Font = group.DefaultFont.Name;
            }
        }

        protected UITextLabel CreateReflectionBasedLabel(System.Reflection.FieldInfo field, UIItemGroup labelsGroup)
        {
            UITextButtonDesc activatorDesc = new UITextLabelDesc();
            activatorDesc.Name = field.Name + "Label";
            activatorDesc.Text = field.Name;
            activatorDesc.SelectedColor = labelsGroup.SelectedColor;
            activatorDesc.UnselectedColor = labelsGroup.UnselectedColor;
            activatorDesc.SelectedTextHeight = labelsGroup.SelectedTextHeight;
            activatorDesc.UnselectedTextHeight = labelsGroup.UnselectedTextHeight;
            UITextLabel newItemLabel = new UITextLabel(activatorDesc, this);
            labelsGroup.AddItem(newItemLabel);
            return newItemLabel;
        }

        /// <summary>
        /// Pairs a label with a value button for one field of dataObject. The type checks here must
        /// mirror those in ApplyReflectiveButtonValuesToTargetObjects.
        /// </summary>
        protected OptionItem AddReflectionBasedButton(object dataObject, System.Reflection.FieldInfo field, UIItemGroup labelsGroup, UIItemGroup buttonsGroup)
        {
            OptionItem result;
            result.Field = field;
            result.SourceTargetObject = dataObject;
            result.Label = CreateReflectionBasedLabel(field, labelsGroup);

            Type fieldType = field.FieldType;
            if (fieldType.IsSubclassOf(typeof(System.Enum)))
            {
                result.Button = AddEnumButton(field, dataObject, buttonsGroup);
            }
            else if (fieldType.Equals(typeof(System.Int32)) || fieldType.Equals(typeof(System.UInt32)))
            {
                result.Button = AddIntButton(field, dataObject, buttonsGroup, false);
            }
            else if (fieldType.Equals(typeof(System.Single)))
            {
                result.Button = AddFloatButton(field, dataObject, buttonsGroup, 0.1f, 1, false);
            }
            else
            {
                // Any field type other than an enum, int, uint or float throws, so every field
                // passed in must be one of these.
                throw new System.NotImplementedException("AddReflectionBasedEnumButton does not currently support type " + fieldType.Name);
            }

            return result;
        }

        protected static void ApplyReflectiveButtonValuesToTargetObjects(DynamicArray<OptionItem> options)
        {
            for (int optionNo = 0; optionNo < options.Count; ++optionNo)
            {
                OptionItem option= options[optionNo];
                Type fieldType = option.Field.FieldType;

                if (fieldType.IsSubclassOf(typeof(System.Enum)))
                {
                    option.Field.SetValue(option.SourceTargetObject, ((UIEnumSelectorButton)(option.Button)).GetValue());
                }
                else if (fieldType.Equals(typeof(System.Int32)) || fieldType.Equals(typeof(System.UInt32)))
                {
                    // The boxed type must match the field type for SetValue to succeed, which
                    // matters when this is a uint field.
                    option.Field.SetValue(option.SourceTargetObject, Convert.ChangeType(((UIIntegerValueSelectButton)(option.Button)).CurrentValue, fieldType));
                }
                else if (fieldType.Equals(typeof(System.Single)))
                {
                    option.Field.SetValue(option.SourceTargetObject, ((UIFloatValueSelectButton)(option.Button)).CurrentValue);
                }
            }
        }

        protected struct OptionItem
        {
            public System.Reflection.FieldInfo Field;
            public System.Object SourceTargetObject;
            public UITextLabel Label;
            public UIButton Button;
        }

        /// <summary>
        /// Plays the background music for the UI.
        /// </summary>
        public virtual void PlayBackgroundMusic()
        {
            if(HasBackgroundMusic())
            {
                GameWork.Audio.AudioSystem.PlayMusic(this.Archetype.Music);
            }
        }

        /// <summary>
        /// Returns true if there is background music to play for the UI, false otherwise.
        /// </summary>
        /// <returns>True if there is background music to play for the UI, false otherwise.</returns>
        public bool HasBackgroundMusic()
        {
            return Archetype.Music != null && !TypeHelpers.IsEmptyString(Archetype.Music.Name);
        }

        /// <summary>
        /// Returns the physical dimensions of the screen.
        /// </summary>
        public virtual Vector2 GetPhysicalDimensions()
        {
            return Owner.GetRenderResolution();
        }

        /// <summary>
        /// Destroys all of the components owned by the UIScreen
        /// </summary>
        public void Destroy()
        {
            for (int renderableNo = 0; renderableNo < Renderables.Count; ++renderableNo)
            {
                Renderables[renderableNo].Destroy();
            }

            // Only the counts are reset, and groups are not destroyed here. The screen is not
            // meant to be reused after this.
            Renderables.Count = 0;
            Selectables.Count = 0;

            bDestroyed = true;
        }
    }
}
