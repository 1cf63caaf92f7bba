/*
 * Shows the credits, and when scrolling is on, turns every credit line into moving collision
 * geometry inside a private game simulation that players fight in. The screen draws the simulation
 * through a sprite. The constructor recolours and localizes the items, then hides them and builds
 * the simulation. Each Update calls SetupGameWorld. It keeps asking the sim thread for clients,
 * gamers, playable characters and AI characters until ReceiveMessage has stored all four. After
 * that it adds players, the text blocks and the blitter in that order. Once the last line has
 * risen above Y 40, the next kill starts a two-second countdown that pops the screen.
 * OnDeactivated tears everything down.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GameWork;
using GameWork.Graphics;
using GameWork.Collision;
using GameWork.Types;
using Inversion2D.MainLoop;
using Inversion2D.Physics;
using Inversion2D.GameLaunching;
using GameWork.Input;
using GameWork.UI;
using GameWork.NetWork;
using GameWork.Threading;
using GameWork.Threading.Messages;
using System.Xml.Serialization;
using GD = Inversion2D.MainLoop.InversionGameCode;
using Inversion2D.UI;
using Microsoft.Xna.Framework.Input;

namespace Inversion2D.UI
{
    public class UICreditsScreen : GameWork.UI.UIScreen
    {
        public UICreditsScreen(UICreditsScreenArchetype arch, UserInterface owner) : base(arch, owner)
        {
            // TranslateRoles sets the colours and text that AddCollidableText later copies into
            // the world text proxies.
            TranslateRoles();

            bScrolling = arch.Scrolling;
            CheckForScrollingInitialSetup();
        }

        public override void OnDeactivated()
        {
            base.OnDeactivated();

            DestroyGameWorld();
            DestroyBlitter();
            UIUtilityFunctions.ReturnToFrontEnd();
        }
        /// <summary>
        /// The data must be a boxed bool; unboxing anything else throws. Setup runs again only when
        /// the flag changes. Switching to false does not destroy an existing simulation; it just
        /// makes SetupGameWorld return early.
        /// </summary>
        public override void SetInstantiationData(Object data)
        {
            bool bEnableScroll = (bool)data;
            if (bEnableScroll != bScrolling)
            {
                bScrolling = bEnableScroll;
                CheckForScrollingInitialSetup();
            }
        }

        public override void PreGainedFocus()
        {
            base.PreGainedFocus();
            LibraryScene.BookPage.bRenderingDoublePages = true;
            // Clearing the flag lets the end-of-credits check in Update queue the ending again
            // each time the screen regains focus.
            bEndQueued = false;
        }
        public override void PreLostFocus()
        {
            base.PreLostFocus();
            LibraryScene.BookPage.bRenderingDoublePages = false;
        }

        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            // While scrolling, PopScreen is reported as handled and never reaches the base class.
            // All other events still go to the base class.
            if (bScrolling)
            {
                if (e.Name.Equals("PopScreen"))
                {
                    return true; // do not allow menu pressing while the credits play
                }
            }
            return base.HandleInputEvent(e);
        }
        public override void Update(GameTime time)
        {
            base.Update(time);

            // Nothing below runs until SetupGameWorld returns true, meaning all sim-thread data
            // has arrived and the world is built.
            if(SetupGameWorld())
            {
                UIUtilityFunctions.UpdateSimulation(GameSim, time);

                if (!bAIBotAdded)
                {
                    // The bot is added only after the round's simulation time exceeds 3. AddAIBot
                    // sets bAIBotAdded only when it succeeds, so a failed attempt is retried on
                    // every later update.
                    if (GameSim.RoundSimulationTime > 3)
                    {
                        AddAIBot();
                    }
                }

                // The collision blocks are moved by the simulation, and the visible text follows
                // the first block of each line. The transform is reset to identity first, so that
                // SetPosition alone places the text.
                for (int i = 0; i < TextCollisionBlocks.Count; i++)
                {
                    Arena.CollisionBlock cb = TextCollisionBlocks[i].CollisionBlocks[0];
                    Vector3 cbPos = cb.Transform.Translation;
                    TextCollisionBlocks[i].Text.Transform = Matrix.Identity;
                    TextCollisionBlocks[i].Text.SetPosition(new Vector2(cbPos.X, cbPos.Y));
                }

                if (AutoEndCountdown > 0)
                {
                    // Converts milliseconds to seconds. For example, 16.7 ms per update subtracts
                    // about 0.0167, so the two-second countdown lasts roughly 120 updates.
                    float deltaTime = ((float)time.ElapsedGameTime.TotalMilliseconds / 1000f);
                    AutoEndCountdown -= deltaTime;
                    if (AutoEndCountdown <= 0)
                    {
                        Owner.PopScreen(this.Name, true);
                    }
                }
                else if (this == Owner.ActiveScreen)
                {
                    // Lines start at negative heights and scroll upward, so the last line passing
                    // Y 40 means the whole list has gone by.
                    if (TextCollisionBlocks.Last().Text.GetPosition().Y > 40f)
                    {
                        if (!bEndQueued)
                        {
                            // From here on, any kill starts the end countdown, and respawns happen
                            // with no delay.
                            GameSim.TheWorld.TheGameType.OnKillEvent += OnCreditsFinishedKill;
                            GameSim.TheWorld.TheGameType.AutoRespawnTime = 0.0f;

                            InversionUserInterface ui = (InversionUserInterface)this.Owner;
                            // this is the second failsafe (the first is that we end it when there are no more Fighters)
                            if (GameSim.TheWorld.CollisionWorld.Fighters.Count < UI.InversionUserInterface.GetHumanPlayerCount())
                            {
                                Owner.PopScreen(this.Name, true);
                            }

                            bEndQueued = true;
                        }
                    }
                }
            }
        }
        void OnCreditsFinishedKill(object sender, GameType.KillEventArgs args)
        {
            // Each kill resets the countdown to two seconds, so a kill while the countdown is
            // running lengthens the wait.
            AutoEndCountdown = 2.0f;
        }
        /// <summary>
        /// Answers the four requests sent by SetupGameWorld. Payloads are read with as, so a
        /// payload of the wrong type leaves the field null and SetupGameWorld requests it again on
        /// the next update.
        /// </summary>
        public override bool ReceiveMessage(GameWork.Threading.ThreadMessage msg)
        {
            if ((int)GameWork.Threading.Messages.EThreadMessageClassID.Generic == msg.MessageType)
            {
                GameWork.Threading.Messages.GenericMessage genericMessage = msg as GameWork.Threading.Messages.GenericMessage;
                if (genericMessage.MessageName.Equals("PlayerClients"))
                {
                    PlayerClients = genericMessage.Payload as DynamicArray<GameWork.NetWork.NetworkClient>;
                    return true;
                }
                else if (genericMessage.MessageName.Equals("Gamers"))
                {
                    Gamers = genericMessage.Payload as DynamicArray<GameWork.NetworkGamer>;
                    return true;
                }
                else if (genericMessage.MessageName.Equals("PlayableCharacterList"))
                {
                    CharacterDB = new CharacterSelectionDatabase();
                    DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> charDefList = genericMessage.Payload as DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>>;

                    // Only the playable character lists come from the sim thread; ChosenCharacters
                    // is filled later, in SetupGameWorld.
                    CharacterDB = new CharacterSelectionDatabase();
                    CharacterDB.PlayableCharacters = charDefList;
                    // Unlike the other three replies, this one returns false, so the message is
                    // not marked as handled.
                    return false; // does not eat the input
                }
                else if (genericMessage.MessageName.Equals("AICharacters"))
                {
                    AICharacters = genericMessage.Payload as DynamicArray<AICharacter>;
                    return true;
                }
            }
            return base.ReceiveMessage(msg);
        }

        /// <summary>
        /// Gives margins as screen fractions. SetItemPositions turns them into an action-safe box
        /// running from (0.04, 0.025) to (0.96, 0.975).
        /// </summary>
        public override Vector4 GetBorderZone()
        {
            return new Vector4(0.04f, 0.025f, 0.04f, 0.025f);
        }

        #region private
        /// <summary>
        /// Only the main and trailer groups are processed. The main group is also kept in
        /// MainCreditsGroup.
        /// </summary>
        private void TranslateRoles()
        {
            char[] separators = new char[] { ':' };

            MainCreditsGroup = base.GetGroup("CreditsMainGroup");
            TranslateRoles(separators, MainCreditsGroup);

            UIItemGroup trailerGroup = base.GetGroup("CreditsTrailerGroup");
            TranslateRoles(separators, trailerGroup);
        }

        /// <summary>
        /// Items whose names end in Role become light grey, and items ending in Name become green.
        /// For text with a colon, the part after the first colon is trimmed and looked up as a
        /// localization key, while the prefix is kept. For example, "A: b: c" splits into "A", " b"
        /// and " c" and becomes "A: " plus the localized "b"; the third part is dropped.
        /// </summary>
        private static void TranslateRoles(char[] separators, UIItemGroup group)
        {
            for(int i = 0; i < group.NumItems; ++i)
            {
                UITextButton item = group.GetItem(i) as UITextButton;
                if (null != item)
                {
                    if (item.Name.EndsWith("Role"))
                    {
                        item.UnselectedColor = new Color(240, 240, 240, 255);
                    }
                    else if (item.Name.EndsWith("Name"))
                    {
                        item.UnselectedColor = new Color(100, 230, 110, 255);
                    }
                    if (item.Text.Contains(":"))
                    {
                        string[] stringBits = item.Text.Split(separators);
                        if (2 <= stringBits.Length)
                        {
                            stringBits[1] = stringBits[1].TrimStart();
                            string newName = GameWork.Localization.LocalizationDatabase.GetLocalizedString(stringBits[1]);
                            string newString = string.Format("{0}: {1}", stringBits[0], newName);
                            item.Text = newString;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hides every item, because the scrolling version draws the text as world objects instead.
        /// The blitter is added after this runs, so it stays visible.
        /// </summary>
        private void HideItems()
        {
            int numItems = base.GetNumItems();
            for (int i = 0; i < numItems; ++i)
            {
                UIRenderableItem item = base.GetItem(i);
                item.bAutoVisible = false;
                item.SetVisibility(false);
            }
        }

        /// <summary>
        /// Builds the simulation, an arena whose layers all have distance 1, and two spawn points
        /// at (-6, 6) and (6, 6) that accept both player and AI fighters.
        /// </summary>
        private void CreateGameWorld()
        {
            GameSim = new Inversion2DGameSimulation(3, null, new InversionGameReplaySystem(GameLaunching.EReplayMode.Record), UI.UIUtilityFunctions.GetPlayerTeams(), "CreditsSim");

            Arena creditsArena = new Arena((Int16)(-1), GameSim.GameScene);
            
            DynamicArray<ArenaLayerDesc> layers = creditsArena.Layers.Layers;
            for(int i = 0; i < layers.Count; ++i)
            {
                layers.Data[i].Distance = 1f;
            }
            creditsArena.AddSpawnPoint(new SpawnPoint(new Vector2(-6,6), 0.0f, ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter | ESpawnPointSupportedType.AIFighter, GameSim.GameScene, Guid.NewGuid(), true));
            creditsArena.AddSpawnPoint(new SpawnPoint(new Vector2(6,6), 0.0f, ESpawnPointTeam.All, ESpawnPointSupportedType.PlayerFighter | ESpawnPointSupportedType.AIFighter, GameSim.GameScene, Guid.NewGuid(), true));

            creditsArena.AttachScript();

            GameSim.SetArena(creditsArena, "");

            GameSimLaunchParams = new GameLaunchParameters();
            GameSimLaunchParams.SetDefaultDeathmatchValues();
            // The score limit becomes 536,870,912, far beyond any score reachable here. The
            // options are also written to the global GameGlobalSettings.
            GameSimLaunchParams.GameOptions.ScoreLimit = 1 << 29;
            GameGlobalSettings.GameOptions = GameSimLaunchParams.GameOptions;

            // overwrite the world type
            GameSim.TheWorld.TheGameType = new CreditsGameType(GameSimLaunchParams);
            GameSim.TheWorld.TheGameType.InitialSpawnDelay = 0.1f;
            GameSim.TheWorld.TheGameType.bDoInitialTimeBubble = false;
            GameSim.SetGameStatus(EGameStatus.Fighting);

            // The HUD scene's sort index is one above the game scene's.
            GameSim.GameScene.SortIndex = -1001;
            GameSim.TheWorld.TheGameType.HUDScene.SortIndex = -1000;
        }

        private void DestroyGameWorld()
        {
            if(null != GameSim)
            {
                // The HUD's render target is detached before Exit, because SetupGameWorld pointed
                // it at the game camera's render target.
                GameSim.TheWorld.TheGameType.HUDScene.GetCameraControlProxy(0).SetRenderTarget(null);
                GameSim.Exit();
                GameSim = null;
            }

            if(null != TextCollisionBlocks)
            {
                for(int i = 0; i < TextCollisionBlocks.Count; ++i)
                {
                    TextCollisionBlocks[i].Text.Destroy();
                }
            }
        }

        /// <summary>
        /// Lays the text out from the top down, with height decreasing from 0. A blank or non-text
        /// item marks a separation and lowers height by 0.5. The next text after a separation
        /// starts a new cluster and lowers height by 9. In CreditsIPGroup, only the group's first
        /// item starts a cluster. Odd clusters sit at x = +7.75 (a quarter of the width of 31) and
        /// even clusters at -7.75. For example, the first text line opens cluster 0 at height -9,
        /// on the left. A line of height h is centred at -9 - h/2, and the next line starts at -9 -
        /// h.
        /// </summary>
        private void AddCollidableText()
        {

            const float TEXT_BLOCK_DEFAULT_SEPARATION = 9.0f;
            const float TEXT_BLOCK_INTERNAL_SEPARATION = 0.5f;

            Logger.Assert(null == TextCollisionBlocks, "TextCollisionBlocks being created twice!");
            const float arenaWidth = 31.0f;
            float blockSeperationDistance = TEXT_BLOCK_DEFAULT_SEPARATION;
            float textInternalSeparationDistance = TEXT_BLOCK_INTERNAL_SEPARATION;

            float halfWidth = arenaWidth * 0.25f;
            float height = 0;
            int lastCluster = -1;

            bool bLastWasSeparation = true;

            TextCollisionBlocks = new DynamicArray<CollidableText>(base.GetNumItems());
            int numGroups = base.GetNumGroups();
            for(int i = 0; i < numGroups; ++i)
            {
                UIItemGroup currentGroup = base.GetGroup(i);
                int numGroupItems = currentGroup.NumItems;
                bLastWasSeparation = true;
                // Each group starts with a line height of 1. Because of the Math.Min further down,
                // later lines in a group are never taller than earlier ones.
                float lineMaxHeight = 1f;

                for(int j = 0; j < numGroupItems; ++j)
                {
                    UITextButton textItem = currentGroup.GetItem(j) as UITextButton;
                    if(null == textItem || string.IsNullOrWhiteSpace(textItem.Text))
                    {
                        bLastWasSeparation = true;
                        height -= textInternalSeparationDistance;
                    }
                    else
                    {
                        if(bLastWasSeparation)
                        {
                            if ((0 == j || currentGroup.Name != "CreditsIPGroup"))
                            {
                                ++lastCluster;
                                height -= blockSeperationDistance;
                            }
                        }
                        bool bFlip = 1 == lastCluster % 2;
                        bLastWasSeparation = false;
                        
                        // create our text block
                        Vector2 sizeOnScreen = textItem.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected);

                        ScreenTextControlProxy newText = new ScreenTextControlProxy(GameSim.GameScene);
                        newText.Text = textItem.Text;
                        newText.Color = textItem.UnselectedColor;
                        newText.bUIcoordinates = false;
                        newText.Name = textItem.Name + " in world";
                        newText.Justification = textItem.Proxy.Justification;
                        newText.MultiLineSeparator = textItem.MultiLineSeparator;
                        newText.OutlineColor = textItem.Proxy.OutlineColor;
                        newText.Font = textItem.GetFont() ?? Fonts.DefaultFont;
                        newText.Angle = textItem.Proxy.Angle;
                        newText.Size = new Vector2(-1f, lineMaxHeight);

                        // Multi-line text is wrapped at 10.23 units (0.33 of 31). Its height is
                        // the smaller of 27 times the item's text height and the group's current
                        // maximum.
                        if (0 < textItem.MultiLineMaxWidth)
                        {
                            newText.MultiLineMaxWidth = 0.33f * arenaWidth;
                            float unit = textItem.UnselectedTextHeight;
                            newText.Size.Y = Math.Min(unit * 27f, lineMaxHeight);
                        }

                        Vector2 sizeScaleToWidth = newText.GetSizeOnScreen(new Vector2(1f));
                        const float maxWidth = arenaWidth * 0.4f;
                        if (sizeScaleToWidth.X > maxWidth)
                        {
                            newText.Size.Y *= (maxWidth / sizeScaleToWidth.X);
                        }

                        lineMaxHeight = Math.Min(lineMaxHeight, newText.Size.Y);

                        // Builds one collision mesh per word. Each mesh becomes its own block,
                        // placed at the line's position in collision group 99.
                        DynamicArray<CollisionMesh> TextMeshes = Physics.CollisionUtils.CreateWordCollisionMeshes(newText);

                        Vector2 textSize = newText.GetSizeOnScreen(new Vector2(1));
                        height -= (0.5f * textSize.Y);

                        Vector2 textPosition = new Vector2(bFlip ? halfWidth : -halfWidth, height);

                        DynamicArray<Arena.CollisionBlock> createdBlocks = new DynamicArray<Arena.CollisionBlock>(TextMeshes.Count);
                        for(int k = 0; k < TextMeshes.Count; ++k)
                        {
                            CollisionMesh textMesh = TextMeshes[k];
                            Arena.CollisionBlock newBlock = new Arena.CollisionBlock(GameSim.GameScene);
                            newBlock.SetSourceData_Direct(textMesh.Points, null, textMesh.Points, true, Matrix.Identity);
                            newBlock.SetTransform(Matrix.CreateTranslation(new Vector3(textPosition, 0)));
                            newBlock.CollisionMesh.CollisionGroup = COLLISION_GROUP;
                            GameSim.TheWorld.TheArena.AddBlock(newBlock);
                            createdBlocks.Add(newBlock);
                        }

                        // The text takes the first block's transform, and Update later reads that
                        // same block to position the text.
                        newText.Transform = createdBlocks[0].GetTransform();
                        height -= (0.5f * textSize.Y);

                        TextCollisionBlocks.Add(new CollidableText{
                            Text = newText,
                            CollisionBlocks = createdBlocks,
                            Cluster = lastCluster
                        });
                    }
                }
            }

            // finally add the borders
            float halfTextWidth = arenaWidth * 0.5f;
            Vector2 scrapeAreaSize = GameSim.GameScene.GetCameraControlProxy(0).GetResolution();
            // The borders span 31 units across, and their height follows the camera's aspect
            // ratio. For example, a 1280×720 resolution gives a ratio of 0.5625, so the inner
            // rectangle reaches ±8.72 vertically.
            float screenRatio = scrapeAreaSize.Y / scrapeAreaSize.X;
            Vector4 borderDim = new Vector4(-halfTextWidth, -halfTextWidth * screenRatio, halfTextWidth, halfTextWidth * screenRatio);
            DynamicArray<Vector3> borderPoints = new DynamicArray<Vector3>(4);
            borderPoints.Add(new Vector3(borderDim.X, borderDim.Y, 0));
            borderPoints.Add(new Vector3(borderDim.Z, borderDim.Y, 0));
            borderPoints.Add(new Vector3(borderDim.Z, borderDim.W, 0));
            borderPoints.Add(new Vector3(borderDim.X, borderDim.W, 0));

            // Entries 4 to 7 are the same corners scaled by 1.1, forming the outer edge of each
            // border slab.
            borderPoints.Add(borderPoints[0] * OUTSIDE_SCREEN_BUFFER_SCALE_FACTOR);
            borderPoints.Add(borderPoints[1] * OUTSIDE_SCREEN_BUFFER_SCALE_FACTOR);
            borderPoints.Add(borderPoints[2] * OUTSIDE_SCREEN_BUFFER_SCALE_FACTOR);
            borderPoints.Add(borderPoints[3] * OUTSIDE_SCREEN_BUFFER_SCALE_FACTOR);

            // With i from 0 to 3, each call joins corner i+1 (wrapping to 0) and corner i. This
            // creates one slab per side of the rectangle.
            for(int i = 0; i < 4; ++i)
            {
                AddBorderCollisionBlock(GameSim.TheWorld.TheArena, borderPoints, (i + 1) % 4, i);
            }
            
            // Runs once, after every text and border block has been added.
            GameSim.TheWorld.TheArena.PostLoadBlocks();

            // this ensures that when an upper text line disappears, the lower ones get compressed upward to fill the space
            Arena.CollisionBlock leadBlock = null;
            int lastTracked = -1;
            // The first block of each cluster becomes its lead. The lead moves up at speed 5 and
            // ignores collisions with static and dynamic blocks. Every other block in the cluster
            // is attached to that lead. All text blocks are set to active movement.
            for (int i = 0; i < TextCollisionBlocks.Count; ++i)
            {
                Vector3 pos = TextCollisionBlocks[i].CollisionBlocks[0].Transform.Translation;
                TextCollisionBlocks[i].Text.SetPosition(new Vector2(pos.X, pos.Y));

                lastCluster = TextCollisionBlocks[i].Cluster;
                for (int j = 0; j < TextCollisionBlocks[i].CollisionBlocks.Count; ++j)
                {
                    Arena.CollisionBlock cBlock = TextCollisionBlocks[i].CollisionBlocks[j];
                    cBlock.bActiveMovement = true;
                    if (lastCluster != lastTracked)
                    {
                        lastTracked = lastCluster;
                        leadBlock = cBlock;
                        cBlock.bCanCollideWithDynamicBlocks = cBlock.bCanCollideWithStaticBlocks = false;
                        cBlock.Velocity = new Vector3(0, VERTICAL_SCROLL_SPEED, 0);
                    }
                    else
                    {
                        cBlock.AttachTo(leadBlock);
                    }
                }
            }

            // hide collision meshes
            Arena arena = GameSim.TheWorld.TheArena;
            // Turns off collision debug drawing for every arena block, including the borders.
            for(int i = 0; i < arena.Blocks.Count; ++i)
            {
                arena.Blocks[i].DebugDrawer.Collisuals.bVisible = false;
                arena.Blocks[i].bDrawCollision = false;
            }
        }

        /// <summary>
        /// Builds a quad from two inner corners and the matching outer corners. For example, i = 0
        /// passes corners 1 and 0, which gives the slab between the bottom inner edge and its
        /// scaled copy.
        /// </summary>
        private void AddBorderCollisionBlock(Arena arena, DynamicArray<Vector3> borderPoints, int corner0, int corner1)
        {
            Vector3[] verts = new Vector3[4];
            verts[0] = borderPoints[corner0]; // 0
            verts[1] = borderPoints[corner1]; // 1
            verts[2] = borderPoints[corner1 + 4]; // 5
            verts[3] = borderPoints[corner0 + 4]; // 4

            Arena.CollisionBlock newCollisionBlock = new Arena.CollisionBlock(GameSim.GameScene);
            newCollisionBlock.SetSourceData_Direct(verts, null, verts, true, Matrix.Identity);
            newCollisionBlock.CollisionMesh.CollisionGroup = COLLISION_GROUP;
            arena.AddBlock(newCollisionBlock);
        }

        /// <summary>
        /// Builds a centred sprite covering 0.98 of the screen. It is textured by name with the
        /// main render target of the game scene's camera 0. The description starts hidden, and
        /// SetVisibility shows the sprite once it is built.
        /// </summary>
        private void CreateBlitter()
        {
            UISpriteLabelDesc desc = new UISpriteLabelDesc();
            desc.Name = "TextureGameSceneBlitter";

            desc.Location = new Vector2(0.5f, 0.5f);

            desc.Width = 0.98f;
            desc.Height = 0.98f;

            desc.SelectedColor = Color.White;
            desc.UnselectedColor = Color.White;

            desc.bRenderTargetTexture = true;
            desc.Effect = "SpriteBatcher.fx";
            desc.Technique = "OpaqueTechnique";
            desc.Hide = true;

            desc.Texture = GameSim.GameScene.GetCameraControlProxy(0).MainRenderTarget.Parameters.Name;
            desc.bRenderTargetTexture = true;

            SimBlitter = new UISpriteLabel(desc, this);

            SimBlitter.SetVisibility(true);
            base.AddItem(SimBlitter);
        }

        private void DestroyBlitter()
        {
            if (null == SimBlitter)
            {
                return;
            }

            // The blitter is removed from the screen's renderables before it is destroyed.
            // SimBlitter itself keeps its reference.
            ArrayHelpers.RemoveUniqueReference(Renderables, SimBlitter);
            SimBlitter.Destroy();
        }

        /// <summary>
        /// Returns false while scrolling is off or any sim-thread reply is missing. Each missing
        /// reply is requested again on every call until it arrives. Players, text blocks and the
        /// blitter are each created once, guarded by their null fields. The HUD render target is
        /// reassigned on every successful call.
        /// </summary>
        private bool SetupGameWorld()
        {
            if (!bScrolling)
            {
                return false;
            }

            bool playerInputFinished = true;
            // see if our messages to the sim thread have returned
            if (null == PlayerClients)
            {
                UIUtilityFunctions.RequestPlayerClients();
                playerInputFinished = false;
            }
            if (null == Gamers)
            {
                UIUtilityFunctions.RequestGamers();
                playerInputFinished = false;
            }
            if (null == CharacterDB)
            {
                UIUtilityFunctions.RequestPlayableCharacters();
                playerInputFinished = false;
            }
            if (null == AICharacters)
            {
                UIUtilityFunctions.RequestAICharacters();
                playerInputFinished = false;
            }

            if (!playerInputFinished)
            {
                return false;
            }

            bool bFirstCamera = true;

            if (null == SimPlayers)
            {
                // gather a valid player index
                SimPlayers = new DynamicArray<Player>(2);
                bool[] activePlayerArray = UI.InversionUserInterface.GetActivePlayers();

                // if there are no active players, select some
                int cnt = 0;
                for (int i = 0; i < activePlayerArray.Length; ++i)
                {
                    if (activePlayerArray[i])
                    {
                        ++cnt;
                    }
                }
                // If no player is marked active, any active local user in indices 0 to 3 is marked
                // active instead. This writes into the array returned by GetActivePlayers.
                if (cnt == 0)
                {
                    for (int i = 0; i < 4; ++i)
                    {
                        LocalUser user = LocalUser.GetUser((PlayerIndex)i);
                        if (null != user && user.IsActive())
                        {
                            activePlayerArray[i] = true;
                            ++cnt;
                        }
                    }
                }

                string[] charSelections = UI.InversionUserInterface.GetCharacterSelections();
                for (int i = 0; i < activePlayerArray.Length; ++i)
                {
                    if (activePlayerArray[i])
                    {
                        CharacterDefinition charDef = null;
                        if (null != charSelections[i])
                        {
                            CharacterSelection chosenChar = CharacterDB.FindCharacterDefinition(charSelections[i]);
                            charDef = chosenChar.CharDef;
                        }
                        // Falls back to a playable character chosen by player index. For example,
                        // index 2 with three characters takes entry 2, and index 3 with two
                        // characters takes entry 1.
                        if (null == charDef)
                        {
                            charDef = (CharacterDefinition)CharacterDB.PlayableCharacters[i][i % CharacterDB.PlayableCharacters[i].Count];
                        }
                        
                        // The client and gamer lists are indexed by player index, so they need an
                        // entry for every active index.
                        Player player = GameSim.AddPlayer(PlayerClients[i], Gamers[i], (Int16)i, charDef, null, GameSimLaunchParams);
                        SimPlayers.Add(player);
                        if (null == CharacterDB.ChosenCharacters)
                        {
                            CharacterDB.ChosenCharacters = new DynamicArray<AssetReference<CharacterDefinition>>();
                        }
                        CharacterDB.SetChosenCharacter(i, charDef);

                        // Only the first active player creates a camera, sized to the screen at 8
                        // pixels per unit. The others share camera proxy 0.
                        if (bFirstCamera)
                        {
                            Vector2 screenSize = GetPhysicalDimensions();
                            int PIXELS_PER_UNIT = 8;
                            player.CreateCamera(GameSim.GameScene, player.Controller, (int)screenSize.X, (int)screenSize.Y, true, RenderCamera.ERenderPass.Regular, PIXELS_PER_UNIT);
                            bFirstCamera = false;
                        }
                        else
                        {
                            player.Cam = GameSim.GameScene.GetCameraControlProxy(0);
                        }
                    }
                }
            }

            if (null == TextCollisionBlocks)
            {
                AddCollidableText();
                // The world is started only after the text blocks and borders are in the arena.
                GameSim.TheWorld.Start();
            }

            if (null == SimBlitter)
            {
                CreateBlitter();
            }

            CameraControlProxy camProx = GameSim.GameScene.GetCameraControlProxy(0);
            GameSim.TheWorld.TheGameType.HUDScene.GetCameraControlProxy(0).SetRenderTarget(camProx.MainRenderTarget);

            return true;
        }

        /// <summary>
        /// The bot takes the first inactive player index from 0 to 3. Its character is chosen
        /// randomly under the unique-colours predicate for that index and team. It is added through
        /// the first sim player's client and gamer. If no index is free or no character is found,
        /// nothing is added.
        /// </summary>
        private void AddAIBot()
        {
            if (null != SimPlayers && SimPlayers.Count > 0)
            {
                bool[] activePlayerArray = UI.InversionUserInterface.GetActivePlayers();

                int freePlayerIndex = -1;
                // look for a human user that isn't active
                for (int i = 0; i < 4; ++i)
                {
                    if (!activePlayerArray[i])
                    {
                        freePlayerIndex = i;
                        break;
                    }
                }

                if (freePlayerIndex >= 0)
                {
                    CharacterSelectionPredicate pred = CampaignMetagame.UniqueColorsPredicateGetter(freePlayerIndex,UIUtilityFunctions.GetPlayerTeams()[freePlayerIndex]);

                    CharacterSelection charDef = CharacterDB.ChooseRandomCharacter(pred);
                    if (null != charDef.CharDef) // make sure we found a character def
                    {
                        AICharacter charData = GD.GetPredefinedAICharacter(CharacterDB, AICharacters, charDef);
                        GameSim.AddPlayer(SimPlayers[0].OwningClient, SimPlayers[0].OwningGamer, (short)freePlayerIndex, charData.CharDef, charData, GameSimLaunchParams);
                        bAIBotAdded = true;
                    }
                }
            }
        }
        /// <summary>
        /// Lays out the non-scrolling positions. The main group starts at Y 0.1, and the trailer
        /// group continues from wherever the main group ended.
        /// </summary>
        private void SetItemPositions()
        {
            float nextY = 0.1f;
            MainCreditsGroup = base.GetGroup("CreditsMainGroup");
            nextY = SetItemPositions(MainCreditsGroup, nextY);
            UIItemGroup trailerGroup = base.GetGroup("CreditsTrailerGroup");
            SetItemPositions(trailerGroup, nextY);
        }


        /// <summary>
        /// An item ending in Name is sized by the wider of itself and the next item. At an even
        /// index it is right-aligned to 0.96 with a 0.03 gap; for example, width 0.2 gives X 0.73.
        /// At an odd index it sits at X 0.07. Role items reuse the previous X, and all other items
        /// go to X 0.5. Each item moves Y down by its height plus ScrollingVerticalGap.
        /// </summary>
        private float SetItemPositions(UIItemGroup group, float nextY)
        {
            Vector4 borderZone = GetBorderZone();
            Vector4 actionSafe = new Vector4(borderZone.X, borderZone.Y, 1f - borderZone.X, 1f - borderZone.Y);

            float nextX = 0.5f;
            for (int i = 0; i < group.NumItems; ++i)
            {
                UIRenderableItem item = group.GetItem(i);
                Vector2 size = item.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected);
                string name = item.Name;

                if (name.EndsWith("Name"))
                {
                    Vector2 otherSize = size;
                    if (i < group.NumItems - 1)
                    {
                        otherSize = group.GetItem(i + 1).GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected);
                    }

                    float maxWidth = Math.Max(size.X, otherSize.X);
                    float buffer = 0.03f;

                    if (i % 2 == 0)
                    {
                        nextX = actionSafe.Z - maxWidth - buffer;
                    }
                    else
                    {
                        nextX = actionSafe.X + buffer;
                    }
                }
                else if(!name.EndsWith("Role"))
                {
                    nextX = 0.5f;
                }
                item.SetPosition(new Vector2(nextX, nextY));
                nextY += size.Y + ScrollingVerticalGap;
            }
            return nextY;
        }
        /// <summary>
        /// Hides the items and builds the simulation only when scrolling; otherwise it does
        /// nothing.
        /// </summary>
        private void CheckForScrollingInitialSetup()
        {
            if (bScrolling)
            {
                HideItems();
                CreateGameWorld();
            }
        }

        /// <summary>
        /// The text blocks and the border blocks share this collision group.
        /// </summary>
        private const int COLLISION_GROUP = 99;
        private const float OUTSIDE_SCREEN_BUFFER_SCALE_FACTOR = 1.1f;
        private const float VERTICAL_SCROLL_SPEED = 5f;

        private bool bScrolling = false;
        private float ScrollingVerticalGap = 0.2f;
        private UIItemGroup MainCreditsGroup;
        private bool bEndQueued = false;

        Inversion2DGameSimulation GameSim;
        GameLaunchParameters GameSimLaunchParams;
        DynamicArray<NetworkClient> PlayerClients;
        DynamicArray<NetworkGamer> Gamers;
        CharacterSelectionDatabase CharacterDB;
        DynamicArray<AICharacter> AICharacters;

        bool bAIBotAdded = false;
        DynamicArray<Player> SimPlayers;

        /// <summary>
        /// Stays null until AddCollidableText runs. SetupGameWorld uses that null as its
        /// not-built-yet test.
        /// </summary>
        DynamicArray<CollidableText> TextCollisionBlocks;
        UISpriteLabel SimBlitter;

        /// <summary>
        /// A value above zero means the ending has started. Update counts it down and pops the
        /// screen when it reaches zero.
        /// </summary>
        private float AutoEndCountdown = 0.0f;

        /// <summary>
        /// Holds one entry per text line. Lines with the same Cluster value move together behind
        /// one lead block.
        /// </summary>
        private struct CollidableText
        {
            public ScreenTextControlProxy Text;
            public DynamicArray<Arena.CollisionBlock> CollisionBlocks;
            public int Cluster;
        }
        #endregion

        #region robot_arena_type
        /// <summary>
        /// Behaves as a deathmatch, except that UpdateHUD calls UpdateHUD_Base instead of the
        /// deathmatch version of UpdateHUD.
        /// </summary>
        private class CreditsGameType : DeathmatchGameType
        {
            public CreditsGameType(GameLaunchParameters launchParams)
                : base(launchParams)
            {
            }

            public override void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
            {
                base.UpdateHUD_Base(world, bVisible, currentSimTime, currentRealTime, deltaTime);
            }
        }
        #endregion
    }
}
