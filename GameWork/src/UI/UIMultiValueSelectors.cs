/*
 * Provides UI buttons that cycle through a fixed list of values and show the current one as
 * localized text. Each description class builds its item. The item keeps parallel arrays of values
 * and display keys and an index into them, and rebuilds the button text after every index change.
 * The generic item takes its values from the description's Items array. The enum variant fills the
 * same arrays by reflection from a named enum type.
 */
using System;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork.Input;

namespace GameWork.UI
{
    [Serializable]
    public class UIMultiValueSelectDesc<ItemType> : UITextButtonDesc
    {
        public ItemType[] Items;
        public bool bShowName;

        public override UIRenderableItem CreateItem( UIScreen owner )
        {
            return new UIMultiValueSelectItem<ItemType>( this, owner );
        }
    }

    [Serializable]
    public class UIEnumSelectorButtonDesc : UIMultiValueSelectDesc<int>
    {
        public string Enum;

        public override UIRenderableItem CreateItem( UIScreen owner )
        {
            return new UIEnumSelectorButton( this, owner );
        }
    }

    public class UIMultiValueSelectItem<ItemType> : UITextButton
    {
        protected bool bShowName;
        /// <summary>
        /// Localization keys shown for each entry, kept index-aligned with Values.
        /// </summary>
        protected DynamicArray<string> DisplayValues = new DynamicArray<string>();
        protected DynamicArray<ItemType> Values = new DynamicArray<ItemType>();

        private StringBuilder DisplayString = new StringBuilder(100);

        public UIMultiValueSelectItem( UIMultiValueSelectDesc<ItemType> desc, UIScreen owner )
            : base( desc, owner )
        {
            // The base constructor runs InitValues, so an override executes before the derived
            // constructor body.
            this.CurrentValueIndex = 0;
            this.bShowName = desc.bShowName;
            InitValues( desc );
            UpdateDisplayString();
        }

        protected virtual void InitValues( UIMultiValueSelectDesc<ItemType> desc )
        {
            this.Values.Add( desc.Items );

            foreach ( var item in desc.Items )
            {
                this.DisplayValues.Add( item.ToString() );
            }
        }

        public override bool HandleInputEvent( InputReceiverEvent e )
        {
            bool bHandled = false;
            // Only these three events are consumed; any other event returns false without reaching
            // the base class.
            switch ( e.Name )
            {
                case "Activate":
                case "NextValue":
                    SelectNext();
                    Activate( e.Player );
                    bHandled = true;
                    break;

                case "PreviousValue":
                    SelectPrevious();
                    Activate( e.Player );
                    bHandled = true;
                    break;
            }
            return bHandled;
        }

        public virtual void SelectNext()
        {
            if ( this.Values.Count > 0 )
            {
                // Wraps from the last entry back to the first; with three values index 2 becomes
                // 0.
                this.CurrentValueIndex = ( CurrentValueIndex + 1 ) % Values.Count;
            }
            UpdateDisplayString();
        }
        public virtual void SelectPrevious()
        {
            if ( this.Values.Count > 0 )
            {
                // Adding Count keeps the operand non-negative: with three values index 0 becomes
                // 2.
                this.CurrentValueIndex = ( CurrentValueIndex - 1 + Values.Count ) % Values.Count;
            }
            UpdateDisplayString();
        }

        public virtual void UpdateDisplayString()
        {
            this.DisplayString.Clear();
            if ( bShowName )
            {
                // Produces text like "Name: Value", with both parts passed through the
                // localization lookup.
                this.DisplayString.Append( Localization.LocalizationDatabase.GetLocalizedString( Name ) );
                this.DisplayString.Append( ": " );
            }

            if ( this.Values.Count > 0 )
            {
                this.DisplayString.Append( Localization.LocalizationDatabase.GetLocalizedString( this.DisplayValues[ this.CurrentValueIndex ] ) );
            }
            else
            {
                this.DisplayString.Append( "Error: No values in enum" );
            }

            // The same StringBuilder is handed over each time, so the button reads the contents
            // written here.
            this.TextBuilder = this.DisplayString;
        }

        public override Vector2 GetSizeOnScreen( ESelectionForce selectionForcing )
        {
            return ComputeSize( selectionForcing );
        }

        /// <summary>
        /// Measures the button with every value shown in turn and keeps the component-wise maximum,
        /// so the layout size does not change as the user cycles. With no values the loop never
        /// runs and the size is zero.
        /// </summary>
        private Vector2 ComputeSize( ESelectionForce selectionForce )
        {
            int preIndex = this.CurrentValueIndex;
            Vector2 size;
            size = new Vector2();
            for ( int i = 0; i < Values.Count; i++ )
            {
                SelectNext();
                Vector2 s = base.GetSizeOnScreen( selectionForce );
                size = Vector2.Max( size, s );
            }
            //	Reset to original
            this.CurrentValueIndex = preIndex;
            UpdateDisplayString();

            return size;
        }

        public override void Activate( PlayerIndex player )
        {
            // Only starts the activation animation from progress 0.
            this.AnimState = ESelectableAnimState.Activated;
            this.AnimProgress = 0.0f;
        }

        public virtual ItemType GetValue()
        {
            return this.Values[ this.CurrentValueIndex ];
        }

        public virtual void SetCurrentIndex( int index )
        {
            this.CurrentValueIndex = index;
            UpdateDisplayString();
        }

        public int CurrentValueIndex { get; protected set; }
    }

    public class UIEnumSelectorButton : UIMultiValueSelectItem<int>
    {
        Type EnumType;
        public UIEnumSelectorButton( UIEnumSelectorButtonDesc desc, UIScreen owner )
            : base( desc, owner )
        { }

        protected override void InitValues( UIMultiValueSelectDesc<int> rawDesc )
        {
            // The cast holds because UIEnumSelectorButtonDesc is the only description that builds
            // this item.
            UIEnumSelectorButtonDesc desc = (UIEnumSelectorButtonDesc)rawDesc;
            this.EnumType = TypeHelpers.FindType( desc.Enum );
            string prefix = ( desc.Text ?? "" );

            // An enum's public static fields are its named members, one per constant.
            var values = this.EnumType.GetFields( System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static );
            this.Values.Capacity = values.Length;
            this.DisplayValues.Capacity = values.Length;
            foreach ( var v in values )
            {
                // The display key is the description's Text prefix followed by the member name,
                // and is later looked up in the localization table.
                this.DisplayValues.Add( prefix + v.Name );
                // GetRawConstantValue returns a boxed value of the enum's underlying type, so this
                // unboxing cast only works for enums based on int.
                int value = (int)v.GetRawConstantValue();
                this.Values.Add( value );
            }
        }

        public override bool HandleInputEvent( InputReceiverEvent e )
        {
            bool bHandled = false;
            // Same mapping as the base class: Activate and NextValue step forward, PreviousValue
            // steps back.
            switch ( e.Name )
            {
                case "Activate":
                case "NextValue":
                    SelectNext();
                    Activate( e.Player );
                    bHandled = true;
                    break;

                case "PreviousValue":
                    SelectPrevious();
                    Activate( e.Player );
                    bHandled = true;
                    break;
            }
            return bHandled;
        }

        public void SetValue( int value )
        {
            // Linear search: the first member with a matching value wins, and an unknown value
            // leaves the selection unchanged.
            for ( int i = 0; i < Values.Count; i++ )
            {
                if ( value == Values[ i ] )
                {
                    this.CurrentValueIndex = i;
                    this.UpdateDisplayString();
                    break;
                }
            }
        }
    }
}
