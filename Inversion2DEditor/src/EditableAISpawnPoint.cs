using System;
using Microsoft.Xna.Framework;
using GameWork;
using Inversion2D;

namespace Inversion2DEditor
{
    /// <summary>
    /// Designtime version of spawn point.
    /// </summary>
    public class EditableAISpawnPoint : EditableSpawnPoint
    {
        /// /////////////////////////////////////////////////////////////////
        /// Transactable members
        /// /////////////////////////////////////////////////////////////////
        [CopyTransactable]
        public AISpawnTemplate FighterTemplate;
        [Editable]
        public string CharacterDefFilename = "";

        #region Constructor/Destructor

        /// <summary>
        /// Constructs an editable SpawnPoint.
        /// </summary>
        public EditableAISpawnPoint(Arena arena, AISpawnPoint spawnPoint)
            : base(arena, spawnPoint)
        {
        }

        /// <summary>
        /// This should only be called from automated tests and execution of program code.
        /// </summary>
        public EditableAISpawnPoint() 
        {
        }

        #endregion

        #region TransactableObject interface

        public override void OnDelete()
        {
            // The AI spawn point is removed through the arena before fields are cleared, and
            // before base.OnDelete, which would otherwise call DeleteSpawnPoint with it.
            Arena.DeleteAISpawnPoint(GetAISpawnPoint());

            SpawnPoint = null;
            Arena = null;
            base.OnDelete();
        }

        public override void Recreate(EditableObject template, Guid guid, bool bRegisterWithUndoSystem)
        {
            base.Recreate(template, guid, bRegisterWithUndoSystem);
            // Replaces the plain spawn point found by base.Recreate with the AI spawn point under
            // the same guid.
            SpawnPoint = Arena.GetAISpawnPoint(Guid_SpawnPoint);
        }

        public override void PostUndoRedo(object editor, ETransactionType transactionType)
        {
            Editor edit = (Editor)editor;

            // AI spawn points are kept in a separate arena collection, so the lookup and rebuild
            // use the AI-specific calls.
            SpawnPoint = Arena.GetAISpawnPoint(Guid_SpawnPoint);
            if (null == SpawnPoint)
            {
                SpawnPoint = new AISpawnPoint(Location, Angle, Arena.GetScene(), Guid_SpawnPoint, bIsInitial, ref FighterTemplate);
                Arena.AddAISpawnPoint(GetAISpawnPoint());
            }
            Update();
        }

        public override void Refresh()
        {
            FighterTemplate = GetAISpawnPoint().FighterTemplate;

            CharacterDefFilename = FighterTemplate.CharacterDef.GetAssetPath(); 
            // "$ip" marks a character definition owned by this instance; it shows as an empty file
            // name in the editor.
            if ("$ip" == CharacterDefFilename)
            {
                // Asset is owned by instance, hide it.
                CharacterDefFilename = "";
            }
            if (CharacterDefFilename.Length > 0)
            {
                CharacterDefinition def = (CharacterDefinition)AssetDatabase.GetAsset(CharacterDefFilename);
                if (null == def)
                {
                    // A named definition not yet in the database is registered from this template,
                    // so other spawn points can share it.
                    AssetDatabase.RegisterAsset(FighterTemplate.CharacterDef);
                }
                else if (def != FighterTemplate.CharacterDef.Asset)
                {
                    // An existing database entry wins over the template's copy so every spawn
                    // point shares one definition.
                    FighterTemplate.CharacterDef.Asset = def;
                    GetAISpawnPoint().FighterTemplate = FighterTemplate;
                }
            }

            base.Refresh();
        }

        public override void Update()
        {
            string filename = CharacterDefFilename;
            // An empty file name maps back to the instance-owned "$ip" path.
            if (0 == filename.Length)
                filename = "$ip";

            // Check for update to asset ref by comparing file names and ensuring different
            // unless template is for instancing.
            if (FighterTemplate.CharacterDef.Asset == null || (FighterTemplate.CharacterDef.GetAssetPath() != filename && "$ip" != filename))
            {
                // Don't override the asset, since it is NULL, or we are using a name we can override.
                FighterTemplate.CharacterDef.Asset = (CharacterDefinition)AssetDatabase.GetAsset(filename);
            }

            // If the lookup gave nothing or the path still differs, an empty definition is created
            // under the requested name so the reference always has an asset.
            if (FighterTemplate.CharacterDef.Asset == null || FighterTemplate.CharacterDef.GetAssetPath() != filename)
            {
                // The asset to use for this asset reference is null, or a different name than the one we need.
                FighterTemplate.CharacterDef.Asset = CharacterDefinition.CreateEmpty();
                FighterTemplate.CharacterDef.SetAssetPath(filename);
                AssetDatabase.RegisterAsset(FighterTemplate.CharacterDef);
            }
            else if (filename.Length > 0 && "$ip" != filename && null == AssetDatabase.GetAsset(filename))
            {
                // Asset exists in this reference.  We might need to register it as a new asset name.
                AssetDatabase.RegisterAsset(FighterTemplate.CharacterDef);
            }


            // The template is written back before base.Update, which syncs the shared spawn point
            // fields.
            GetAISpawnPoint().FighterTemplate = FighterTemplate;
            base.Update();
        }

        #endregion

        public AISpawnPoint GetAISpawnPoint()
        {
            return (AISpawnPoint)SpawnPoint;
        }
    }
}
