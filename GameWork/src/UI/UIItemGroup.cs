/*
 * Lays out a vertical stack of UI items as one group. The constructor creates the named children
 * through UIItemsManager, fills their unset colors, text heights and font from the group's
 * settings, and registers them with the owning screen as well as the group. Layout adds up the
 * children's sizes, places the stack by an anchor point and an item alignment, and calls itself
 * again with a smaller shrink factor while the stack crosses the screen's border zone. It then
 * shifts all items so that the selected item stays inside the border. SetPosition, RefreshPosition
 * and OnViewportChanged all rerun this layout, and the group reports the last ComputedSize as its
 * own size.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;
using GameWork.Graphics;

namespace GameWork.UI
{
    /// <summary>
    /// Serialized settings; the colors, text heights and font serve as defaults for child buttons
    /// that leave theirs unset.
    /// </summary>
    [Serializable]
    public class UIItemGroupDesc : UIRenderableItemDesc
    {
        public Microsoft.Xna.Framework.Color UnselectedColor = Color.White;
        public Microsoft.Xna.Framework.Color SelectedColor = Color.Red;
        public float UnselectedTextHeight = 0.05f;
        public float SelectedTextHeight = 0.06f;
        public string Font;
        public EImageAlignment AnchorPoint;
        public EImageAlignment ItemAlignment;
        /// <summary>
        /// Names looked up through UIItemsManager; a name that yields null is skipped.
        /// </summary>
        public string[] Items;

        public override UIRenderableItem CreateItem(UIScreen owner)
        {
            return new UIItemGroup(this, owner);
        }
    }

    public class UIItemGroup : UIRenderableItem
    {
        public BitmapFont DefaultFont; // null triggers default font from UserInterface.
        public Microsoft.Xna.Framework.Color UnselectedColor;
        public Microsoft.Xna.Framework.Color SelectedColor;
        public float UnselectedTextHeight;
        public float SelectedTextHeight;
        public EImageAlignment AnchorPoint;
        public EImageAlignment ItemAlignment;
        /// <summary>
        /// Group anchor in the viewport space built in the constructor; the border tests below
        /// treat 1.0 as the far edge.
        /// </summary>
        protected Vector2 Location;
        /// <summary>
        /// Result of the last layout pass: Y is the sum of the counted item heights and X is the
        /// widest one.
        /// </summary>
        protected Vector2 ComputedSize;
        private float _ForcedShrinkFactor = 1.0f; // Shrinks text too.
        private float _CurrentShrinkFactor = 1.0f; // how much we actually had to shrink to fit on-screen. Shrinks text too.
        /// <summary>
        /// Children in layout order; AssignButtonLocations walks them by index.
        /// </summary>
        protected DynamicArray<UIRenderableItem> Items = new DynamicArray<UIRenderableItem>();

        public UIItemGroup(UIItemGroupDesc desc, UIScreen owner) 
            : base(desc, owner)
        {
            if (!string.IsNullOrWhiteSpace(desc.Font))
            {
                DefaultFont = Fonts.GetFont(desc.Font);
            }
            UnselectedColor = desc.UnselectedColor;
            SelectedColor = desc.SelectedColor;
            UnselectedTextHeight = desc.UnselectedTextHeight;
            SelectedTextHeight = desc.SelectedTextHeight;
            AnchorPoint = desc.AnchorPoint;
            ItemAlignment = desc.ItemAlignment;

            UserInterface ownerUI = Owner.Owner;
            // desc.Location is scaled by the viewport size and offset by its origin; with origin
            // (0,0) and size (1,1), a location of (0.5,0.3) stays (0.5,0.3).
            Location = ownerUI.GetViewportOrigin() + desc.Location * ownerUI.GetViewportSize();

            if (desc.Items != null)
            {
                UIItemsManager manager = UIItemsManager.GetManager();
                Items.Capacity = desc.Items.Length;

                foreach (string itemName in desc.Items)
                {
                    UIRenderableItem newItem = manager.CreateItem(itemName, owner);

                    if(newItem != null)
                    { 
                        // This runs before AddItem's InitializeItem, so fields are filled one by
                        // one first, and InitializeItem's paired zero checks then find them
                        // already set.
                        if (TypeHelpers.TypeCanCastTo(newItem.GetType(), typeof(UITextButton)))
                        {
                            PropagatePropertiesToButton((UITextButton)newItem);
                        }
                        AddItem(newItem);
                    }
                }
            }

            // Reapplied once the children exist, so they take the group's visibility.
            SetVisibility(IsVisible);

            // The first layout uses the screen's current selection.
            ComputeButtonLocations(owner.GetSelectedItem());
        }

        /// <summary>
        /// Fills each field on its own, and only where the button left it at zero, at the default
        /// color or without a font; values set on the button win.
        /// </summary>
        public void PropagatePropertiesToButton(UITextButton button)
        {
            if (0.0f == button.SelectedTextHeight)
            {
                button.SelectedTextHeight = SelectedTextHeight;
            }
            if (0.0f == button.UnselectedTextHeight)
            {
                button.UnselectedTextHeight = UnselectedTextHeight;
            }

            if (default(Microsoft.Xna.Framework.Color) == button.SelectedColor)
            {
                button.SelectedColor = SelectedColor;
            }
            if (default(Microsoft.Xna.Framework.Color) == button.UnselectedColor)
            {
                button.UnselectedColor = UnselectedColor;
            }
            if (button.GetFont() == null && DefaultFont != null)
            {
                button.SetFont(DefaultFont);
            }
        }


        /// <summary>
        /// Compares by reference, one item at a time.
        /// </summary>
        public bool ContainsItem(UIRenderableItem item)
        {
            for(int i = 0; i < Items.Count; ++i)
            {
                UIRenderableItem itemCompare = Items[i];
                if(item == itemCompare)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The item goes into both the group list and the owner screen's list; the group still
        /// controls its placement and visibility.
        /// </summary>
        public void AddItem(UIRenderableItem item)
        {
            InitializeItem(item);
            Items.Add(item);
            Owner.AddItem(item);
        }

        private void InitializeItem(UIRenderableItem item)
        {
            item.bGrouped = true;
            item.Group = this;

            if (TypeHelpers.IsA(item, typeof(UITextButton)))
            {
                UITextButton textButton = (UITextButton)item;
                // The colors are replaced only as a pair, when both are zero, so a button that
                // sets just one color keeps both as they are; heights follow the same rule.
                if (textButton.UnselectedColor.PackedValue == 0 && textButton.SelectedColor.PackedValue == 0)
                {
                    textButton.UnselectedColor = UnselectedColor;
                    textButton.SelectedColor = SelectedColor;
                }
                if (textButton.UnselectedTextHeight == 0.0f && textButton.SelectedTextHeight == 0.0f)
                {
                    textButton.UnselectedTextHeight = UnselectedTextHeight;
                    textButton.SelectedTextHeight = SelectedTextHeight;
                }
                if (textButton.GetFont() == null && DefaultFont != null)
                {
                    textButton.SetFont(DefaultFont);
                }

                // The text proxy follows the group's ItemAlignment and starts at the unselected
                // height and color.
                ScreenTextControlProxy proxy = textButton.Proxy;
                proxy.Justification = ItemAlignment;
                proxy.Size = new Vector2(-1.0f, UnselectedTextHeight);
                proxy.Color = textButton.UnselectedColor;
                proxy.bUIcoordinates = true;
            }
        }

        /// <summary>
        /// Children always follow the group's visibility.
        /// </summary>
        public override void SetVisibility(bool visible)
        {
            base.SetVisibility(visible);

            for (int i = 0; i < Items.Count; ++i)
            {
                UIRenderableItem item = Items[i];
                item.SetVisibility(visible);
            }
        }

        /// <summary>
        /// An empty group returns at once, leaving ComputedSize and CurrentShrinkFactor from any
        /// earlier pass.
        /// </summary>
        public virtual void ComputeButtonLocations(IUISelectableItem selectedItem)
        {
            if (Items.Count == 0)
            {
                return;
            }

            ComputeButtonLocations_Internal(selectedItem, ForcedShrinkFactor, 0);
        }

        /// <summary>
        /// The caller's factor is used, but the fit-to-border shrinking below still runs only while
        /// ForcedShrinkFactor is 1.
        /// </summary>
        public virtual void ComputeButtonLocations(float shrinkFactor)
        {
            if (Items.Count == 0)
            {
                return;
            }

            ComputeButtonLocations_Internal(Owner.GetSelectedItem(), shrinkFactor, 0);
        }

        private void ComputeButtonLocations_Internal(IUISelectableItem selectedItem, float shrinkFactor, int recursionCount)
        {
            CurrentShrinkFactor = shrinkFactor;
            float originalShrinkFactor = shrinkFactor;
            // Logs only from the second nested retry on, to trace layouts that keep shrinking.
            if (recursionCount > 1)
            {
                System.Console.WriteLine(string.Format("ItemGroup '{0}' in Screen '{1}' recursed {2} times with shrinkFactor {3}",
                    Name ?? "null", Owner.Name, recursionCount, shrinkFactor));
            }
            for (int i = 0; i < Items.Count; ++i)
            {
                UIRenderableItem item = Items[i];
                // Only auto-located items are scaled by the shrink factor.
                if (item.bAutoLocation)
                {
                    item.SetShrinkFactor(shrinkFactor);
                }
            }

            // Find the selected button, add up all items heights
            Vector2 totalSize = new Vector2();
            Vector2 maxAxS = new Vector2();
            UIRenderableItem foundSelectedItem = null;
            for (int i = 0; i < Items.Count; ++i)
            {
                UIRenderableItem item = Items[i];
                // Only auto-located, visible items that are not size-locked or auto-resizing count
                // toward the total. Each is measured as if selected, so the total reserves
                // selected-state room for every item.
                if (item.bAutoLocation && item.IsVisible && !item.bLockSize && !item.DoesAutoResizing())
                {
                    if (item == selectedItem)
                    {
                        foundSelectedItem = item;
                    }

                    Vector2 size = item.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected);
                    if (recursionCount > 1 && size.X > maxAxS.X)
                    {
                        System.Console.WriteLine("item " + item.Name + " is widest: " + size.X);
                    }
                    maxAxS = Vector2.Max(maxAxS, size);
                    // Example: item sizes (0.3,0.05), (0.4,0.06) and (0.2,0.05) give a totalSize
                    // of (0.4,0.16).
                    totalSize.Y = totalSize.Y + size.Y;
                    totalSize.X = Math.Max(totalSize.X, size.X);
                }
            }

            this.ComputedSize = totalSize;

            Vector2 startingPoint = Location;
            float preItemOffset = 0.0f;
            float postItemOffset = 1.0f;
            // This is where AssignButtonLocations begins placing items; only the Center case below
            // recomputes it from the anchored startingPoint.
            Vector2 overallStartingPoint = startingPoint;
            Vector2 overallBoundingBoxStart;

            //-------------------------------
            // Determine what to do about group anchor (i.e. is it the top, bottom, center, etc of the list).
            //-------------------------------
            switch (AnchorPoint)
            {
                case EImageAlignment.Center:
                    startingPoint = Location;
                    break;

                // Example: Location (0.5,0.5) and totalSize (0.4,0.16) give a start of (0.5,0.42).
                // Anchor values that are not listed leave the start at Location.
                case EImageAlignment.TopCenter:
                    // Subtracting 0.5 moves the start up by half the height, mirroring
                    // BottomCenter.
                    startingPoint = Location - new Vector2(0.0f, 0.5f) * totalSize;
                    break;

                case EImageAlignment.BottomCenter:
                    startingPoint = Location + new Vector2(0.0f, 0.5f) * totalSize;
                    break;

                // Shifts left and up by half the total size, so Location sits at the top-left
                // corner of the stack.
                case EImageAlignment.TopLeft:
                    startingPoint = Location - 0.5f * totalSize;
                    break;

                case EImageAlignment.BottomLeft:
                    startingPoint = Location + 0.5f * new Vector2(-totalSize.X, totalSize.Y);
                    break;

                case EImageAlignment.TopRight:
                    startingPoint = Location + 0.5f * new Vector2(totalSize.X, -totalSize.Y);
                    break;

                case EImageAlignment.BottomRight:
                    startingPoint = Location + 0.5f * totalSize;
                    break;
            }

            //-------------------------------
            // the stuff to above deals with where the item-group is located on screen.  Now
            // we deal with how the items are spread around the group.
            //-------------------------------
            switch (ItemAlignment)
            {
                // Each item's Y is advanced by pre times its height before it is positioned, and
                // by post times its height after. Center (0.5 and 0.5) puts each position at the
                // item's middle, while the defaults (0 and 1) put it at the top and step down.
                case EImageAlignment.Center:
                    preItemOffset = 0.5f;
                    postItemOffset = 0.5f;
                    overallStartingPoint = startingPoint - new Vector2(0.0f, 0.5f * totalSize.Y);
                    overallBoundingBoxStart = startingPoint - 0.5f * totalSize;
                    break;

                case EImageAlignment.TopCenter:
                    overallBoundingBoxStart = startingPoint - new Vector2(totalSize.X * 0.5f, 0.0f);
                    break;

                case EImageAlignment.BottomCenter:
                    // A post offset of -1 makes the items stack upward from the start.
                    postItemOffset = -1.0f;
                    overallBoundingBoxStart = startingPoint - new Vector2(totalSize.X * 0.5f, totalSize.Y);
                    break;

                case EImageAlignment.TopLeft:
                    overallBoundingBoxStart = startingPoint;
                    break;

                case EImageAlignment.BottomLeft:
                    // Moves up a full height before placing, so each position is at the item's
                    // bottom edge and the stack grows upward.
                    preItemOffset = -1.0f;
                    postItemOffset = 0.0f;
                    overallBoundingBoxStart = startingPoint - new Vector2(0, totalSize.Y);
                    break;

                case EImageAlignment.TopRight:
                    overallBoundingBoxStart = startingPoint - new Vector2(totalSize.X, 0);
                    break;

                case EImageAlignment.BottomRight:
                    preItemOffset = -1.0f;
                    postItemOffset = 0.0f;
                    overallBoundingBoxStart = startingPoint - totalSize;
                    break;

                default:
                    // An unlisted alignment leaves the bounding box start at zero.
                    overallBoundingBoxStart = default(Vector2);
                    break;
            }

            Vector2 overallBoundingBoxEnd = overallBoundingBoxStart + totalSize;

            //-------------------------------
            // If no shrink is forced, test whether the final position is off-screen and shrink to fit.
            //-------------------------------
            if (1.0f == ForcedShrinkFactor)
            {
                // X and Z are the left and right margins; the right limit is 1 - Z.
                Vector4 borderZone = Owner.GetBorderZone();
                float shrinkDelta = shrinkFactor;

                //-------------------------------
                // test to see if we're out-of-bounds on the left, and if so, then shrink down the text.
                //-------------------------------
                if (overallBoundingBoxStart.X < borderZone.X)
                {
                    // Example: start X 0.5, box start 0.1 and border 0.2 give a distance of 0.4
                    // and an allowance of 0.3, so the factor becomes 1 × 0.999 × 0.75 ≈ 0.749. The
                    // Max(0.01) keeps the divisor positive.
                    float distFromEdge = startingPoint.X - overallBoundingBoxStart.X;
                    float allowedDist = startingPoint.X - borderZone.X;
                    shrinkFactor = Math.Min(shrinkFactor, shrinkDelta * 0.999f * allowedDist / Math.Max(0.01f, distFromEdge));
                }

                //-------------------------------
                // test to see if we're out-of-bounds on the right, and if so, then shrink down the text.
                //-------------------------------
                if (overallBoundingBoxEnd.X > 1.0f - borderZone.Z)
                {
                    float distFromEdge = overallBoundingBoxEnd.X - startingPoint.X;
                    float allowedDist = 1.0f - borderZone.Z - startingPoint.X;
                    // As on the left, the 0.999 keeps each retry's factor strictly below the one
                    // that overflowed.
                    shrinkFactor = Math.Min(shrinkFactor, shrinkDelta * 0.999f * allowedDist / distFromEdge);
                }

                Logger.Assert(shrinkFactor > 0.0f && MiscMath.IsFinite(shrinkFactor), "Invalid shrink factor", false);
                // Lays out again with the smaller factor; recursion stops once a pass needs no
                // further shrink, and the nested pass does the placing, so this one returns.
                if (shrinkFactor < originalShrinkFactor && MiscMath.IsFinite(shrinkFactor))
                {
                    ComputeButtonLocations_Internal(selectedItem, shrinkFactor, recursionCount + 1);
                    return;
                }
            }

            // The items are placed first, so the selected item's correction is measured from its
            // actual position.
            AssignButtonLocations(preItemOffset, postItemOffset, overallStartingPoint);

            //-------------------------------
            // Handle fixing up the location the selected item is going to be so that it looks right on screen.
            //-------------------------------
            Vector2 selectedItemCorrection = default(Vector2);
            if(foundSelectedItem != null)
            {
                selectedItemCorrection = GetSelectedItemVisibilityCorrection(foundSelectedItem);
                if (selectedItemCorrection.LengthSquared() != 0.0f)
                {
                    // Every item shifts by the same vector, so the spacing between them is kept.
                    AssignButtonLocations(preItemOffset, postItemOffset, overallStartingPoint + selectedItemCorrection);
                }
            }
        }

        /// <summary>
        /// Places auto-located, visible items using unselected sizes. Size-locked and auto-resizing
        /// items are placed here too, even though the total ignored them.
        /// </summary>
        private void AssignButtonLocations(float preItemOffset, float postItemOffset, Vector2 startingPoint)
        {
            //-------------------------------
            // Actually assign button locations
            //-------------------------------
            Vector2 location = startingPoint;
            for (int i = 0; i < Items.Count; ++i)
            {
                UIRenderableItem item = Items[i];
                if (item.bAutoLocation && item.IsVisible)
                {
                    Vector2 size = item.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected);
                    // Example with Center offsets: a start Y of 0.42 and a height of 0.05 put the
                    // item at 0.445 and the next one's start at 0.47.
                    location.Y = location.Y + preItemOffset * size.Y;
                    item.SetPosition(location);
                    location.Y = location.Y + postItemOffset * size.Y;
                }
            }
        }

        /// <summary>
        /// Builds the selected item's box from its position, according to ItemAlignment, and
        /// returns the shift that brings that box inside the border zone.
        /// </summary>
        private Vector2 GetSelectedItemVisibilityCorrection(UIRenderableItem foundSelectedItem)
        {
            Vector2 itemCenter = foundSelectedItem.GetPosition();
            Vector2 s = foundSelectedItem.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected);

            //-------------------------------
            // Figure out where the left/right of the selection is, we obviously need to account for item alignment.
            //-------------------------------
            Vector2 boxStart = default(Vector2); // start of bounding box for selection, in screen coords
            Vector2 boxEnd = default(Vector2); // end of bounding box for selection, in screen coords
            switch (ItemAlignment)
            {
                case EImageAlignment.Center:
                    boxStart = itemCenter - 0.5f * s;
                    boxEnd = itemCenter + 0.5f * s;
                    break;

                case EImageAlignment.TopCenter:
                    boxStart = itemCenter - s * new Vector2(0.5f, 0.0f);
                    boxEnd = itemCenter + s * new Vector2(0.5f, 1.0f);
                    break;

                case EImageAlignment.BottomCenter:
                    boxStart = itemCenter - s * new Vector2(0.5f, 1.0f);
                    boxEnd = itemCenter + s * new Vector2(0.5f, 0.0f);
                    break;

                case EImageAlignment.TopLeft:
                    boxStart = itemCenter;
                    boxEnd = itemCenter + s;
                    break;

                case EImageAlignment.BottomLeft:
                    boxStart = itemCenter - new Vector2(0, s.Y);
                    boxEnd = itemCenter + new Vector2(s.X, 0);
                    break;

                case EImageAlignment.TopRight:
                    boxStart = itemCenter - new Vector2(s.X, 0);
                    boxEnd = itemCenter + new Vector2(0, s.Y);
                    break;

                case EImageAlignment.BottomRight:
                    boxStart = itemCenter - s;
                    boxEnd = itemCenter;
                    break;
            }

            Vector4 borderZone = Owner.GetBorderZone();
            Vector2 preBorderCorrection = new Vector2(borderZone.X, borderZone.Y);
            Vector2 postBorderCorrection = new Vector2(1.0f, 1.0f) - new Vector2(borderZone.Z, borderZone.W);
            // Example: a box start X of 0.05 with border 0.1 gives +0.05; a box end of 0.97 with a
            // right margin of 0.05 gives min(0, 0.95 - 0.97) = -0.02. When both sides overflow,
            // the corrections add up.
            Vector2 preItemCorrection = Vector2.Max(default(Vector2), preBorderCorrection - boxStart);
            Vector2 postItemCorrection = Vector2.Min(default(Vector2), postBorderCorrection - boxEnd);
            Vector2 totalCorrection = preItemCorrection + postItemCorrection;
            return totalCorrection;
        }

        /// <summary>
        /// Changes only the group's fields; buttons that were already initialized keep their
        /// values, and no layout runs.
        /// </summary>
        public void SetSelectionAnimationParameters(Microsoft.Xna.Framework.Color unselectedColor, Microsoft.Xna.Framework.Color selectedColor, float unselectedHeight, float selectedHeight)
        {
            UnselectedColor = unselectedColor;
            SelectedColor = selectedColor;
            UnselectedTextHeight = unselectedHeight;
            SelectedTextHeight = selectedHeight;
        }

        /// <summary>
        /// Ignores the forcing argument and returns the size from the last layout.
        /// </summary>
        public override Vector2 GetSizeOnScreen(UIRenderableItem.ESelectionForce selectionForcing)
        {
            return ComputedSize;
        }

        public override Vector2 GetPosition()
        {
            return Location;
        }

        /// <summary>
        /// Moving the group reruns the full layout from the new anchor.
        /// </summary>
        public override void SetPosition(Vector2 Position)
        {
            Location = Position;
            RefreshPosition();
        }

        public void RefreshPosition()
        {
            ComputeButtonLocations(Owner.GetSelectedItem());
        }

        /// <summary>
        /// The group has no render proxy of its own; only its children draw.
        /// </summary>
        public override RenderControlProxy GetProxy()
        {
            return null;
        }

        public UIRenderableItem GetItem(int index)
        {
            return Items[index];
        }

        public UIRenderableItem this[int index]
        {
            get { return Items[index]; }
        }

        /// <summary>
        /// Reruns the layout from the stored Location; Location itself is not rescaled.
        /// </summary>
        public virtual void OnViewportChanged(Vector2 resolution)
        {
            RefreshPosition();
        }

        public int NumItems
        {
            get { return Items.Count; }
        }

        /// <summary>
        /// Any value other than 1 turns off the fit-to-border shrinking.
        /// </summary>
        public float ForcedShrinkFactor
        {
            get { return _ForcedShrinkFactor; }
            set 
            {
                Logger.Assert(value > 0.0f, "ForcedShrinkFactor being set to non-positive number", false);
                _ForcedShrinkFactor = value; 
            }
        }

        /// <summary>
        /// Set by each layout pass; after a shrink recursion, it holds the factor of the deepest
        /// pass.
        /// </summary>
        public float CurrentShrinkFactor
        {
            get { return _CurrentShrinkFactor; }
            set 
            {
                Logger.Assert(value > 0.0f, "CurrentShrinkFactor being set to non-positive number", false);
                _CurrentShrinkFactor = value; 
            }
        }
    }
}
