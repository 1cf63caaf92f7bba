/*
 * Holds the settings for a menu screen: position, colours, text heights, items, font, alignment,
 * stacking behaviour and music. It builds UIScreen instances from them. Of its IDiskSerializable
 * hooks, only LoadDependencies does work, loading the screen's music by name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork.Input;
using GameWork.Serialization;
using GameWork.Graphics;
using GameWork.Audio;

namespace GameWork
{
namespace UI
{
    public class UIScreenArchetype : IDiskSerializable
    {
        #region Member Variables
        public string           Name;
        public Vector2          Location    = new Vector2( 0.5f, 0.5f );
        public Color            UnselectedColor = Color.Black;
        public Color            SelectedColor = Color.Red;
        public float            UnselectedTextHeight = 0.050f;
        public float            SelectedTextHeight = 0.060f;

        // Events to override behaviors on an entire screen (e.g. for activation/deactivation of a menu)
        public string           ActivationCallback;
        public string           DeactivationCallback;

        public string[]         Items;
        public EImageAlignment  Alignment;
        public string           Font;
        public bool             HidesOtherScreens;
        public bool             ForceTop;
        public bool             AllowMultiple;
        public bool             CanBePopped = true;
        public MusicPreset      Music;
        #endregion

        /// <summary>
        /// Virtual, so derived archetypes can build specialised screens.
        /// </summary>
        public virtual UIScreen CreateInstance( UserInterface UI )
        {
            return new UIScreen( this, UI );
        }

        #region IDiskSerializable implementation
        public void PreSave()
        {
            // no work needed
        }
        public void PostSave()
        {
            // no work needed
        }
        public void LoadDependencies()
        {
            // Runs during the dependency pass of a load. A missing preset or an empty music name
            // loads nothing.
            if( Music != null && !TypeHelpers.IsEmptyString( Music.Name ) )
            {
                AudioSystem.LoadMusic( Music.Name );
            }
        }
        public void PostLoad()
        {
            // no work needed
        }
        /// <summary>
        /// No custom data is written or read; the serializer's generic field handling alone
        /// applies.
        /// </summary>
        public void Serialize( DiskSerializer serializer )
        {
        }
        #endregion
    }
}
}
