using Microsoft.Xna.Framework;
using GameWork.Input;

namespace GameWork.UI
{
    /// <summary>
    /// All elements of a UI page will need to be able to be processed and rendered, but they also need to be selectable and able to 
    /// process their own input.
    /// </summary>
    public interface IUISelectableItem
    {
        // Get/Set
        string GetName();

        // Note: An object is by default, NOT selected unless we call this function.
        void Select(); // n.b. "in-context" functions tell each object what its doing in the current context.
        /// <summary>
        /// Items start out unselected until Select is called.
        /// </summary>
        void Deselect();
        // If the selectable item provides us with choices (e.g. checkbox, dropdown), then this will be the 
        // function that lets the UI system know the user has activated this element.
        void Activate(PlayerIndex player);

        /// <summary>
        /// Returns false when the item is currently disabled.
        /// </summary>
        bool IsCurrentlySelectable();   // A selectable item may be buildable/enableable (in this case it'll return false)
        /// <summary>
        /// Returns true when the event was consumed.
        /// </summary>
        bool HandleInputEvent(InputReceiverEvent e);   // An object should have enough information here to process events conditionally

        /// <summary>
        /// This is only meaningful for the item that is currently selected.
        /// </summary>
        void OnButtonPressed(int button);       // This allows a UI element to be clicked on (if this UI element is the one selected at the moment).
        void Animate(GameTime time);            // Animates the current element.
        ESelectableAnimState GetAnimState();
    }
}
