/*
 * Defines a non-selectable text label and an editable single-line text field built on the text
 * button. The field keeps its own Value, separate from the displayed Text. Typed keys arrive
 * through OnButtonPressed and become characters, Ctrl+V replaces the value with the UI clipboard,
 * and Backspace and Activate come in as named input events. Each Animate call rebuilds the
 * displayed Text from Value, adding a cursor while the field is selected, or shows a mask for a
 * protected field that has not been edited.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using GameWork.Input;
using GameWork.Localization;

namespace GameWork.UI
{
    [Serializable]
    public class UITextLabelDesc : UITextButtonDesc
    {
        public override UIRenderableItem CreateItem( UIScreen owner )
        {
            return new UITextLabel( this, owner );
        }
    }

    [Serializable]
    public class UITextEntryFieldDesc : UITextLabelDesc
    {
        public bool IsProtected;

        public override UIRenderableItem CreateItem( UIScreen owner )
        {
            return new UITextEntryField( this, owner );
        }
    }

    public class UITextLabel : UITextButton
    {
        public UITextLabel( UITextButtonDesc desc, UIScreen owner )
            : base( desc, owner )
        {
            this.bSelectable = false;
        }

        /// <summary>
        /// Width comes from the tight measurement, height from the forced-selection one unless that
        /// is zero.
        /// </summary>
        public override Vector2 GetSizeOnScreen( ESelectionForce selectionForcing = ESelectionForce.ForceSelected )
        {
            Vector2 size = base.GetSizeOnScreen( selectionForcing );
            Vector2 tightSize = base.GetSizeOnScreen( ESelectionForce.UseActualValue );
            return new Vector2( tightSize.X, ( size.Y > 0 ) ? size.Y : tightSize.Y );
        }
    }

    public class UITextEntryField : UITextLabel
    {
        private string _value;
        public string Value
        {
            get
            {
                return _value; 
            }
            set
            {
                // Every assignment, even of the same text, marks the field edited, which ends the
                // protected mask.
                this.IsModified = true;
                _value = value;
                this.Text = value;
            }
        }
        public bool IsProtected;
        public bool IsModified { get; private set; }

        public int BlinkMilliseconds = 500;
        /// <summary>
        /// Game time in milliseconds when the field became selected; 0 means not selected yet.
        /// </summary>
        private int SelectionStartTime;

        public UITextEntryField( UITextEntryFieldDesc desc, UIScreen owner )
            : base( desc, owner )
        {
            this.IsProtected = desc.IsProtected;

            this.bSelectable = true;
            _value = this.Text;
        }

        public override bool HandleInputEvent( InputReceiverEvent e )
        {
            if ( PlayerInputState.IsKeyboardKey( e.InstigatingButton ) )
            {
                Keys k = PlayerInputState.ConvertToKey( e.InstigatingButton );
                // Letter keys are consumed here so they do not fire other named events; their
                // characters are added in OnButtonPressed.
                if ( k >= Keys.A && k <= Keys.Z )
                    return true;
            }

            if ( e.Name.Equals( "Activate" ) )
            {
                // Confirming the field moves selection to the next item on the screen.
                this.Owner.SelectNextItem();
                return true;
            }

            if ( e.Name.Equals( "Backspace" ) )
            {
                this.RemoveLastChar();
                return true;
            }
            return base.HandleInputEvent( e );
        }

        #region IInputReceiver Interface
        public override void OnButtonPressed( int button )
        {
            base.OnButtonPressed( button );

            Keys k = PlayerInputState.ConvertToKey( button );
            if ( k == Keys.None )
                return;
            KeyboardInput.EModifier modifiers = KeyboardInput.GetModifiers();
            // Requires Control alone, so Ctrl+Shift+V does not paste; the clipboard text replaces
            // the whole value rather than inserting.
            if ( modifiers == KeyboardInput.EModifier.Control && k == Keys.V )
            {  //  Paste
                string clipString = UI.UIDataStash.GetClipboard();
                if ( !string.IsNullOrEmpty( clipString ) )
                {
                    this.Value = clipString;
                }
                return;
            }

            bool bHardUpper = ( modifiers & KeyboardInput.EModifier.Shift ) != 0;
            // Shift and Caps Lock cancel each other: uppercase is forced when exactly one of them
            // is active.
            bool bSoftUpper = ( bHardUpper != KeyboardInput.IsCapsLockOn() );
            
            char ch = KeyboardInput.ConvertToChar( k,  bHardUpper );
            // A null character means the key has no printable character, so nothing is added.
            if ( ch == '\0' )
                return;

            if ( bSoftUpper )
                ch = Char.ToUpperInvariant( ch );

            this.AppendChar( ch );
        }
        #endregion

        private void AppendChar( char ch )
        {
            if ( this.Value == null )
                this.Value = "";
            // Goes through the setter, so each typed character marks the field edited.
            this.Value = this.Value + ch;
        }

        private void RemoveLastChar()
        {
            if ( string.IsNullOrEmpty( this.Value ) )
                return;
            this.Value = this.Value.Remove( this.Value.Length - 1 );
        }

        public override void Animate( GameTime time )
        {
            // A protected field shows a fixed mask until the user changes it, so the stored text
            // is never displayed.
            if ( this.IsProtected && !this.IsModified )
            {
                this.Text = "****";
                base.Animate( time );
                return;
            }
            
            this.Text = this.Value;
            if ( this.Owner.GetSelectedItem() == this )
            {
                int millisecondsElapsed = (int)time.TotalGameTime.TotalMilliseconds;
                if ( this.SelectionStartTime == 0 )
                {
                    this.SelectionStartTime = millisecondsElapsed;
                }

                if ( string.IsNullOrEmpty( this.Text ) )
                {
                    // The placeholder cursor blinks every BlinkMilliseconds: with 500, 700 ms
                    // after selection gives 1 (odd, blank) and 1200 ms gives 2 (even, underscore).
                    if ( ( ( millisecondsElapsed - this.SelectionStartTime ) / this.BlinkMilliseconds ) % 2 == 0 )
                        this.Text = "_";
                    else
                        this.Text = " ";
                }
                else
                    this.Text += "_";
            }
            else
            {
                // Resetting lets the blink restart from the underscore the next time the field is
                // selected.
                this.SelectionStartTime = 0;
            }
            base.Animate( time );
        }
    }
}
