/*
 * Disk-serializable character asset holding a name, home region, references to controller
 * settings, visuals and sounds, and height, team and melee settings. CreateEmpty fills in AI
 * controller settings and stickman visuals; ClearReferences drops the assets behind two of the
 * references.
 */
using GameWork;
using GameWork.Serialization;
using GameWork.Audio;

namespace Inversion2D
{
    public class CharacterDefinition : GameAsset
    {
        [DiskSerializable, Transactable]
        public string Name;
        [DiskSerializable, Transactable]
        public string Home; // The region/area of this character

        [DiskSerializable, Transactable]
        public AssetReference<FighterControllerSettings> ControllerSettings;
        [DiskSerializable, Transactable]
        public AssetReference<FighterVisualProperties> Visuals;
        [DiskSerializable, Transactable]
        public AssetReference<SoundLibrary> Sounds;

        [DiskSerializable, Transactable]
        public float Height = 2.0f;
        [DiskSerializable, Transactable]
        public EFighterTeam Team = EFighterTeam.None;
        [DiskSerializable, Transactable]
        public EMeleeAction MeleeAction;
        [DiskSerializable, Transactable]
        public string MeleeWeaponName = "Sword";

        // Character Select billboard UI flag
        [DiskSerializable, Transactable]
        public bool Cameo;

        /// <summary>
        /// Sounds is left null here, so code reading it from an empty definition has to allow for
        /// null.
        /// </summary>
        public static CharacterDefinition CreateEmpty()
        {
            CharacterDefinition ret = new CharacterDefinition();
            ret.ControllerSettings = new AssetReference<FighterControllerSettings>(new AIFighterControllerSettings());
            ret.Visuals = new AssetReference<FighterVisualProperties>(new StickmanFighterVisualProperties());
            return ret;
        }

        public override void ClearReferences()
        {
            // ControllerSettings is used without a null check, so it must be set before this runs;
            // Visuals is checked.
            this.ControllerSettings.Asset = null;
            if (null != this.Visuals)
                this.Visuals.Asset = null;
        }
    }
}
