/*
 * Builds a tool window with three tabs: clipboard views that pick the editor's clipboard slot, a
 * prefab page whose group list fills a panel with draggable thumbnails, and an images page for
 * browsing PNG textures under the game data Tex folder. Each prefab thumbnail stores a ready-made
 * game object as its Tag, and ThumbnailMouseDown hands that object to a copy drag. Image
 * thumbnails are built from the images page paint handler, which rescans when the 10 second
 * interval has passed or when OpenDirectory sets bForceRefresh. Folder thumbnails navigate through
 * OpenDirectory instead of dragging. Every thumbnail owns a Scene, so viewport OnClose must run
 * before a panel is cleared or the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.Xna.Framework;
using Inversion2D;
using GameWork;
using GameWork.Graphics;
using GameWork.Streaming;
using Inversion2D.Graphics;

namespace Inversion2DEditor
{
    /// <summary>
    /// Holds the editor reference and the current image folder. The paint handler and navigation
    /// share CurrentImageDirectory, LastImageFileCheckTime and bForceRefresh to decide when and
    /// where to rescan.
    /// </summary>
    public class BrowserForm : Form
    {
        /// <summary>
        /// Texture path used for every folder thumbnail except the ".." entry.
        /// </summary>
        public const string FolderImage = "Editor/UI/Folder";

        /// <summary>
        /// MinValue means no scan has run yet, so the first paint of the images page always scans.
        /// </summary>
        private DateTime LastImageFileCheckTime = DateTime.MinValue;

        /// <summary>
        /// A paint 5 seconds after the last scan skips rescanning, and one 11 seconds after it
        /// rescans.
        /// </summary>
        private TimeSpan ImageFileCheckInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The values 0 to 4 are compared with the list box's selected index. SpawnPoints is 0,
        /// AISpawnPoint at 1 lines up with the item captioned "AI Fighters", and Other is 4.
        /// </summary>
        private enum EPrefabGroup
        {
            SpawnPoints,
            AISpawnPoint,
            Pickups,
            Foliage,
            Other
        }

        /// <summary>
        /// Folder shown on the Images page. It starts at the game data Tex folder and changes only
        /// through OpenDirectory.
        /// </summary>
        private string CurrentImageDirectory;

        /// <summary>
        /// Stays null because InitializeComponent never creates it, so Dispose skips it.
        /// </summary>
        private IContainer components = null;

        private TabControl MainTabControl;

        private TabPage ClipboardPage;

        private TabPage PrefabPage;

        private ListBox PrefabGroupsListBox;

        /// <summary>
        /// The clipboard views are public so the editor can reach them directly.
        /// GetClipboardViewportControl maps index 2 to this one.
        /// </summary>
        public EditorViewportControl Clipboard3ViewportControl;

        public EditorViewportControl Clipboard2ViewportControl;

        public EditorViewportControl Clipboard1ViewportControl;

        private FlowLayoutPanel PrefabsPanel;

        private TabPage ImagesPage;

        private FlowLayoutPanel ImagesPanel;

        /// <summary>
        /// Owning editor, set after InitializeComponent. It is used only by the clipboard click
        /// handlers.
        /// </summary>
        private Editor Editor;

        /// <summary>
        /// Set by OpenDirectory so the next paint of the images page rescans whatever the interval.
        /// That paint clears it again.
        /// </summary>
        private bool bForceRefresh = false;

        /// <summary>
        /// Set at the end of OnClose so that a second call returns early.
        /// </summary>
        private bool bClosed = false;

        /// <summary>
        /// The image browser starts at the game data Tex folder. Hooking FormClosed makes closing
        /// the window release thumbnail scenes through OnClose.
        /// </summary>
        public BrowserForm(Editor editor)
        {
            CurrentImageDirectory = Path.Combine(FileHelpers.GetGameDataPath(), "Tex");

            InitializeComponent();

            this.Editor = editor;

            this.FormClosed += OnCloseEvent;
        }

        /// <summary>
        /// Adapts the FormClosed event to OnClose. The sender and arguments are ignored.
        /// </summary>
        public void OnCloseEvent(object sender, FormClosedEventArgs args)
        {
            this.OnClose();
        }

        /// <summary>
        /// Public, so it can be called without the close event. The images panel is cleaned before
        /// the prefabs panel.
        /// </summary>
        public void OnClose()
        {
            // Guards against closing twice, so thumbnail scenes are closed only once even when
            // OnClose is also called directly.
            if (bClosed) return;

            CleanupThumbnailScenes(ImagesPanel.Controls);
            CleanupThumbnailScenes(PrefabsPanel.Controls);

            // The flag is set only after both cleanups, so if one throws, a later call tries
            // again.
            bClosed = true;
        }

        /// <summary>
        /// Calls OnClose on each viewport control in the collection but leaves the controls in
        /// place. Callers that want an empty panel clear it afterwards.
        /// </summary>
        private void CleanupThumbnailScenes(Control.ControlCollection controls)
        {
            foreach (Control imageThumbnail in controls)
            {
                // Only viewport controls own scenes. Other controls in the panel are skipped.
                if (TypeHelpers.TypeCanCastTo(imageThumbnail.GetType(), typeof(EditorViewportControl)))
                {
                    ((EditorViewportControl)imageThumbnail).OnClose();
                }
            }
        }

        /// <summary>
        /// Maps 0, 1 and 2 to the three clipboard views. Any other index gives null.
        /// </summary>
        public EditorViewportControl GetClipboardViewportControl(int index)
        {
            // Index order follows screen order: index 0 is the top view at y 0 and index 2 is the
            // bottom one at y 302.
            if (0 == index) return Clipboard1ViewportControl;
            else if (1 == index) return Clipboard2ViewportControl;
            else if (2 == index) return Clipboard3ViewportControl;

            return null;
        }

        /// <summary>
        /// Clicking a clipboard view selects its slot in the editor. The slot numbers 0 to 2 match
        /// GetClipboardViewportControl.
        /// </summary>
        private void Clipboard1Selected(object sender, System.EventArgs e)
        {
            this.Editor.SetClipboardIndex(0);
        }

        private void Clipboard2Selected(object sender, System.EventArgs e)
        {
            this.Editor.SetClipboardIndex(1);
        }

        private void Clipboard3Selected(object sender, System.EventArgs e)
        {
            this.Editor.SetClipboardIndex(2);
        }

        /// <summary>
        /// Scans only the current folder. Subfolders are listed as navigation thumbnails rather
        /// than scanned.
        /// </summary>
        private void AddImageThumbnails()
        {
            AddImageThumbnails_Recursive(CurrentImageDirectory);
        }

        /// <summary>
        /// Panel order is "..", then subfolders, then PNG files, because each is appended in turn.
        /// On a rescan, only entries that are missing are appended at the end.
        /// </summary>
        private void AddImageThumbnails_Recursive(string imgDir)
        {
            // The ".." entry is added once and then kept, because ImageThumbnailExists matches on
            // control Name and the panel is only cleared on directory change.
            if (!ImageThumbnailExists("..")) AddNavigationThumbnail("..");

            // GetDirectories throws if imgDir no longer exists, and nothing here catches the
            // exception before it reaches the paint handler.
            string[] imageDirs = Directory.GetDirectories(imgDir);
            foreach (string imageDir in imageDirs)
            {
                // Each directory entry keeps the form of imgDir. It serves both as the lookup key
                // and as the target later passed to OpenDirectory.
                if (!ImageThumbnailExists(imageDir)) AddNavigationThumbnail(imageDir);
            }

            // Only .png files directly in this folder are listed, so other image types never
            // appear.
            IEnumerable<string> imageFiles = Directory.EnumerateFiles(imgDir, "*.png", SearchOption.TopDirectoryOnly);
            // Full paths are stored so they match the Name given to each thumbnail, since
            // ImageThumbnailExists compares names exactly.
            DynamicArray<string> imageFilePaths = new DynamicArray<string>();
            foreach (string imageFile in imageFiles)
            {
                imageFilePaths.Add(Path.GetFullPath(imageFile));
            }

            foreach (string imageFile in imageFilePaths)
            {
                // A file written after its texture was last loaded is reloaded in place, so edits
                // on disk show up without rebuilding its thumbnail.
                if (File.GetLastWriteTime(imageFile) > GetImageLoadTime(imageFile))
                {
                    RefreshImageThumbnail(imageFile);
                }

                // Existing thumbnails are skipped, so repeated paints add only files that are new
                // on disk. Deleted files keep their thumbnails until the directory is reopened.
                if (!ImageThumbnailExists(imageFile))
                {
                    AddImageThumbnail(imageFile);
                }
            }
        }

        /// <summary>
        /// Linear scan of the panel using an exact, case-sensitive Name match. Each rescan calls it
        /// once per folder and per file.
        /// </summary>
        private bool ImageThumbnailExists(string filepath)
        {
            foreach (Control imageThumbnail in ImagesPanel.Controls)
            {
                if (imageThumbnail.Name.Equals(filepath)) return true;
            }

            return false;
        }

        /// <summary>
        /// Clear removes the controls from the panel without disposing them. Their scenes have
        /// already been closed by CleanupThumbnailScenes.
        /// </summary>
        private void ClearImageThumbnails()
        {
            CleanupThumbnailScenes(ImagesPanel.Controls);
            ImagesPanel.Controls.Clear();
        }

        /// <summary>
        /// The returned time is compared with the file's last write time to decide whether to
        /// reload.
        /// </summary>
        private DateTime GetImageLoadTime(string filepath)
        {
            return ContentStreamer.GetLoadTime(EContentType.Texture, filepath);
        }

        private string GetImageDirectoryRelativePath(string filepath)
        {
            // The index lands just past "\Tex\" (this platform's separator), so the result is relative to the Tex folder.
            // Example: "C:\Data\Tex\UI\Button.png" gives "UI\Button.png". LastIndexOf picks the
            // last "\Tex" in the path, and a path with no "\Tex" gives -1 + 5 = 4, cutting the
            // first four characters instead.
            int pathStart = filepath.LastIndexOf(Path.DirectorySeparatorChar + "Tex") + 1 + 4;
            string relPath = filepath.Substring(pathStart, filepath.Length - pathStart);
            return relPath;
        }

        /// <summary>
        /// A reload is an unload followed by a load under the same Tex-relative key. The thumbnail
        /// control itself is not rebuilt.
        /// </summary>
        private void RefreshImageThumbnail(string filepath)
        {
            string relPath = GetImageDirectoryRelativePath(filepath);

            ContentStreamer.UnloadContent(relPath, EContentType.Texture);
            ContentStreamer.LoadContent(relPath, EContentType.Texture);
        }

        /// <summary>
        /// Each image gets its own Scene named after the file, a sprite whose texture is the
        /// Tex-relative path, and a 100 by 100 thumbnail. The texture is loaded before the sprite
        /// is set up.
        /// </summary>
        private void AddImageThumbnail(string filepath)
        {
            Scene scene = new Scene(filepath + " scene", RenderCamera.ERenderPass.All);

            string relPath = GetImageDirectoryRelativePath(filepath);

            DateTime loadStartTime = DateTime.Now;
            ContentStreamer.LoadContent(relPath, EContentType.Texture);

            Sprite2DAnimating image = new Sprite2DAnimating();
            // Same argument layout as the folder sprites in AddNavigationThumbnail, except for the
            // texture path.
            image.Init(new Vector2(), new Vector2(4, 4), new Vector2(1, 0), Microsoft.Xna.Framework.Color.White, RenderCamera.ERenderPass.All, 16, null, relPath, 0, false, 1, 1);

            ThumbnailViewportControl thumb = new ThumbnailViewportControl(scene, null, null, image);
            // Location stays at the origin because the FlowLayoutPanel places each added control
            // in turn.
            thumb.Location = new System.Drawing.Point(0, 0);
            // The name holds the full path. It serves as the lookup key for ImageThumbnailExists
            // and names the file that RefreshImageThumbnail reloads.
            thumb.Name = filepath;
            // Image thumbnails are 100 by 100, smaller than the 150 by 150 prefab thumbnails.
            thumb.Size = new System.Drawing.Size(100, 100);
            thumb.TabIndex = 0;
            thumb.SetScene(scene);
            thumb.MouseDown += ThumbnailMouseDown;
            // The tag is the object handed to DoDragDrop when the thumbnail is pressed.
            thumb.Tag = image;

            ImagesPanel.Controls.Add(thumb);
        }

        /// <summary>
        /// Builds a folder thumbnail captioned with the folder's last path segment. Its MouseDown
        /// navigates instead of starting a drag.
        /// </summary>
        private void AddNavigationThumbnail(string filepath)
        {
            // ".." is the parent link. It has no folder image, and it is captioned "../" instead
            // of a folder name.
            bool bRoot = filepath.Equals("..");

            Scene scene = new Scene(filepath + " scene", RenderCamera.ERenderPass.All);
            string folderImage = bRoot ? null : FolderImage;

            Sprite2DAnimating image = null;
            if (null != folderImage)
            {
                image = new Sprite2DAnimating();
                image.Init(new Vector2(), new Vector2(4, 4), new Vector2(1, 0), Microsoft.Xna.Framework.Color.White, RenderCamera.ERenderPass.All, 16, null, folderImage, 0, false, 1, 1);
            }

            // For "C:\Data\Tex\UI" the caption is "UI", because GetFileName returns the last
            // segment of a path that has no trailing separator.
            ThumbnailViewportControl thumb = new ThumbnailViewportControl(scene, bRoot ? "../" : Path.GetFileName(filepath), null, image);
            thumb.Location = new System.Drawing.Point(0, 0);
            // Navigation thumbnails use Name as the target directory, or ".." to go up.
            thumb.Name = filepath;
            thumb.Size = new System.Drawing.Size(100, 100);
            thumb.TabIndex = 0;
            thumb.SetScene(scene);
            thumb.MouseDown += NavigationMouseDown;
            // Tag holds the folder sprite, or null for "..". Navigation reads Name, not Tag.
            thumb.Tag = image;

            ImagesPanel.Controls.Add(thumb);
        }

        private void PrefabGroupsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cases are matched by list position, so the EPrefabGroup order must match the order
            // of the list box items added in InitializeComponent.
            switch (PrefabGroupsListBox.SelectedIndex)
            {
                // SelectedIndex is -1 when nothing is selected. That matches no case and leaves
                // the panel as it was.
                case (int) EPrefabGroup.SpawnPoints:
                    DisplaySpawnPointPrefabs();
                    break;
                case (int) EPrefabGroup.AISpawnPoint:
                    DisplayAISpawnPointPrefabs();
                    break;
                case (int) EPrefabGroup.Pickups:
                    DisplayPickupPrefabs();
                    break;
                case (int) EPrefabGroup.Foliage:
                    DisplayFoliagePrefabs();
                    break;
                case (int) EPrefabGroup.Other:
                    DisplayMiscellaneousPrefabs();
                    break;
            }
        }

        /// <summary>
        /// Every Display method calls this first, so only one group's thumbnails are ever in the
        /// panel.
        /// </summary>
        private void ClearPrefabThumbnails()
        {
            CleanupThumbnailScenes(PrefabsPanel.Controls);
            PrefabsPanel.Controls.Clear();
        }

        /// <summary>
        /// Shared by all prefab groups. It sizes the thumbnail, wires the drag handler and stores
        /// the prefab object as Tag. Callers pass either a skeleton renderable or a sprite for the
        /// preview, with the other null.
        /// </summary>
        private void AddPrefabThumbnail(string name, string caption, RenderControlProxy renderable, Sprite2DAnimating sprite, System.Drawing.Size size, Scene scene, object tag)
        {
            ThumbnailViewportControl thumb = new ThumbnailViewportControl(scene, caption, renderable, sprite);
            thumb.Location = new System.Drawing.Point(0, 0);
            thumb.Name = name;
            thumb.Size = size;
            thumb.TabIndex = 0;
            thumb.SetScene(scene);
            thumb.MouseDown += ThumbnailMouseDown;
            thumb.Tag = tag;
            this.PrefabsPanel.Controls.Add(thumb);
        }

        private void DisplaySpawnPointPrefabs()
        {
            // Old thumbnails have their scenes closed and are removed before the group is rebuilt,
            // so switching groups never stacks prefabs.
            ClearPrefabThumbnails();

            Scene scene = new Scene("PlayerSpawnPointPrefabControlScene", RenderCamera.ERenderPass.All);
            scene.SpriteBatcher.RenderFlags.SupportedRenderPasses = RenderCamera.ERenderPass.All;

            // The preview skeleton is drawn in black at (0, -0.5) in the thumbnail's own scene.
            FighterSkeleton playerSpawnPointSkeleton = SpawnPoint.CreateDisplaySkeleton(scene, new Vector2(0, -0.5f), 0, 1.0f, new Microsoft.Xna.Framework.Color(0, 0, 0));

            // The spawn point sits at the origin with the team's default value and the
            // PlayerFighter type. It is the drag payload, while the skeleton is only the preview.
            SpawnPoint spawn = new SpawnPoint(new Vector2(), 0, default(ESpawnPointTeam), ESpawnPointSupportedType.PlayerFighter, null, System.Guid.Empty, false);

            AddPrefabThumbnail("PlayerSpawnPointPrefabControl", "Player\nSpawnpoint", playerSpawnPointSkeleton, null, new System.Drawing.Size(150, 150), scene, spawn);
        }

        private void DisplayAISpawnPointPrefabs()
        {
            ClearPrefabThumbnails();

            // Slasher prefab
            Scene slasherPrefabMouseControlScene = new Scene("SlasherPrefabControlScene", RenderCamera.ERenderPass.All);

            FighterSkeleton aiSpawnPointSlasherSkeleton = SpawnPoint.CreateDisplaySkeleton(slasherPrefabMouseControlScene, new Vector2(0, -0.5f), 0, 1.0f, new Microsoft.Xna.Framework.Color(0, 1, 0));

            // Each AI prefab uses a new template, so later prefabs do not share a character
            // definition with earlier ones.
            AISpawnTemplate aiSpawnTemplate = AISpawnTemplate.CreateDefault();
            // An empty definition is wrapped in a reference and then given the slasher preset
            // path.
            aiSpawnTemplate.CharacterDef = new AssetReference<CharacterDefinition>(CharacterDefinition.CreateEmpty());
            aiSpawnTemplate.CharacterDef.SetAssetPath("Presets/RabbitSlasher01CharDef.xml");
            AISpawnPoint aiSlasherSpawn = new AISpawnPoint(new Vector2(), 0f, null, System.Guid.Empty, false, ref aiSpawnTemplate);

            AddPrefabThumbnail("AISlasherSpawnPointPrefabControl", "Slasher\nSpawnpoint", aiSpawnPointSlasherSkeleton, null, new System.Drawing.Size(150, 150), slasherPrefabMouseControlScene, aiSlasherSpawn);


            // Temp grenadier prefab
            Scene grenadierPrefabMouseControlScene = new Scene("GrenadierPrefabControlScene");

            // The skeleton variable is reused for each AI prefab, but each call creates a new
            // skeleton in that prefab's own scene.
            aiSpawnPointSlasherSkeleton = SpawnPoint.CreateDisplaySkeleton(grenadierPrefabMouseControlScene, new Vector2(0, -0.5f), 0, 1.0f, new Microsoft.Xna.Framework.Color(0, 1, 0));

            aiSpawnTemplate = AISpawnTemplate.CreateDefault();
            aiSpawnTemplate.CharacterDef = new AssetReference<CharacterDefinition>(CharacterDefinition.CreateEmpty());
            aiSpawnTemplate.CharacterDef.SetAssetPath("Presets/Char/Pumpketon01CharDef.xml");
            aiSlasherSpawn = new AISpawnPoint(new Vector2(), 0f, null, System.Guid.Empty, false, ref aiSpawnTemplate);

            AddPrefabThumbnail("AIGrenadierSpawnPointPrefabControl", "Pumpketon\nSpawnpoint", aiSpawnPointSlasherSkeleton, null, new System.Drawing.Size(150, 150), grenadierPrefabMouseControlScene, aiSlasherSpawn);

            // Shield Shooter prefab
            Scene shieldShooterPrefabMouseControlScene = new Scene("ShieldShooterPrefabControlScene", RenderCamera.ERenderPass.All);

            aiSpawnPointSlasherSkeleton = SpawnPoint.CreateDisplaySkeleton(shieldShooterPrefabMouseControlScene, new Vector2(0, -0.5f), 0, 1.0f, new Microsoft.Xna.Framework.Color(0, 1, 0));

            aiSpawnTemplate = AISpawnTemplate.CreateDefault();
            aiSpawnTemplate.CharacterDef = new AssetReference<CharacterDefinition>(CharacterDefinition.CreateEmpty());

            AIShieldShooterControllerSettings shieldShooterControllerSettings = new AIShieldShooterControllerSettings();
            shieldShooterControllerSettings.AssetPath = "Config/ShieldShooterControllerSettings01.ini";
            // The controller settings are set on the new empty character definition rather than
            // loaded from a preset path.
            aiSpawnTemplate.CharacterDef.Asset.ControllerSettings.Asset = shieldShooterControllerSettings;

            aiSlasherSpawn = new AISpawnPoint(new Vector2(), 0f, null, System.Guid.Empty, false, ref aiSpawnTemplate);

            AddPrefabThumbnail("AIGShieldShooterSpawnPointPrefabControl", "ShieldShooter\nSpawnpoint", aiSpawnPointSlasherSkeleton, null, new System.Drawing.Size(150, 150), shieldShooterPrefabMouseControlScene, aiSlasherSpawn);
        }

        private void DisplayPickupPrefabs()
        {
            ClearPrefabThumbnails();

            // The key pickup passes a null item template, so its AssetReference wraps null.
            AddPickupPrefab("Key", "DefaultKey", null);

            UniversalGravityPowerupTemplate itemTemplate = new UniversalGravityPowerupTemplate();
            // Duration of the gravity powerup carried by this spawner prefab, in seconds.
            itemTemplate.Duration = 15.0f;
            // The sprite path is both the texture loaded for the thumbnail and the texture the
            // spawner's pickup will use.
            AddPickupSpawnerPrefab("UniversalGravity", "Pickups/UniversalGravityPickup", itemTemplate);

            AddPickupSpawnPointPrefab("Random Pickup Spawner", "Pickups/PickupSpawnPoint");
        }

        /// <summary>
        /// Loads the texture and builds a 1 by 1 sprite plus a Pickup that takes its sprite
        /// template and item from the arguments. The Pickup is the drag payload.
        /// </summary>
        private void AddPickupPrefab(string name, string spriteName, InventoryItemTemplate itemTemplate)
        {
            Scene scene = new Scene("PickupPrefabControlScene", RenderCamera.ERenderPass.All);

            ContentStreamer.LoadContent(spriteName, EContentType.Texture);
            Sprite2DAnimating keySprite;
            SimpleSpriteAnimationTemplate keySpriteTemplate;
            PreparePrefabThumbnailSprite(spriteName, new Vector2(1, 1), out keySpriteTemplate, out keySprite);

            Pickup key = new Pickup();
            key.SpriteTemplate = keySpriteTemplate;
            key.Item = new AssetReference<InventoryItemTemplate>(itemTemplate);

            AddPrefabThumbnail(name + "PickupPrefabControl", name, null, keySprite, new System.Drawing.Size(150, 150), scene, key);
        }

        /// <summary>
        /// Like AddPickupPrefab, but the payload is a PickupSpawner and the preview sprite is 1.5
        /// by 3.
        /// </summary>
        private void AddPickupSpawnerPrefab(string name, string spriteName, InventoryItemTemplate itemTemplate)
        {
            Scene scene = new Scene("PickupPrefabControlScene", RenderCamera.ERenderPass.All);

            ContentStreamer.LoadContent(spriteName, EContentType.Texture);
            Sprite2DAnimating keySprite;
            SimpleSpriteAnimationTemplate keySpriteTemplate;
            PreparePrefabThumbnailSprite(spriteName, new Vector2(1.5f, 3), out keySpriteTemplate, out keySprite);

            PickupSpawner keySpawner = new PickupSpawner();
            // Settings.Asset is used as a new PickupSpawner provides it. Only its PickupTemplate
            // is replaced, then filled with the item and sprite template.
            keySpawner.Settings.Asset.PickupTemplate = new AssetReference<PickupTemplate>(new PickupTemplate());
            keySpawner.Settings.Asset.PickupTemplate.Asset.Item = new GameWork.AssetReference<InventoryItemTemplate>(itemTemplate);
            keySpawner.Settings.Asset.PickupTemplate.Asset.SpriteTemplate = keySpriteTemplate;

            AddPrefabThumbnail(name + "PickupSpawnerPrefabControl", name, null, keySprite, new System.Drawing.Size(150, 150), scene, keySpawner);
        }

        /// <summary>
        /// The spawn point payload keeps its defaults. The 2 by 2 sprite is used only for the
        /// preview.
        /// </summary>
        private void AddPickupSpawnPointPrefab(string name, string spriteName)
        {
            Scene scene = new Scene("PickupPrefabControlScene", RenderCamera.ERenderPass.All);

            ContentStreamer.LoadContent(spriteName, EContentType.Texture);
            Sprite2DAnimating sprite;
            SimpleSpriteAnimationTemplate spriteTemplate;
            PreparePrefabThumbnailSprite(spriteName, new Vector2(2, 2), out spriteTemplate, out sprite);

            PickupSpawnPoint spsp = new PickupSpawnPoint();

            AddPrefabThumbnail(name + "PickupSpawnPointPrefabControl", name, null, sprite, new System.Drawing.Size(150, 150), scene, spsp);
        }

        /// <summary>
        /// Builds a single-tile white sprite with the transparent technique. Size is in world
        /// units, for example (1.5, 3) for the gravity spawner.
        /// </summary>
        private static void PreparePrefabThumbnailSprite(string spriteName, Vector2 size, out SimpleSpriteAnimationTemplate spriteTemplate, out Sprite2DAnimating sprite)
        {
            // The template handed back through spriteTemplate is the one the sprite was
            // initialised with. The pickup prefabs store it on their payload.
            sprite = new Sprite2DAnimating();
            Material spriteMat = new Material();
            spriteMat.Effect = "SpriteBatcher.fx";
            spriteMat.Technique = "TransparentTechnique";
            spriteTemplate = new SimpleSpriteAnimationTemplate();
            spriteTemplate.Material = spriteMat;
            spriteTemplate.Color = Microsoft.Xna.Framework.Color.White;
            spriteTemplate.Size = size;
            spriteTemplate.Texture = spriteName;
            // One tile in each direction shows the whole texture as a single frame.
            spriteTemplate.TilesX = 1;
            spriteTemplate.TilesY = 1;
            sprite.Init(new Vector2(), new Vector2(1, 0), 16, ref spriteTemplate);
        }

        /// <summary>
        /// Lists the fixed "test" entry, then every PNG found under grass, foliage or trees folders
        /// anywhere below Tex.
        /// </summary>
        private void DisplayFoliagePrefabs()
        {
            ClearPrefabThumbnails();

            // A fixed foliage entry is listed before those found by scanning folders.
            AddFoliagePrefab("test", "SkullKingdom/sk_geo_strokes_sml_01", "black small 01");

            string texturesPath = Path.Combine(FileHelpers.GetGameDataPath(), "Tex");
            SearchForFoliage_Recursive(texturesPath, texturesPath);
        }

        /// <summary>
        /// basePath stays the Tex root throughout the recursion so relative paths are computed from
        /// it. A matched folder is handed to AddFoliagePrefabs_Recursive and not searched again
        /// here, so a trees folder inside a grass folder keeps the grass flag.
        /// </summary>
        private void SearchForFoliage_Recursive(string basePath, string directoryPath)
        {
            IEnumerable<string> foliageDirs = Directory.EnumerateDirectories(directoryPath, "*", SearchOption.TopDirectoryOnly);
            foreach (string dir in foliageDirs)
            {
                // Folder names are matched case-insensitively. Grass and foliage folders give
                // player-interactable prefabs, trees do not, and any other folder is searched
                // further.
                string simpleDirName = Path.GetFileNameWithoutExtension(dir).ToLower(System.Globalization.CultureInfo.InvariantCulture);

                if      (simpleDirName.Equals("grass"))     AddFoliagePrefabs_Recursive(basePath, dir, true);
                else if (simpleDirName.Equals("foliage"))   AddFoliagePrefabs_Recursive(basePath, dir, true);
                else if (simpleDirName.Equals("trees"))     AddFoliagePrefabs_Recursive(basePath, dir, false);
                else                                        SearchForFoliage_Recursive(basePath, dir);
            }
        }

        /// <summary>
        /// Adds every PNG in the directory first, then recurses into each subfolder. A folder's own
        /// files therefore come before those of its subfolders.
        /// </summary>
        private void AddFoliagePrefabs_Recursive(string texturesPath, string directory, bool bPlayerInteractable)
        {
            // The trailing slash makes the base URI a directory, so MakeRelativeUri yields
            // "Sub/file.png" rather than a path that starts with the Tex folder name.
            Uri baseUri = new Uri(texturesPath + "/");

            IEnumerable<string> grassPNGs = Directory.EnumerateFiles(directory, "*.png");
            foreach (string png in grassPNGs)
            {
                Uri fileUri = new Uri(png);

                // With base ".../Tex/" and file ".../Tex/Forest/grass/a b.png", the relative URI
                // is "Forest/grass/a%20b.png".
                Uri relUri = baseUri.MakeRelativeUri(fileUri);

                // The result uses forward slashes and keeps the ".png" extension; URI escaping
                // such as "%20" for a space is turned back into the plain characters.
                string relPath = Uri.UnescapeDataString(relUri.ToString());

                // The caption is the file name without ".png", while the texture key keeps the
                // extension.
                AddFoliagePrefab("grass", relPath, Path.GetFileNameWithoutExtension(png), bPlayerInteractable);
            }

            IEnumerable<string> subdirs = Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly);
            foreach (string dir in subdirs)
            {
                // Every subfolder inherits the interactable flag of the grass, foliage or trees
                // folder it was found under.
                AddFoliagePrefabs_Recursive(texturesPath, dir, bPlayerInteractable);
            }
        }

        /// <summary>
        /// Loads the texture, makes a 1 by 1 preview sprite, and uses a FoliageInstance with an
        /// identity transform as the payload. bPlayerInteractable defaults to true, which the fixed
        /// "test" entry relies on.
        /// </summary>
        private void AddFoliagePrefab(string modelName, string textureName, string caption, bool bPlayerInteractable = true)
        {
            ContentStreamer.LoadContent(textureName, EContentType.Texture);

            Scene scene = new Scene("PickupPrefabControlScene", RenderCamera.ERenderPass.All);

            Sprite2DAnimating keySprite;
            SimpleSpriteAnimationTemplate keySpriteTemplate;
            PreparePrefabThumbnailSprite(textureName, new Vector2(1, 1), out keySpriteTemplate, out keySprite);
            
            // The first argument is null. The model name and texture path are passed through as
            // given.
            FoliageInstance foliage = new FoliageInstance(null, modelName, textureName, Microsoft.Xna.Framework.Matrix.Identity);
            foliage.PlayerInteractable = bPlayerInteractable;

            // All scanned foliage passes "grass" as the model name, so these thumbnails share the
            // name "grassModelPrefabControl".
            AddPrefabThumbnail(modelName + "ModelPrefabControl", caption, null, keySprite, new System.Drawing.Size(150, 150), scene, foliage);
        }

        /// <summary>
        /// Each miscellaneous object is created with an identity transform and shown with its own
        /// editor texture at 150 by 150.
        /// </summary>
        private void DisplayMiscellaneousPrefabs()
        {
            ClearPrefabThumbnails();

            ExitPoint mmmExitPoint = new ExitPoint(Microsoft.Xna.Framework.Matrix.Identity);
            AddMiscPrefab(mmmExitPoint, "Editor/ExitPoint", new System.Drawing.Size(150, 150), "ExitPoint");

            Portal portalPoint = new Portal(Microsoft.Xna.Framework.Matrix.Identity);
            AddMiscPrefab(portalPoint, "FX/Portal", new System.Drawing.Size(150, 150), "Portal");

            NavPoint navPoint = new NavPoint(Microsoft.Xna.Framework.Matrix.Identity);
            AddMiscPrefab(navPoint, "Editor/NavPoint", new System.Drawing.Size(150, 150), "NavPoint");
        }
        
        /// <summary>
        /// spriteSize sets the thumbnail control size, while the sprite itself is always 1 by 1.
        /// objectName forms the scene name, the control name and the caption.
        /// </summary>
        private void AddMiscPrefab(object obj, string textureName, System.Drawing.Size spriteSize, string objectName)
        {
            Scene scene = new Scene(objectName + "ControlScene", RenderCamera.ERenderPass.All);

            ContentStreamer.LoadContent(textureName, EContentType.Texture);
            Sprite2DAnimating sprite;
            SimpleSpriteAnimationTemplate spriteTemplate;
            PreparePrefabThumbnailSprite(textureName, new Vector2(1, 1), out spriteTemplate, out sprite);

            AddPrefabThumbnail(objectName + "PrefabControl", objectName, null, sprite, spriteSize, scene, obj);
        }

        /// <summary>
        /// Starts a copy drag. DoDragDrop blocks until the drop completes or is cancelled.
        /// </summary>
        private void ThumbnailMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Only an exact ThumbnailViewportControl is handled. Subclasses are ignored.
            if (!sender.GetType().Equals(typeof(ThumbnailViewportControl))) return;

            ThumbnailViewportControl thumb = (ThumbnailViewportControl)sender;
            // Thumbnails with no tag, such as the ".." entry whose image is null, start no drag.
            if (null != thumb.Tag)
            {
                // The tagged prefab object itself is the drag payload. The same instance is reused
                // for every drop until its group is shown again.
                this.DoDragDrop(thumb.Tag, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Folder thumbnails only navigate and never start a drag.
        /// </summary>
        private void NavigationMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!sender.GetType().Equals(typeof(ThumbnailViewportControl))) return;

            ThumbnailViewportControl thumb = (ThumbnailViewportControl)sender;
            if (null != thumb.Name)
            {
                if (thumb.Name.Equals("..")) GoUpOneLevel();
                else OpenDirectory(thumb.Name);
            }
        }

        /// <summary>
        /// At a drive root GetParent returns null, so the current directory stays unchanged.
        /// </summary>
        private void GoUpOneLevel()
        {
            DirectoryInfo parent = Directory.GetParent(CurrentImageDirectory);
            if (null != parent) OpenDirectory(parent.FullName);
        }

        /// <summary>
        /// The folder is set first so the paint triggered below scans the new one.
        /// </summary>
        private void OpenDirectory(string path)
        {
            CurrentImageDirectory = path;
            // Scenes are closed before the controls are removed, because the panel no longer holds
            // them after Clear.
            ClearImageThumbnails();

            // Forces the next paint to rescan even if the 10 second interval has not passed.
            bForceRefresh = true;

            // Invalidating the form and both containers queues a paint for ImagesPage, and that
            // paint runs the scan.
            this.Invalidate();
            ImagesPage.Invalidate();
            ImagesPanel.Invalidate();

            // DoEvents pumps the queued paint now, so the ImagesPage_Paint handler refills the
            // panel before this click handler returns.
            Application.DoEvents();
        }

        /// <summary>
        /// The scan runs inside painting, so directory reads and texture loads happen on the UI
        /// thread during the paint.
        /// </summary>
        private void ImagesPage_Paint(object sender, PaintEventArgs e)
        {
            DateTime currentTime = DateTime.Now;

            // Thumbnails are rebuilt on the first paint, when the 10 second interval has passed,
            // or right after a directory change. Painting is the only trigger, so a page that is
            // never repainted is never rescanned.
            if (DateTime.MinValue == LastImageFileCheckTime || LastImageFileCheckTime + ImageFileCheckInterval < currentTime || bForceRefresh)
            {
                // Cleared before scanning so a forced rescan happens only once.
                bForceRefresh = false;
                AddImageThumbnails();

                // Uses the time taken before the scan, so the interval counts from the start of
                // the last scan.
                LastImageFileCheckTime = currentTime;
            }
        }

        /// <summary>
        /// The components container is disposed only on an explicit dispose. Thumbnail scenes are
        /// released in OnClose instead.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the three tabs. The clipboard views are stacked 150 pixels high at y 0, 151 and
        /// 302. The prefab page has the group list on the left and the thumbnail panel on the
        /// right. The images page has a panel filling the page. Layout is suspended while controls
        /// are added and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.MainTabControl = new System.Windows.Forms.TabControl();
            this.ClipboardPage = new System.Windows.Forms.TabPage();
            this.Clipboard3ViewportControl = new EditorViewportControl("Clipboard3ViewportControl");
            this.Clipboard2ViewportControl = new EditorViewportControl("Clipboard2ViewportControl");
            this.Clipboard1ViewportControl = new EditorViewportControl("Clipboard1ViewportControl");
            this.PrefabPage = new System.Windows.Forms.TabPage();
            this.PrefabsPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.PrefabGroupsListBox = new System.Windows.Forms.ListBox();
            this.ImagesPage = new System.Windows.Forms.TabPage();
            this.ImagesPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.MainTabControl.SuspendLayout();
            this.ClipboardPage.SuspendLayout();
            this.PrefabPage.SuspendLayout();
            this.ImagesPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainTabControl
            // 
            this.MainTabControl.Controls.Add(this.ClipboardPage);
            this.MainTabControl.Controls.Add(this.PrefabPage);
            this.MainTabControl.Controls.Add(this.ImagesPage);
            this.MainTabControl.Location = new System.Drawing.Point(0, 0);
            this.MainTabControl.Name = "MainTabControl";
            this.MainTabControl.SelectedIndex = 0;
            this.MainTabControl.Size = new System.Drawing.Size(376, 478);
            this.MainTabControl.TabIndex = 0;
            // 
            // ClipboardPage
            // 
            this.ClipboardPage.Controls.Add(this.Clipboard3ViewportControl);
            this.ClipboardPage.Controls.Add(this.Clipboard2ViewportControl);
            this.ClipboardPage.Controls.Add(this.Clipboard1ViewportControl);
            this.ClipboardPage.Location = new System.Drawing.Point(4, 22);
            this.ClipboardPage.Name = "ClipboardPage";
            this.ClipboardPage.Padding = new System.Windows.Forms.Padding(3);
            this.ClipboardPage.Size = new System.Drawing.Size(368, 452);
            this.ClipboardPage.TabIndex = 0;
            this.ClipboardPage.Text = "Clipboard";
            this.ClipboardPage.UseVisualStyleBackColor = true;
            // 
            // Clipboard3ViewportControl
            // 
            this.Clipboard3ViewportControl.Location = new System.Drawing.Point(0, 302);
            this.Clipboard3ViewportControl.Name = "Clipboard3ViewportControl";
            this.Clipboard3ViewportControl.Size = new System.Drawing.Size(368, 150);
            this.Clipboard3ViewportControl.TabIndex = 2;
            this.Clipboard3ViewportControl.Click += new System.EventHandler(this.Clipboard3Selected);
            // 
            // Clipboard2ViewportControl
            // 
            this.Clipboard2ViewportControl.Location = new System.Drawing.Point(0, 151);
            this.Clipboard2ViewportControl.Name = "Clipboard2ViewportControl";
            this.Clipboard2ViewportControl.Size = new System.Drawing.Size(368, 150);
            this.Clipboard2ViewportControl.TabIndex = 1;
            this.Clipboard2ViewportControl.Click += new System.EventHandler(this.Clipboard2Selected);
            // 
            // Clipboard1ViewportControl
            // 
            this.Clipboard1ViewportControl.Location = new System.Drawing.Point(0, 0);
            this.Clipboard1ViewportControl.Name = "Clipboard1ViewportControl";
            this.Clipboard1ViewportControl.Size = new System.Drawing.Size(368, 150);
            this.Clipboard1ViewportControl.TabIndex = 0;
            this.Clipboard1ViewportControl.Click += new System.EventHandler(this.Clipboard1Selected);
            // 
            // PrefabPage
            // 
            this.PrefabPage.Controls.Add(this.PrefabsPanel);
            this.PrefabPage.Controls.Add(this.PrefabGroupsListBox);
            this.PrefabPage.Location = new System.Drawing.Point(4, 22);
            this.PrefabPage.Name = "PrefabPage";
            this.PrefabPage.Padding = new System.Windows.Forms.Padding(3);
            this.PrefabPage.Size = new System.Drawing.Size(368, 452);
            this.PrefabPage.TabIndex = 1;
            this.PrefabPage.Text = "Prefabs";
            this.PrefabPage.UseVisualStyleBackColor = true;
            // 
            // PrefabsPanel
            // 
            this.PrefabsPanel.AutoScroll = true;
            this.PrefabsPanel.Location = new System.Drawing.Point(151, 3);
            this.PrefabsPanel.Name = "PrefabsPanel";
            this.PrefabsPanel.Size = new System.Drawing.Size(211, 446);
            this.PrefabsPanel.TabIndex = 2;
            // 
            // PrefabGroupsListBox
            // 
            this.PrefabGroupsListBox.FormattingEnabled = true;
            this.PrefabGroupsListBox.Items.AddRange(new object[] {
            "SpawnPoints",
            "AI Fighters",
            "Pickups",
            "Foliage",
            "Other"});
            this.PrefabGroupsListBox.Location = new System.Drawing.Point(2, 3);
            this.PrefabGroupsListBox.Name = "PrefabGroupsListBox";
            this.PrefabGroupsListBox.Size = new System.Drawing.Size(143, 446);
            this.PrefabGroupsListBox.TabIndex = 0;
            this.PrefabGroupsListBox.SelectedIndexChanged += new System.EventHandler(this.PrefabGroupsListBox_SelectedIndexChanged);
            // 
            // ImagesPage
            // 
            this.ImagesPage.Controls.Add(this.ImagesPanel);
            this.ImagesPage.Location = new System.Drawing.Point(4, 22);
            this.ImagesPage.Name = "ImagesPage";
            this.ImagesPage.Padding = new System.Windows.Forms.Padding(3);
            this.ImagesPage.Size = new System.Drawing.Size(368, 452);
            this.ImagesPage.TabIndex = 2;
            this.ImagesPage.Text = "Images";
            this.ImagesPage.UseVisualStyleBackColor = true;
            this.ImagesPage.Paint += new System.Windows.Forms.PaintEventHandler(this.ImagesPage_Paint);
            // 
            // ImagesPanel
            // 
            this.ImagesPanel.AutoScroll = true;
            this.ImagesPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ImagesPanel.Location = new System.Drawing.Point(3, 3);
            this.ImagesPanel.Name = "ImagesPanel";
            this.ImagesPanel.Size = new System.Drawing.Size(362, 446);
            this.ImagesPanel.TabIndex = 0;
            // 
            // BrowserForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(371, 476);
            this.Controls.Add(this.MainTabControl);
            this.Name = "BrowserForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Paperbound Editor - Browser";
            this.MainTabControl.ResumeLayout(false);
            this.ClipboardPage.ResumeLayout(false);
            this.PrefabPage.ResumeLayout(false);
            this.ImagesPage.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
