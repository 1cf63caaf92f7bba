/*
 * Holds per-arena settings, most public fields marked Editable and DiskSerializable. The
 * constructor creates the camera zoom parameters and the music preset; every other field takes its
 * initialiser or the type default.
 */
using GameWork;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.UI;

using Color = Microsoft.Xna.Framework.Color;
using GameWork.Streaming;
using GameWork.Audio;
using Inversion2D.Camera;

using Microsoft.Xna.Framework;
using GameWork.Serialization;
using Serialization = GameWork.Serialization;

namespace Inversion2D
{
public class ArenaProperties
{
        // the layer that fighters are spawned on
        [ Serialization.DiskSerializable, Editable ]
        public uint   FighterLayer = 247;

        // the closest layer to the fighters spawned for the level
        [ Serialization.DiskSerializable, Editable ]
        public int    ClosestBackgroundLayer = 10;

        /// <summary>
        /// Two shapes for the area given by ScreenWrapBounds; ScreenWrapShape picks one.
        /// </summary>
        public enum EScreenWrapShape
        {
                Rectangular,
                Ellipsoid
        }

        [ Serialization.DiskSerializable, Editable ]
        public string                ScriptName;

        [ Serialization.DiskSerializable, Editable ]
        public CameraIdleZoomParameters CameraZoomSettings;

        [ Editable, Serialization.DiskSerializable ]
        public Vector2               CameraOffset;

        [ Serialization.DiskSerializable, Editable ]
        public float                 DustParticleGravity;

        /// <summary>
        /// Editor limits run from -1 up to 131072, so the sentinel sits just below the smallest
        /// real count of 0.
        /// </summary>
        [ Editable( Min = -1,
                    Max = 131072 ), Serialization.DiskSerializable ]
        public int                   DustParticleCount = -1; // -1 = use default count

        /// <summary>
        /// The editor range 0 to 31 allows 32 layer indices; the default is 17.
        /// </summary>
        [ Editable( Min = 0, Max = 31 ), Serialization.DiskSerializable ]
        public int                   DustParticleLayer = 17;

        [ Editable, Serialization.DiskSerializable ]
        public float                 PaperGrainOpacity = 0.15f;

        [ Editable, Serialization.DiskSerializable ]
        public float                 GibDuration = 4.0f;

        [ Editable( bCopyTransactable = true ), Serialization.DiskSerializable ]
        public MusicPreset Music;

        [ Editable, Serialization.DiskSerializable ]
        public float                 MinDesiredSpawnDistance = 20.0f;

        [ Editable, Serialization.DiskSerializable ]
        public float                 HillclimbAngleThreshold;

        /// <summary>
        /// Carries no attributes, so unlike HillclimbAngleThreshold it is neither Editable nor
        /// DiskSerializable, and this class leaves it at 0.
        /// </summary>
        public float                 HillclimbDPThreshold;

        [ Editable, Serialization.DiskSerializable ]
        public float                 SlideMaxDuration;

        [ Editable, Serialization.DiskSerializable ]
        public Vector2               CloudDriftRate = new Vector2( 2.5f, 2.5f );

        /// <summary>
        /// With these defaults each component of CloudVelocityMin stays below CloudVelocityMax: x
        /// runs from -3 to -2 and y from -0.65 to 0.65.
        /// </summary>
        [ Editable, Serialization.DiskSerializable ]
        public Vector2               CloudVelocityMin = new Vector2( -3.0f, -0.65f );

        [ Editable, Serialization.DiskSerializable ]
        public Vector2               CloudVelocityMax = new Vector2( -2.0f, 0.65f );

        /// <summary>
        /// These three private fields are marked DiskSerializable with bDeprecated = true and have
        /// no Editable attribute.
        /// </summary>
        [ Serialization.DiskSerializable( bDeprecated = true ) ]
        private string                BackgroundMusic = null;

        [ Serialization.DiskSerializable( bDeprecated = true ) ]
        private float                 MusicVolume = 1.0f;

        [ Serialization.DiskSerializable( bDeprecated = true ) ]
        private float                 MusicFadeDuration = 1.5f;

        /// <summary>
        /// Defaults to Vector2.Zero, so an arena that sets nothing here starts with zero-sized wrap
        /// bounds.
        /// </summary>
        [ Editable, Serialization.DiskSerializable ]
        public Vector2               ScreenWrapBounds = Vector2.Zero;

        [ Editable, Serialization.DiskSerializable ]
        public EScreenWrapShape        ScreenWrapShape = EScreenWrapShape.Rectangular;

        [ Editable, Serialization.DiskSerializable ]
        public bool                    HasDeathPits = false;

        /// <summary>
        /// Creates the two reference-typed settings so a newly built instance never has them null;
        /// CameraIdleZoomParameters comes from its CreateDefault factory.
        /// </summary>
        public ArenaProperties()
        {
                CameraZoomSettings = CameraIdleZoomParameters.CreateDefault();
                Music = new MusicPreset();
        }
}

}//ns Inversion2D
