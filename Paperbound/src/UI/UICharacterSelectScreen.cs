/*
 * Runs a four-seat character selection screen, one seat per screen quadrant. Each seat has a
 * CharacterSelectorWidget that owns two simulations: a selection sim that shows the chosen
 * character's image between four animated arrows, and a playground sim where a locked-in fighter
 * can be played in a small arena. Each sim reaches the screen through a render-target blitter
 * label. Setup requests player clients, gamers and the playable character list, which arrive later
 * through ReceiveMessage. HandleInputEvent moves each seat between inactive, browsing and locked;
 * once every active seat is locked, a countdown ends in PushNextScreen. InitCommon must load the
 * shared playground arena before any seat is added.
 */
using System;
using System.IO;
using System.Linq;
using GameWork;
using GameWork.Audio;
using GameWork.Collision;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.Localization;
using GameWork.NetWork;
using GameWork.Serialization;
using GameWork.Streaming;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.Types;
using GameWork.UI;
using Inversion2D.GameLaunching;
using Inversion2D.MainLoop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MSG = GameWork.Threading.Messages;

namespace Inversion2D.UI
{
    /// <summary>
    /// Setup state survives focus changes. PostLostFocus clears bSetupComplete so the next focus
    /// gain runs Setup again. OnDeactivated destroys every seat widget, so the next Activate press
    /// builds a new one.
    /// </summary>
    public class UICharacterSelectScreen : UIScreen
    {
        /// <summary>
        /// Game type placed in every playground world. Its UpdateHUD override calls UpdateHUD_Base
        /// directly, so the body of DeathmatchGameType's own UpdateHUD override does not run for
        /// playground worlds.
        /// </summary>
        private class CharacterSelectionGameType : DeathmatchGameType
        {
            public CharacterSelectionGameType(GameLaunchParameters launchParams)
                : base(launchParams)
            {
            }

            public override void UpdateHUD(GameWorld world, bool bVisible, double currentSimTime, double currentRealTime, float deltaTime)
            {
                base.UpdateHUD_Base(world, bVisible, currentSimTime, currentRealTime, deltaTime);
            }
        }

        /// <summary>
        /// One seat's selection UI. AddCharacterSelector creates it the first time the seat presses
        /// Activate, and the screen then toggles it with Activate/Deactivate. LockSelection and
        /// UnlockSelection switch the seat between browsing in the selection sim and playing in the
        /// playground sim. Update reads SelectionBlitter, so it must run only after
        /// AddCharacterSelector has created that blitter; the screen calls it only for active
        /// seats.
        /// </summary>
        private class CharacterSelectorWidget
        {
            /// <summary>
            /// Texture names used when spawning the arrow sprites; the left and down arrows reuse
            /// these images mirrored by negative sizes.
            /// </summary>
            public const string HorizontalArrowImage = "UI/SelectionArrowHorizontal";
            public const string VerticalArrowImage = "UI/SelectionArrowVertical";

            private bool bActive;
            public readonly int PlayerIndex;
            public readonly NetworkClient Client;
            public readonly NetworkGamer Gamer;

            /// <summary>
            /// ChosenCharacterList is one database slot's list of alternates, and
            /// ChosenCharacterIndex picks an entry within it. SetSelection always replaces both
            /// together, and GetSelectedCharacter indexes the list with the index.
            /// </summary>
            public DynamicArray<AssetReference<CharacterDefinition>> ChosenCharacterList;
            public int ChosenCharacterIndex;
            public CharacterSelectionPredicate SelectionPredicate;
            /// <summary>
            /// Sprite that shows the current character image in the selection scene; SetSelection
            /// clears it and spawns a new one on each change.
            /// </summary>
            public Sprite2DAnimating CharacterSprite;
            /// <summary>
            /// Material shared by every CharacterSprite this widget spawns; SetSelection
            /// reconfigures it and sets its colour transform.
            /// </summary>
            Material CharacterMaterial;

            /// <summary>
            /// SelectionSim renders the browsing view. SelectionBlitter shows that sim's camera
            /// render target in the UI. SelectionBlitterEnqueuedFrameDelay counts the Update calls
            /// left before the blitter is revealed, and 0 means no reveal is pending.
            /// </summary>
            public Inversion2DGameSimulation SelectionSim;
            public UISpriteLabel SelectionBlitter;
            public int SelectionBlitterEnqueuedFrameDelay;

            /// <summary>
            /// Playground counterpart of the selection fields. The blitter's texture is bound only
            /// in LockSelection, once the playground camera and its render target exist.
            /// </summary>
            public Inversion2DGameSimulation PlaygroundSim;
            public UISpriteLabel PlaygroundBlitter;
            public int PlaygroundBlitterEnqueuedFrameDelay;
            /// <summary>
            /// Copy made per seat of the launch parameters passed in, so this seat's player and
            /// game type use their own instance.
            /// </summary>
            private GameLaunchParameters PlaygroundGameLaunchParameters;

            /// <summary>
            /// Render proxies owned by this widget. They are shown and hidden with activation and
            /// destroyed in Destroy.
            /// </summary>
            DynamicArray<RenderControlProxy> UIRenderables = new DynamicArray<RenderControlProxy>(16);

            /// <summary>
            /// Arrow structs held as fields, so calls such as RightArrow.StartAnimation() change
            /// the stored value in place.
            /// </summary>
            public SelectionArrow LeftArrow;
            public SelectionArrow RightArrow;
            public SelectionArrow UpArrow;
            public SelectionArrow DownArrow;

            /// <summary>
            /// True between LockSelection and UnlockSelection. While it is set, Update steps the
            /// playground sim instead of the selection sim.
            /// </summary>
            private bool bSelectionLocked;
            private bool bDestroyed;

            /// <summary>
            /// Takes ownership of both simulations; Destroy exits them. The playground world's game
            /// type is replaced with CharacterSelectionGameType, with a 0.1 second initial spawn
            /// delay and no initial time bubble.
            /// </summary>
            public CharacterSelectorWidget(UIScreen owner, int playerIndex, NetworkClient client, NetworkGamer gamer, CharacterSelectionPredicate predicate, 
                Inversion2DGameSimulation selectionSim, Inversion2DGameSimulation playgroundSim, GameLaunchParameters playgroundLaunchParams)
            {
                PlayerIndex = playerIndex;
                Client = client;
                Gamer = gamer;
                SelectionPredicate = predicate;

                SelectionSim = selectionSim;
                SelectionBlitter = null;

                PlaygroundSim = playgroundSim;
                PlaygroundBlitter = null;
                PlaygroundGameLaunchParameters = new GameLaunchParameters(playgroundLaunchParams);
                // Writes this seat's options into the global game settings, so the seat built most
                // recently leaves its options there.
                GameGlobalSettings.GameOptions = PlaygroundGameLaunchParameters.GameOptions;
                playgroundSim.TheWorld.TheGameType = new CharacterSelectionGameType(PlaygroundGameLaunchParameters);
                playgroundSim.TheWorld.TheGameType.InitialSpawnDelay = 0.1f;
                playgroundSim.TheWorld.TheGameType.bDoInitialTimeBubble = false;
                
                CharacterMaterial = new Material();
                CharacterMaterial.Effect = "SpriteBatcher.fx";
                CharacterMaterial.Technique = "TransparentColorReplacementTechnique";

                ChosenCharacterList = new DynamicArray<AssetReference<CharacterDefinition>>(4);
                ChosenCharacterIndex = 0;
                CharacterSprite = null;

                bSelectionLocked = false;

                // The backdrop square is added only when the library scene is not visible.
                LibraryScene scene = ((InversionUserInterface)owner.Owner).LibraryScene;
                if (!scene.IsVisible())
                {
                    // Square from (-100,-100) to (100,100), filled as a triangle list on layer 0
                    // of the selection scene behind the character.
                    PolygonListControlProxy pPoly = new PolygonListControlProxy(SelectionSim.GameScene, "Character Selector Paper");
                    RenderPolygon pBlackWedge = new RenderPolygon(4);
                    pBlackWedge.DefaultVertexColor = new Color(210, 180, 140, 255);
                    pBlackWedge.AddPoint(new Vector2(-100, 100));
                    pBlackWedge.AddPoint(new Vector2(-100, -100));
                    pBlackWedge.AddPoint(new Vector2(100, -100));
                    pBlackWedge.AddPoint(new Vector2(100, 100));
                    pBlackWedge.bClosed = true;
                    pPoly.Polygons.Add(pBlackWedge);
                    pPoly.RenderMode = PolygonList.ERenderMode.TriangleList;
                    pPoly.RenderFlags.Layer = 0;
                    pPoly.RenderFlags.SortOrder = -0x00800000;
                    UIRenderables.Add(pPoly);
                }

                // The pressed size is 1.25 times the base size, and the idle pulse grows the arrow
                // a quarter of the way toward the pressed size.
                const float ArrowDimension = 1.25f;
                const float PressedExpansionPercentage = 0.25f;
                Vector2 ContentPosOffset = CharacterImageOffset;

                Vector2 pHorizontalArrowSize = new Vector2(11, 4.29f);
                // Offset 5 + 11 * 0.5 = 10.5, so the arrow's inner edge sits 5 units from the
                // centre; the right arrow ends up at (10.5, 0).
                float fHorizontalArrowPosOffset = 5f + pHorizontalArrowSize.X * 0.5f;
                LeftArrow = new SelectionArrow(SelectionSim.GameScene, HorizontalArrowImage, new Vector2(fHorizontalArrowPosOffset, 0) + ContentPosOffset,
                    pHorizontalArrowSize, pHorizontalArrowSize * ArrowDimension, PressedExpansionPercentage);
                // The left arrow is built like the right one, then mirrored by negating X in its
                // location, sprite size and both size targets. It lands at (-10.5, 0) with a
                // flipped image. ContentPosOffset was added before the negation, so its X is
                // mirrored as well.
                LeftArrow.Sprite.Location.X *= -1f;
                LeftArrow.Sprite.Size.X *= -1f;
                LeftArrow.BaseSize.X *= -1;
                LeftArrow.PressedSize.X *= -1;
                
                RightArrow = new SelectionArrow(SelectionSim.GameScene, HorizontalArrowImage, new Vector2(fHorizontalArrowPosOffset, 0) + ContentPosOffset,
                    pHorizontalArrowSize, pHorizontalArrowSize * ArrowDimension, PressedExpansionPercentage);
                
                Vector2 fVerticalArrowSize = new Vector2(1.9f, 1.9f);
                // Offset 8 + 1.9 * 0.5 = 8.95, so the up arrow sits at (0, 8.95). Its pressed size
                // is 1.9 * 1.4 = 2.66, and it pulses halfway toward that size.
                float fVerticalArrowPosOffset = 8f + fVerticalArrowSize.Y * 0.5f;
                const float VertArrowDimension = 1.4f;
                const float VertPressedExpansionPercentage = 0.5f;
                UpArrow = new SelectionArrow(SelectionSim.GameScene, VerticalArrowImage, new Vector2(0, fVerticalArrowPosOffset), fVerticalArrowSize,
                    fVerticalArrowSize * VertArrowDimension, VertPressedExpansionPercentage);
                DownArrow = new SelectionArrow(SelectionSim.GameScene, VerticalArrowImage, new Vector2(0, fVerticalArrowPosOffset), fVerticalArrowSize,
                    fVerticalArrowSize * VertArrowDimension, VertPressedExpansionPercentage);
                // The down arrow is mirrored in Y to (0, -8.95) with a flipped image, and its size
                // targets are negated to match.
                DownArrow.Sprite.Location.Y *= -1f;
                DownArrow.Sprite.Size.Y *= -1f;
                DownArrow.BaseSize.Y *= -1f;
                DownArrow.PressedSize.Y *= -1f;

                // For the vertical arrows the content offset is added after mirroring, so both
                // shift the same way.
                UpArrow.Sprite.Location += ContentPosOffset;
                DownArrow.Sprite.Location += ContentPosOffset;

                // Runs one tiny animation step. VisibleTime becomes 0.0001, so the baseline is
                // 0.0004 of the base size. TimeSincePressed becomes 0.50035, which leaves the
                // press bump at zero. The arrows therefore start out almost invisible.
                LeftArrow.Animate(true, 0.0001f, 0);
                RightArrow.Animate(true, 0.0001f, 0);
                UpArrow.Animate(true, 0.0001f, 0);
                DownArrow.Animate(true, 0.0001f, 0);
            }

            /// <summary>
            /// DestroyPlayer runs before PlaygroundSim is exited and set to null, because it reads
            /// PlaygroundSim. Every field that is released is set to null, so a second call skips
            /// both simulations and both blitters.
            /// </summary>
            public void Destroy()
            {
                if (null != SelectionSim)
                {
                    SelectionSim.Exit();
                    SelectionSim = null;
                }
                if (null != PlaygroundSim)
                {
                    DestroyPlayer();
                    PlaygroundSim.Exit();
                    PlaygroundSim = null;
                }

                if (null != SelectionBlitter)
                {
                    SelectionBlitter.Destroy();
                    // The label is also removed from its owner screen's renderables list, so the
                    // screen stops keeping a destroyed label.
                    ArrayHelpers.RemoveUniqueReference<UIRenderableItem>(SelectionBlitter.Owner.Renderables, SelectionBlitter);
                    SelectionBlitter = null;
                }
                
                if (null != PlaygroundBlitter)
                {
                    PlaygroundBlitter.Destroy();
                    ArrayHelpers.RemoveUniqueReference<UIRenderableItem>(PlaygroundBlitter.Owner.Renderables, PlaygroundBlitter);
                    PlaygroundBlitter = null;
                }

                LeftArrow.Destroy();
                RightArrow.Destroy();
                UpArrow.Destroy();
                DownArrow.Destroy();

                // Destroys each extra proxy, then empties the list so a later
                // SetUIRenderablesVisiblity call touches nothing.
                for( int i = 0; i < UIRenderables.Count; ++i )
                {
                    RenderControlProxy pRCP = UIRenderables[i];
                    pRCP.Destroy();
                }
                UIRenderables.Count = 0;

                bDestroyed = true;
            }

            public bool IsActive()
            {
                return bActive;
            }

            /// <summary>
            /// Re-enables the selection camera and hides the blitter until the third Update call
            /// afterwards. It also resets the arrows to visible, so they grow back in from zero
            /// size.
            /// </summary>
            public void Activate()
            {
                SelectionSim.GameScene.GetCameraControlProxy(0).bEnabled = true;
                SelectionBlitterEnqueuedFrameDelay = 3;
                SetUIRenderablesVisiblity(true);
                ResetArrows(true);
                bActive = true;
            }
            /// <summary>
            /// Unlocks first, so the playground player, world and camera are torn down before the
            /// seat goes idle. Setting both delays to zero cancels any reveal that Update still has
            /// pending.
            /// </summary>
            public void Deactivate()
            {
                if (IsSelectionLocked())
                {
                    UnlockSelection();
                }
                SelectionSim.GameScene.GetCameraControlProxy(0).bEnabled = false;
                SelectionBlitter.SetVisibility(false);
                SelectionBlitterEnqueuedFrameDelay = 0;
                PlaygroundBlitterEnqueuedFrameDelay = 0;

                ResetArrows(false);
                SetUIRenderablesVisiblity(false);
                bActive = false;
            }

            private void SetUIRenderablesVisiblity(bool bVisible)
            {
                for (int i = 0; i < UIRenderables.Count; ++i)
                {
                    RenderControlProxy pRCP = UIRenderables[i];
                    pRCP.bVisible = bVisible;
                }
            }

            /// <summary>
            /// Order each frame: count down the pending reveals, step exactly one simulation, then
            /// animate the arrows. When the playground blitter is revealed, ResetArrows(false) also
            /// hides the arrows.
            /// </summary>
            public void Update(GameTime time)
            {
                if( PlaygroundBlitterEnqueuedFrameDelay > 0 )
                {
                    --PlaygroundBlitterEnqueuedFrameDelay;
                    if (PlaygroundBlitterEnqueuedFrameDelay == 0)
                    {
                        PlaygroundBlitter.SetVisibility(true);
                        ResetArrows(false);
                    }
                }

                if( SelectionBlitterEnqueuedFrameDelay > 0 )
                {
                    --SelectionBlitterEnqueuedFrameDelay;
                    if( SelectionBlitterEnqueuedFrameDelay == 0 )
                    {
                        SelectionBlitter.SetVisibility(true);
                    }
                }

                if( IsSelectionLocked() )
                {
                    // Only the simulation the seat is looking at advances; the other one is paused
                    // while it is hidden.
                    UIUtilityFunctions.UpdateSimulation(PlaygroundSim, time);
                }
                else
                {
                    UIUtilityFunctions.UpdateSimulation(SelectionSim, time);
                }

                // Arrows animate as visible only while the selection blitter shows. deltaTime uses
                // the Milliseconds component of ElapsedGameTime, so it stays within 0 to 0.999
                // seconds. Total game time in seconds drives the pulse.
                Animate(SelectionBlitter.IsVisible, time.ElapsedGameTime.Milliseconds / 1000.0f, (float)(time.TotalGameTime.TotalMilliseconds / 1000.0));
            }

            /// <summary>
            /// The list element is returned where a CharacterDefinition is declared, the same
            /// conversion StoreCharacterSelections writes as an explicit cast.
            /// </summary>
            public CharacterDefinition GetSelectedCharacter()
            {
                return ChosenCharacterList[ChosenCharacterIndex];
            }

            /// <summary>
            /// Replaces the seat's slot list and alternate index with the given selection, then
            /// rebuilds the character image with this character's material setup.
            /// </summary>
            public void SetSelection(CharacterSelection charSel, bool bUnlocked)
            {
                ChosenCharacterList = charSel.CharList;
                ChosenCharacterIndex = charSel.AlternateIndex;
                FighterVisualProperties props = charSel.CharDef.Visuals.Asset;
                props.SetupCharacterSelectionImageMaterial(this.CharacterMaterial);
                Matrix colorTransform = Matrix.Identity;
                // For a locked character, the Right, Up and Backward rows of the identity matrix
                // are zeroed, leaving only the fourth row and column intact. Unlocked characters
                // keep the identity.
                if (!bUnlocked)
                {
                    colorTransform.Right = Vector3.Zero;
                    colorTransform.Up = Vector3.Zero;
                    colorTransform.Backward = Vector3.Zero;
                }
                this.CharacterMaterial.ColorTransform = colorTransform;
                this.CharacterMaterial.bUseColorTransform = true;

                // The previous sprite is cleared before a new one spawns, so only one character
                // image exists at a time.
                if (CharacterSprite != null)
                {
                    CharacterSprite.Clear();
                }

                CharacterSprite = SelectionSim.GameScene.SpawnAnimatingSprite(CharacterImageOffset,
                    new Vector2(16, 16), new Vector2(1, 0), RenderCamera.ERenderPass.Regular, 16, this.CharacterMaterial,
                    charSel.CharDef.Visuals.Asset.CharacterSelectionImage, Color.White, 0f, false, 1, 1);
            }

            public bool IsSelectionLocked()
            {
                return bSelectionLocked;
            }

            /// <summary>
            /// Must not already be locked. The selection view is hidden, then the playground is
            /// prepared in order: the fighting status is set, the player is added, the camera is
            /// created and wired to the blitter, and the world is started. Only then does the lock
            /// flag flip, so Update switches to the playground.
            /// </summary>
            public void LockSelection()
            {
                Logger.Assert(!bSelectionLocked, "Tried to lock already-locked character selector");
                //lock character selection
                SelectionSim.GameScene.GetCameraControlProxy(0).bEnabled = false;
                SelectionBlitter.SetVisibility(false);
                SelectionBlitterEnqueuedFrameDelay = 0;

                //set up playground to be ready for gameplay
                PlaygroundSim.SetGameStatus(EGameStatus.Fighting);
                PlaygroundSim.GameScene.StopAllAnimatingSprites();
                // PlayerIndex doubles as the playground player slot, and the next line reads the
                // new player back from that slot.
                PlaygroundSim.AddPlayer(Client, Gamer, (short)PlayerIndex, ChosenCharacterList[ChosenCharacterIndex], null, PlaygroundGameLaunchParameters);

                Player pPlayer = PlaygroundSim.Players[PlayerIndex];
                pPlayer.Fighter.Controller.Enable();
                // The playground scene must have no camera here, since camera 0 is looked up right
                // after creation. If one is left over, its name is logged.
                Logger.Assert(0 == PlaygroundSim.GameScene.GetNumCameraControlProxies(), "Playground scene already has one or more cameras when attempting to create camera");
                if (0 != PlaygroundSim.GameScene.GetNumCameraControlProxies())
                {
                    Logger.Log(PlaygroundSim.GameScene.GetCameraControlProxy(0).Name);
                }
                // The camera is half the window in each dimension, a quadrant; a 1280x720 window
                // gives 640x360.
                Vector2 vSize = GraphicsHelpers.GetWindowDimensions();
                int scrWidth = (int)(vSize.X * 0.5f);
                int scrHeight = (int)(vSize.Y * 0.5f);
                int iCameraZeroOrdering = 8;
                pPlayer.CreateCamera(PlaygroundSim.GameScene, (PlayerFighterController)pPlayer.Fighter.Controller, scrWidth, scrHeight, true, RenderCamera.ERenderPass.Regular, iCameraZeroOrdering);
                pPlayer.Fighter.Controller.EnqueueSpawn(null, false);
                CameraControlProxy cam = PlaygroundSim.GameScene.GetCameraControlProxy(0);
                cam.Data.bForceClear = true;
                const float playgroundZoom = 0.105f;
                cam.Data.SetZoom(playgroundZoom, GraphicsHelpers.GetWindowDimensions());

				// The blitter texture can be bound only now, because the render target exists only
				// after CreateCamera. The HUD scene's camera draws into the same target, so the
				// blitter shows gameplay and HUD together.
				PlaygroundBlitter.SetTextureName(cam.MainRenderTarget.Parameters.Name);
                PlaygroundSim.TheWorld.TheGameType.HUDScene.GetCameraControlProxy(0).SetRenderTarget(cam.MainRenderTarget);
				PlaygroundSim.TheWorld.Start();

                // The playground view appears on the second Update call from now, after the world
                // has been started.
                PlaygroundBlitterEnqueuedFrameDelay = 2;
                bSelectionLocked = true;
            }

            /// <summary>
            /// Must be locked. It reverses LockSelection: the selection view comes back after three
            /// Update calls, the playground view is hidden, the playground world is ended and set
            /// Inactive, its camera is removed, and the player is removed.
            /// </summary>
            public void UnlockSelection()
            {
                Logger.Assert(bSelectionLocked, "Tried to Unlock a character selection that was not locked");
                SelectionSim.GameScene.GetCameraControlProxy(0).bEnabled = true;
                SelectionBlitterEnqueuedFrameDelay = 3;
                PlaygroundBlitter.SetVisibility(false);
                PlaygroundBlitterEnqueuedFrameDelay = 0;
                PlaygroundSim.TheWorld.End();
                PlaygroundSim.TheWorld.Start();
                PlaygroundSim.TheWorld.End();
                PlaygroundSim.SetGameStatus(EGameStatus.Inactive);
                Scene pPGScene = PlaygroundSim.GameScene;
                // Camera 0 is removed and destroyed so the next LockSelection can create a fresh
                // one; the assert and the log report any camera still left.
                CameraControlProxy pCam = pPGScene.GetCameraControlProxy(0);
                pPGScene.RemoveCamera(pCam);
                pCam.Destroy();
                Logger.Assert(0 == pPGScene.GetNumCameraControlProxies(), "Playground sim still has one or more cameras after destroying camera zero");
                if (0 != pPGScene.GetNumCameraControlProxies())
                {
                    Logger.Log(pPGScene.GetCameraControlProxy(0).Name);
                }
                // Detaches the HUD camera from the render target of the destroyed camera.
                PlaygroundSim.TheWorld.TheGameType.HUDScene.GetCameraControlProxy(0).SetRenderTarget(null);

                ResetArrows(true);
                DestroyPlayer();
                bSelectionLocked = false;
            }

            /// <summary>
            /// Begin sets each arrow's size and visible time to zero, so a visible arrow grows back
            /// over 0.25 seconds of later Animate calls.
            /// </summary>
            void ResetArrows(bool bVisible)
            {
                RightArrow.Begin(bVisible);
                LeftArrow.Begin(bVisible);
                UpArrow.Begin(bVisible);
                DownArrow.Begin(bVisible);
            }

            public void SetInputEnable(bool bEnable)
            {
                // This acts on this seat's player and passes bEnable to that fighter's
                // controller.
                if (PlayerIndex >= PlaygroundSim.Players.Count)
                {
                    return;
                }

                Player pPlayer = PlaygroundSim.Players[PlayerIndex];
                if (null == pPlayer)
                {
                    return;
                }

                pPlayer.Fighter.Controller.SetEnabled(bEnable);
            }

            /// <summary>
            /// Gives all four arrows the same visibility and timing for this frame.
            /// </summary>
            public void Animate(bool bVisible, float deltaTime, double currentTime)
            {
                LeftArrow.Animate(bVisible, deltaTime, currentTime);
                RightArrow.Animate(bVisible, deltaTime, currentTime);
                UpArrow.Animate(bVisible, deltaTime, currentTime);
                DownArrow.Animate(bVisible, deltaTime, currentTime);
            }

            /// <summary>
            /// Does nothing when the player slot is out of range or empty, so it can run whether or
            /// not a player was ever added.
            /// </summary>
            private void DestroyPlayer()
            {
                if (PlayerIndex >= PlaygroundSim.Players.Count)
                {
                    return;
                }

                Player pPlayer = PlaygroundSim.Players[PlayerIndex];
                if (null == pPlayer)
                {
                    return;
                }

                PlaygroundSim.RemovePlayer((short)PlayerIndex);
            }

            /// <summary>
            /// Value type holding one arrow's sprite and its animation timers. Because it is a
            /// struct, a copy taken into a local changes only that copy and not the widget's field.
            /// </summary>
            public struct SelectionArrow
            {
                /// <summary>
                /// AnimationSpeed 4 makes both the press bump and the fade-in last 0.25 seconds.
                /// PulseSpeed 1 gives the sin² pulse a period of π seconds.
                /// </summary>
                private const float AnimationSpeed = 4;
                private const float PulseSpeed = 1;

                public Sprite2DAnimating Sprite;
                public float TimeSincePressed;
                public Vector2 BaseSize;
                public Vector2 PressedSize;
                private Vector2 AnimStartSize;
                private Vector2 CurrentSize;
                public float PulsePercentage;
                private double VisibleTime;

                public SelectionArrow(Scene scene, string texture, Vector2 location, Vector2 baseSize, Vector2 pressedSize, float pulsePercentage)
                {
                    Sprite = scene.SpawnAnimatingSprite(location, baseSize, new Vector2(1, 0), RenderCamera.ERenderPass.Regular, 14, null, texture,
                        Color.White, 0, false, 1, 1);
                    // 0.50025 * 4 = 2.001, which is already past the press bump window, so no bump
                    // plays until StartAnimation sets this to zero.
                    TimeSincePressed = 0.50025f;
                    BaseSize = baseSize;
                    PressedSize = pressedSize;
                    CurrentSize = Vector2.Zero;
                    AnimStartSize = Vector2.Zero;
                    PulsePercentage = pulsePercentage;
                    VisibleTime = 0;
                }

                /// <summary>
                /// sin² of the time moves between 0 and 1. For a horizontal arrow at
                /// PulsePercentage 0.25, pulsedSize is 11 + 0.25 * (13.75 - 11) = 11.6875 wide, and
                /// the result moves between 11 and 11.6875.
                /// </summary>
                public Vector2 ComputeBaselinePulsedSize(double globalTime)
                {
                    double fPercentage = Math.Sin(globalTime * PulseSpeed);
                    fPercentage *= fPercentage;
                    
                    Vector2 pulsedSize = Vector2.Lerp(BaseSize, PressedSize, PulsePercentage);
                    return Vector2.Lerp(BaseSize, pulsedSize, (float)fPercentage);
                }

                /// <summary>
                /// VisibleTime grows while the arrow is visible and resets to zero as soon as it is
                /// hidden, so each reveal fades in again from nothing.
                /// </summary>
                public void Animate(bool bVisible, float deltaTime, double globalTime)
                {
                    if (bVisible)
                    {
                        VisibleTime += deltaTime;
                    }
                    else if (VisibleTime > 0)
                    {
                        VisibleTime = 0;
                    }

                    TimeSincePressed += deltaTime;
                    double timeScaled = TimeSincePressed * AnimationSpeed;
                    // Triangle curve over the scaled time t = TimeSincePressed * 4. It is 0 at 0
                    // seconds, 0.5 at 0.0625 seconds, 1 at 0.125 seconds, and back to 0 from 0.25
                    // seconds on.
                    float fPercentage = 1 - (float)Math.Min(1, 2 * Math.Abs(0.5 - (timeScaled)));

                    Vector2 baselineSize = ComputeBaselinePulsedSize(globalTime);
                    double visibleTime = Math.Max(VisibleTime * AnimationSpeed, 0);
                    // During the first 0.25 seconds of visibility, the baseline grows linearly
                    // from zero to the base size and replaces the pulse; at 0.125 seconds it is
                    // half the base size.
                    if (visibleTime < 1)
                    {
                        baselineSize = (float)visibleTime * BaseSize;
                    }

                    // Blends from the baseline toward the pressed size by the bump amount, so a
                    // press briefly swells the arrow to PressedSize.
                    CurrentSize = Vector2.Lerp(baselineSize, PressedSize, fPercentage);
                    Sprite.Size = CurrentSize;
                    Sprite.bVisible = bVisible;
                }

                /// <summary>
                /// Restarts the press bump and plays the page-turn sound at 0.3 volume.
                /// </summary>
                public void StartAnimation()
                {
                    TimeSincePressed = 0;
                    AnimStartSize = CurrentSize;
                    AudioSystem.PlaySound("PaperMisc/Page Turn", 0.3f);
                }

                /// <summary>
                /// Sets VisibleTime to zero, so the next visible Animate fades the arrow in from
                /// zero size.
                /// </summary>
                public void Begin(bool bVisible)
                {
                    if (VisibleTime > 0)
                    {
                        VisibleTime = 0;
                    }

                    if (null != Sprite)
                    {
                        Sprite.bVisible = bVisible;
                    }
                    Sprite.Size = Vector2.Zero; //get rid of flash of arrow
                }

                /// <summary>
                /// Clears the sprite spawned in the constructor.
                /// </summary>
                public void Destroy()
                {
                    Sprite.Clear();
                }
            }
        }

        /// <summary>
        /// The press-button text is 0.1 tall. The same height is used to size the controller icon,
        /// and the gap between text and icon is 0.2 of the icon width.
        /// </summary>
        const float PressButtonTextHeight = 0.1f;
        const float ControllerButtonGapRelativeSize = 0.2f;

        /// <summary>
        /// Seconds counted down once all active seats are locked. The first number shown is
        /// (int)(5.4 + 0.5) = 5.
        /// </summary>
        const float LaunchCountdownDuration = 5.4f;

        /// <summary>
        /// Compared with InstigatingButton so that this button can shorten the launch countdown.
        /// </summary>
        private const int StartButtonCode = 53;

        private const string BlueTeamName = "Cool Team";
        private const string RedTeamName = "Hot Team";

        /// <summary>
        /// Path of the playground arena that InitCommon loads. The playground sims are given its
        /// file name without extension, "CharSelectPlayground".
        /// </summary>
        public const string PlaygroundFilename = "../CharSelectPlayground.inv";

        /// <summary>
        /// CharacterDB, PlayerClients and Gamers stay null until ReceiveMessage delivers them, and
        /// Setup cannot complete while any of them is missing.
        /// </summary>
        private CharacterSelectionDatabase CharacterDB;
        private string[] UnlockedCharacters;
        /// <summary>
        /// Indexed by seat 0 to 3; Setup sets the count to 4. An entry stays null until that seat
        /// first presses Activate, and the widget is then reused across activations until
        /// OnDeactivated.
        /// </summary>
        private DynamicArray<CharacterSelectorWidget> CharacterSelectors = new DynamicArray<CharacterSelectorWidget>(4);
        private DynamicArray<NetworkClient> PlayerClients;
        private DynamicArray<NetworkGamer> Gamers;
        private GameLaunchParameters PlaygroundGameLaunchParameters;

        /// <summary>
        /// LoadingLabel is created on demand in PostGainedFocus and hidden by Update once setup is
        /// complete and streaming has finished.
        /// </summary>
        private UIRenderableItem LoadingLabel;
        private DynamicArray<UITextLabel> PressStartText;
        private DynamicArray<UISpriteLabel> PressStartIcon;

        private bool bSetupComplete;

        /// <summary>
        /// Countdown state. bDoingLaunchCountdown is armed one frame after every active seat locks.
        /// CountdownZeroDisplayTime measures how long the timer has sat at zero before the screen
        /// moves on.
        /// </summary>
        private bool bDoingLaunchCountdown;
        private float LaunchCountdownTimer;
        private float CountdownZeroDisplayTime;
        private UITextLabel LaunchCountdownText;

        /// <summary>
        /// Column team labels, per-seat team labels and team-change icons, all created once in
        /// CreateScreenText and arranged by UpdateTeamText.
        /// </summary>
        private UITextLabel LeftTeamText;
        private UITextLabel RightTeamText;
        private UITextLabel[] PlayerTeamText;
        private UISpriteLabel[] TeamChangeIcons;

        /// <summary>
        /// Set by PushNextScreen. It stops Setup, the seat updates and the countdown in Update
        /// until Setup clears it on a later focus gain.
        /// </summary>
        private bool bWaitingForNextScreen;

        /// <summary>
        /// Shared by every screen instance. InitCommon loads Playground once and every seat
        /// duplicates it; DummyWorld holds the template arena.
        /// </summary>
        private static GameWorld DummyWorld;
        private static Arena Playground;

        private static Vector2 CharacterImageOffset = new Vector2(0, 0);

        private Color BlueTeamTextColor = Color.CornflowerBlue;
        private Color RedTeamTextColor = Color.IndianRed;

        /// <summary>
        /// Builds the playground launch parameters once; each seat widget takes its own copy of
        /// them.
        /// </summary>
        public UICharacterSelectScreen(UIScreenArchetype arch, UserInterface owner) : base(arch, owner) 
        {
            SetPlaygroundLaunchParams();
        }

        /// <summary>
        /// Double-page book rendering is on while this screen has focus and is switched off again
        /// in PreLostFocus.
        /// </summary>
        public override void PreGainedFocus()
        {
            base.PreGainedFocus();
            LibraryScene.BookPage.bRenderingDoublePages = true;
        }

        /// <summary>
        /// Shows the loading label whenever content is still streaming or Setup had to run now,
        /// even if Setup completed on this call. Update hides the label later.
        /// </summary>
        public override void PostGainedFocus()
        {
            base.PostGainedFocus();

            bool bForceNotSetup = false;
            if( ContentStreamer.IsLoading() )
            {
                bForceNotSetup = true;
            }
            else if (!bSetupComplete)
            {
                bForceNotSetup = true;
                Setup();
            }

            if( bForceNotSetup )
            {
                if (null == LoadingLabel)
                {
                    LoadingLabel = AddNamedItem("Loading");
                }
                LoadingLabel.SetVisibility(true);
                ComputeButtonLocations();
            }

            UpdateTeamText();
        }

        public override void PreLostFocus()
        {
            base.PreLostFocus();
            LibraryScene.BookPage.bRenderingDoublePages = false;
        }

        /// <summary>
        /// Clearing bSetupComplete makes Update and the next focus gain run Setup again. Locked
        /// seats are unlocked so their playground sims stop.
        /// </summary>
        public override void PostLostFocus()
        {
            base.PostLostFocus();
            bSetupComplete = false;
            UnlockCharacterSelectors();
        }

        /// <summary>
        /// Can be called repeatedly. Each missing input triggers a request, and the answer arrives
        /// as a message. The screen text is built and leftover locked seats are unlocked only once
        /// all three inputs are present.
        /// </summary>
        private void Setup()
        {
            CameraControlProxy pUICCP = Owner.GetScene().GetCameraControlProxy(0);
            pUICCP.Data.bForceClear = true;

            bWaitingForNextScreen = false;
            bDoingLaunchCountdown = false;

            bool bSimulationsSetup = true;
            if (null == PlayerClients)
            {
                UIUtilityFunctions.RequestPlayerClients();
                bSimulationsSetup = false;
            }

            if (null == Gamers)
            {
                UIUtilityFunctions.RequestGamers();
                bSimulationsSetup = false;
            }

            if (null == CharacterDB)
            {
                UIUtilityFunctions.RequestPlayableCharacters();
                bSimulationsSetup = false;
            }

            // Fixes the selector count at four, so every seat index 0 to 3 can be read even before
            // any widget exists.
            CharacterSelectors.Count = 4;

            if( bSimulationsSetup )
            {
                //all simulations are setup
                CreateScreenText();

                // if when we are reactivated, we have character selectors from a previous entry, make them
                // be re-selectable
                for (int p = 0; p < 4; ++p)
                {
                    CharacterSelectorWidget pCSW = CharacterSelectors[p];
                    if (null != pCSW && pCSW.IsSelectionLocked())
                    {
                        pCSW.UnlockSelection();
                    }
                }
            }

            // Stays false while any input is missing, so Update calls Setup again whenever content
            // is not streaming.
            bSetupComplete = bSimulationsSetup;
        }

        /// <summary>
        /// Centres the press-button text in the seat's quadrant: seat 0 at (0.25,0.25), 1 at
        /// (0.75,0.25), 2 at (0.25,0.75), 3 at (0.75,0.75). With an icon, the text shifts left and
        /// the icon sits to its right, so the pair stays centred together.
        /// </summary>
        private void ComputePressButtonTextAndIconPhysicalValues(int playerIndex, bool bShowingButtonImage, out Vector2 textLoc, out Vector2 textSize, out Vector2 iconLoc, out Vector2 iconSize)
        {
            InversionUserInterface psUI = ((InversionUserInterface)(Owner));
            textLoc = new Vector2(0.25f + 0.5f * (playerIndex % 2), 0.25f + 0.5f * (playerIndex / 2));
            if (null != PressStartText[playerIndex])
            {
                textSize = PressStartText[playerIndex].GetSizeOnScreen();
            }
            else
            {
                // A width of -1 is used when the label does not exist yet; only the height matters
                // on that first call.
                textSize = new Vector2(-1, PressButtonTextHeight); //some sane guess at the width of the button
            }
            if (bShowingButtonImage)
            {
                Vector2 iconSizeUI = psUI.GetControllerButtonSizeInUICoordinates(PressButtonTextHeight);
                float buttonGap = iconSizeUI.X * ControllerButtonGapRelativeSize;

                // With icon width w, the gap is 0.2w and the text shifts left by 0.6w. The icon's
                // centre lands half the text width plus 0.2w plus 0.5w to the right of the text's
                // centre, offset in Y by 0.15 of the text height.
                textLoc.X -= 0.5f * (iconSizeUI.X + buttonGap);

                iconLoc = textLoc + new Vector2(textSize.X * 0.5f + buttonGap + iconSizeUI.X * 0.5f, textSize.Y * 0.15f);
                iconSize = iconSizeUI;
            }
            else
            {
                // Without an icon, the icon gets zero size at a fixed spot, so it takes up no
                // room.
                iconLoc = new Vector2(0.01f);
                iconSize = Vector2.Zero;
            }
        }

        // define the class of things that will be rendered to the screen automatically
        private void CreateScreenText()
        {
            // Each label is created only when its field is still null, so repeated calls from
            // Setup and from ReceiveMessage reuse existing labels. Every call refreshes
            // visibility, team colours and press-button state.
            bool bGameTypeUsesTeams;
            int[] playerTeams = UIUtilityFunctions.GetPlayerTeams();
            int p;
            InversionUserInterface psUI = ((InversionUserInterface)(Owner));

            if (null == LaunchCountdownText)
            {
                UITextLabelDesc textDesc = new UITextLabelDesc();
                textDesc.Name = "CountdownTimer";
                textDesc.UnselectedColor = this.Archetype.UnselectedColor;
                textDesc.SelectedColor = this.Archetype.SelectedColor;
                textDesc.UnselectedTextHeight = 0.15f;
                textDesc.SelectedTextHeight = 0.15f;
                textDesc.Location = new Vector2(0.58f, 0.5f);
                textDesc.Font = "Paperbound";
                LaunchCountdownText = new UITextLabel(textDesc, this);
                LaunchCountdownText.TextBuilder = StringHelpers.BorrowStringBuilder();
                AddItem(LaunchCountdownText);
            }
            // Hidden here; UpdateLaunchCountdown shows it only while the countdown runs.
            LaunchCountdownText.SetVisibility(false);

            if (null == LeftTeamText)
            {
                UITextLabelDesc pUITLDesc = new UITextLabelDesc();
                pUITLDesc.Name = "LeftTeam";
                pUITLDesc.UnselectedTextHeight = 0.05f;
                pUITLDesc.SelectedTextHeight = pUITLDesc.UnselectedTextHeight;
                pUITLDesc.Location = new Vector2(0.25f, 0.5f);
                LeftTeamText = new UITextLabel(pUITLDesc, this);
                AddItem(LeftTeamText);
                SetTeamTextAndColor(LeftTeamText, playerTeams[0]);
            }

            if (null == RightTeamText)
            {
                UITextLabelDesc pUITLDesc = new UITextLabelDesc();
                pUITLDesc.Name = "RightTeam";
                pUITLDesc.UnselectedTextHeight = 0.05f;
                pUITLDesc.SelectedTextHeight = pUITLDesc.UnselectedTextHeight;
                pUITLDesc.Location = new Vector2(0.75f, 0.5f);
                RightTeamText = new UITextLabel(pUITLDesc, this);
                AddItem(RightTeamText);
                SetTeamTextAndColor(RightTeamText, playerTeams[1]);
            }

            if (TeamChangeIcons == null)
            {
                // One team-change icon per column: column 0 for seats 0 and 2, column 1 for seats
                // 1 and 3. UpdateTeamText positions them next to the column labels.
                TeamChangeIcons = new UISpriteLabel[2];
                for (int i = 0; i < TeamChangeIcons.Length; ++i)
                {
                    UISpriteLabelDesc desc = new UISpriteLabelDesc();
                    desc.Name = "ChangeTeamIcon";
                    desc.UnselectedColor = Color.White;
                    desc.Width = 0.02f;
                    desc.SetTextureName("^Y_Button");
                    desc.Location = new Vector2(0.25f + 0.5f * i, 0.5f);
                    TeamChangeIcons[i] = new UISpriteLabel(desc, this);
                    AddItem(TeamChangeIcons[i]);
                }
            }

            if (PlayerTeamText == null)
            {
                // Per-seat team labels, used when a column's two seats are on different teams.
                PlayerTeamText = new UITextLabel[4];
                for (int i = 0; i < PlayerTeamText.Length; ++i)
                {
                    UITextLabelDesc desc = new UITextLabelDesc();
                    desc.SelectedColor = desc.UnselectedColor;
                    desc.UnselectedTextHeight = 0.03f;
                    desc.SelectedTextHeight = desc.UnselectedTextHeight;
                    desc.Location = new Vector2(0.25f + 0.5f * (i % 2), 0.5f);
                    PlayerTeamText[i] = new UITextLabel(desc, this);
                    SetTeamTextAndColor(PlayerTeamText[i], playerTeams[i]);
                    AddItem(PlayerTeamText[i]);
                }
            }
            UpdateTeamText();

            GameLaunchParameters pGLP = InversionUserInterface.GetGameLaunchParameters();
            bGameTypeUsesTeams = GameLaunchParameters.IsTeamGameType(pGLP.GameType);

            Vector2 vIconSizeUI = psUI.GetControllerButtonSizeInUICoordinates(PressButtonTextHeight);

            // One description is shared by all four press-button labels, with its location set
            // again before each label is created.
            UITextLabelDesc pUITLDesc2 = new UITextLabelDesc();
            pUITLDesc2.Text = LocalizationDatabase.GetLocalizedString("Press");
            pUITLDesc2.UnselectedColor = this.Archetype.UnselectedColor;
            pUITLDesc2.SelectedColor = this.Archetype.SelectedColor;
            pUITLDesc2.UnselectedTextHeight = PressButtonTextHeight;
            pUITLDesc2.SelectedTextHeight = PressButtonTextHeight;

            if (PressStartText == null)
            {
                PressStartText = new DynamicArray<UITextLabel>(4);
                PressStartIcon = new DynamicArray<UISpriteLabel>(4);
            }
            // Both lists hold four entries so each seat can be indexed even before its labels
            // exist.
            PressStartText.Count = 4;
            PressStartIcon.Count = 4;

            for (int i = 0; i < 4; ++i)
            {
                // Keyboard seats get text that names the Enter key and no icon; controller seats
                // get the short text plus a button icon.
                bool bUsingController = !Owner.IsUsingKeyboard(i);

                Vector2 textLoc, textSize, iconLoc, iconSize;

                p = i;

                if (null == PressStartText[p])
                {
                    ComputePressButtonTextAndIconPhysicalValues(p, bUsingController, out textLoc, out textSize, out iconLoc, out iconSize);

                    pUITLDesc2.Location = textLoc;


                    PressStartText[p] = new UITextLabel(pUITLDesc2, this);
                    AddItem(PressStartText[p]);
                }

                if (null == PressStartIcon[p])
                {
                    UISpriteLabelDesc pUISLDesc = new UISpriteLabelDesc();//reinitializing weird fields like width/height that get set in here.
                    pUISLDesc.Name = "PressStartLogo " + p;
                    pUISLDesc.UnselectedColor = Color.White;
                    pUISLDesc.Width = vIconSizeUI.X;
                    pUISLDesc.Height = vIconSizeUI.Y;
                    pUISLDesc.SetTextureName("^A_Button");

                    ComputePressButtonTextAndIconPhysicalValues(p, bUsingController, out textLoc, out textSize, out iconLoc, out iconSize);
                    
                    pUISLDesc.Location = iconLoc;

                    PressStartIcon[p] = new UISpriteLabel(pUISLDesc, this);
                    AddItem(PressStartIcon[p]);
                }

                // In team game types, red-team seats get red text and all other seats get the
                // screen's normal colour.
                SetPressStartTextColor(i, (bGameTypeUsesTeams && (UIUtilityFunctions.GetPlayerTeams()[i] == (int)EFighterTeam.Red)) ? EFighterTeam.Red : EFighterTeam.Blue);
                 
                CharacterSelectorWidget pCharSelector = CharacterSelectors[p];
                // The prompt shows only for a seat that is not active, whose user is signed in,
                // while the seat limit still allows another player.
                bool bPressStartVisible = ((null == pCharSelector || !pCharSelector.IsActive()) && Owner.IsUserActive(p)) && this.AreMorePlayersAllowed();
                SetPressStartVisibility(p, bPressStartVisible, !Owner.IsUsingKeyboard(p));
            }
        }

        private void SetPressStartTextColor(int p, EFighterTeam team)
        {
            if (EFighterTeam.Red == team)
            {
                PressStartText[p].UnselectedColor = RedTeamTextColor;
            }
            else
            {
                PressStartText[p].UnselectedColor = Archetype.UnselectedColor;
            }

            PressStartText[p].SelectedColor = PressStartText[p].UnselectedColor;
        }

        /// <summary>
        /// Rewrites the text and repositions both text and icon on every call, so the prompt
        /// follows changes of input device. It does nothing until CreateScreenText has created the
        /// lists.
        /// </summary>
        private void SetPressStartVisibility(int p, bool bPressStartVisible, bool bUsingController)
        {
            if (null == this.PressStartText)
            {
                return;
            }

            PressStartText[p].SetVisibility(bPressStartVisible);
            PressStartIcon[p].SetVisibility(bPressStartVisible && bUsingController);

            if (bPressStartVisible && !bUsingController)
            {
                // The "(X)" placeholder in the localized text is replaced with the Enter key's
                // name.
                PressStartText[p].Text = LocalizationDatabase.GetLocalizedString("Press (X) Button").Replace("(X)", Keys.Enter.ToString());
            }
            else
            {
                //!KLUDGE! It would be better if we could do this once when language changes.
                PressStartText[p].Text = LocalizationDatabase.GetLocalizedString("Press");
            }

            Vector2 textLoc, textSize, iconLoc, iconSize;
            ComputePressButtonTextAndIconPhysicalValues(p, bUsingController, out textLoc, out textSize, out iconLoc, out iconSize);

            PressStartText[p].SetPosition(textLoc);
            PressStartIcon[p].SetPosition(iconLoc);
            PressStartIcon[p].SetSize(iconSize);
        }

        /// <summary>
        /// Unlocks every locked seat, which stops the playground sims, then refreshes the team
        /// labels because unlocked seats can show team-change icons again.
        /// </summary>
        private void UnlockCharacterSelectors()
        {
            if (null == CharacterSelectors)
            {
                return;
            }
            for (int i = 0; i < CharacterSelectors.Count; ++i)
            {
                CharacterSelectorWidget selector = CharacterSelectors[i];
                if (null != selector && selector.IsSelectionLocked())
                {
                    selector.UnlockSelection();
                }
            }
            UpdateTeamText();
        }

        /// <summary>
        /// Turns off forced clearing on the UI camera, destroys every seat widget along with its
        /// simulations, sets each entry to null, then forces a garbage collection.
        /// </summary>
        public override void OnDeactivated()
        {
            base.OnDeactivated();
            CameraControlProxy camera = Owner.GetScene().GetCameraControlProxy(0);
            camera.Data.bForceClear = false;

            for (int i = 0; i < CharacterSelectors.Count; ++i)
            {
                CharacterSelectorWidget selector = CharacterSelectors[i];
                if (null != selector)
                {
                    selector.Destroy();
                    CharacterSelectors[i] = null;
                }
            }

            GC.Collect();
        }

        /// <summary>
        /// While setup is incomplete it only retries Setup. Seat updates and the countdown run only
        /// once setup is complete and no next screen is pending. The base update always runs last.
        /// </summary>
        public override void Update(GameTime time)
        {
            bool bSetupOk = true;

            if (bWaitingForNextScreen)
            {
                bSetupOk = false;
            }
            else if (!bSetupComplete)
            {
                bSetupOk = false;
                if (!ContentStreamer.IsLoading())
                {
                    Setup();
                }
            }

            if (null != LoadingLabel && LoadingLabel.IsVisible)
            {
                if (bSetupComplete && !ContentStreamer.IsLoading())
                {
                    LoadingLabel.SetVisibility(false);
                }
            }

            if( bSetupOk )
            {
                VerifySelectionIntegrity();

                for (int p = 0; p < CharacterSelectors.Count; ++p)
                {
                    CharacterSelectorWidget pCSW = CharacterSelectors[p];
                    bool bSelectorActive = (null != pCSW && pCSW.IsActive());
                    if (bSelectorActive)
                    {
                        pCSW.Update(time);
                    }
                    // Press-button prompts are refreshed only while this screen is the active one;
                    // otherwise the block below hides them all.
                    if (Owner.ActiveScreen == this) 
                    {
                        SetPressStartVisibility(p, Owner.IsUserActive(p) && !bSelectorActive && this.AreMorePlayersAllowed(), !Owner.IsUsingKeyboard(p));
                    }
                }

                UpdateLaunchCountdown((float)time.ElapsedGameTime.TotalSeconds);

                VerifySelectionIntegrity();
            }

            if (Owner.ActiveScreen != this && null != PressStartText)
            {
                for (int i = 0; i < PressStartText.Count; i++)
                {
                    SetPressStartVisibility(i, false, false);
                }
            }

            base.Update(time); //Update all renderables
        }

        /// <summary>
        /// The countdown runs only while at least one seat is active and every active seat is
        /// locked. Any other state resets the timer to full and hides the text.
        /// </summary>
        private void UpdateLaunchCountdown(float deltaTime)
        {
            if (bWaitingForNextScreen)
            {
                return;
            }

            bool bAllSelectorsAreLocked = true;
            int iActiveCharacterSelectors = 0;
            for (int p = 0; p < CharacterSelectors.Count; ++p)
            {
                CharacterSelectorWidget pCSW = CharacterSelectors[p];
                if (null == pCSW || !pCSW.IsActive())
                {
                    continue;
                }

                ++iActiveCharacterSelectors;

                if (!pCSW.IsSelectionLocked())
                {
                    bAllSelectorsAreLocked = false;
                    break;
                }
            }

            // With no active seats there is nothing to launch, so the countdown never starts.
            if (iActiveCharacterSelectors < 1)
            {
                bAllSelectorsAreLocked = false;
            }

            // The frame on which all seats first become locked only arms the countdown and resets
            // the timer; counting starts on the next frame.
            if (!bAllSelectorsAreLocked || !bDoingLaunchCountdown)
            {
                this.bDoingLaunchCountdown = bAllSelectorsAreLocked;
                LaunchCountdownTimer = LaunchCountdownDuration;
                CountdownZeroDisplayTime = 0;
                LaunchCountdownText.SetVisibility(false);
                return;
            }

            LaunchCountdownText.SetVisibility(true);
            LaunchCountdownText.TextBuilder.Clear();
            // Shows the value rounded before this frame's decrement: 5.4 and 4.6 show 5, 4.4 shows
            // 4, and anything below 0.5 shows 0.
            StringHelpers.AppendInt(LaunchCountdownText.TextBuilder, (int)(LaunchCountdownTimer + 0.5f));

            LaunchCountdownTimer = Math.Max(LaunchCountdownTimer - deltaTime, 0);

            // After the timer hits zero, the 0 stays on screen until CountdownZeroDisplayTime
            // passes ControllerButtonGapRelativeSize (0.2 seconds). Any frame with time left
            // resets that hold.
            if (LaunchCountdownTimer <= 0)
            {
                if (CountdownZeroDisplayTime > ControllerButtonGapRelativeSize)
                {
                    PushNextScreen();
                }
                else if (LaunchCountdownTimer < 0.5f)
                {
                    CountdownZeroDisplayTime += deltaTime;
                }
            }
            else
            {
                CountdownZeroDisplayTime = 0;
            }
        }

        /// <summary>
        /// Turns off the countdown and refills the timer, so the next time all seats are locked it
        /// starts again from 5.4.
        /// </summary>
        void CancelLaunchCountdown()
        {
            bDoingLaunchCountdown = false;
            LaunchCountdownText.SetVisibility(false);
            LaunchCountdownTimer = LaunchCountdownDuration;
        }

        /// <summary>
        /// Collects the selections of active seats, blanks inactive seats, turns off seat input,
        /// then sends the selections to the simulation thread and pushes the next screen by
        /// message. It also sets up a metagame and blocks further updates with
        /// bWaitingForNextScreen.
        /// </summary>
        private void PushNextScreen()
        {
            LaunchCountdownText.SetVisibility(false);
            StoreCharacterSelections();
            string[] mySelections = new string[4];
            bool[] bLockedUsers = new bool[4];
            // Copies the first four stored selections so the shared array is not edited when
            // inactive seats are blanked.
            Array.Copy(InversionUserInterface.GetCharacterSelections(), mySelections, 4);
            for (int p = 0; p < mySelections.Length; ++p)
            {
                // A seat counts as a locked user when it is active; the countdown that led here
                // needs every active seat to be locked.
                bLockedUsers[p] = true;
                if (null == CharacterSelectors[p] || !CharacterSelectors[p].IsActive())
                {
                    mySelections[p] = null;
                    bLockedUsers[p] = false;
                }
            }
            // Input is turned off before StoreActivePlayers and the messages are sent.
            SetSelectorsInputEnable(false); //we don't want the inputs going to non-locked charselectors to make them talk (flip files)
            InversionUserInterface.StoreActivePlayers(bLockedUsers);
            
            //send the character selections to the game thread
            GenericMessage pCharSel = new GenericMessage("CharacterSelections", mySelections, EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(pCharSel);

            InversionUserInterface psUI = (InversionUserInterface)Owner;
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            string nextScreenName = InversionGameCode.GetLaunchGameMenuName(gameLaunchParams);

            if (null != nextScreenName)
            {
                UIPushScreenMessage pNextScreenMsg = new UIPushScreenMessage((int)EThreadID.UI, nextScreenName, null);
                ThreadMessageManager.GetManager().SendMessage(pNextScreenMsg);
            }

            // A next screen named LevelPreviewScreen also starts arena selection.
            if (null != nextScreenName && nextScreenName.Contains("LevelPreviewScreen"))
            {
                psUI.BeginSelectingArena();
            }

            // Campaign launches get a CampaignMetagame and random free-play options get a
            // RandomOptionsMetagame. Either one receives each locked seat's character; otherwise
            // the metagame is cleared.
            Metagame selectedMetagame = null;
            if (gameLaunchParams.bCampaign)
            {
                selectedMetagame = new CampaignMetagame(psUI);
            }
            else if (psUI.GetRandomFreePlayOptions() != null)
            {
                selectedMetagame = new RandomOptionsMetagame(psUI);
            }

            if (selectedMetagame != null)
            {
                for (int p = 0; p < CharacterSelectors.Count; ++p)
                {
                    CharacterSelectorWidget pCSW = CharacterSelectors[p];
                    if (null != pCSW && pCSW.IsSelectionLocked())
                    {
                        selectedMetagame.SetPlayerCharacter(p, pCSW.GetSelectedCharacter());
                    }
                }
                psUI.SetMetagame(selectedMetagame);
            }
            else
            {
                psUI.SetMetagame(null);
            }

            bWaitingForNextScreen = true;
        }

        private void SetSelectorsInputEnable(bool bEnable)
        {
            for (int p = 0; p < CharacterSelectors.Count; ++p)
            {
                CharacterSelectorWidget pCSW = CharacterSelectors[p];
                if (null != pCSW)
                {
                    pCSW.SetInputEnable(bEnable);
                }
            }
        }

        /// <summary>
        /// Before setup completes, or while the library scene is not idle, every event is eaten
        /// except PopScreen, which goes to the base handler. After that, the event is routed by the
        /// sending seat's state: inactive, locked, or browsing.
        /// </summary>
        public override bool HandleInputEvent(InputReceiverEvent e)
        {
            InversionUserInterface psUI = (InversionUserInterface)Owner;
            if (!this.bSetupComplete || !psUI.LibraryScene.IsIdle())
            {
                // Returns true without calling the base handler for any event other than
                // PopScreen.
                return (!e.Name.Equals("PopScreen") || base.HandleInputEvent(e));
            }

            VerifySelectionIntegrity();

            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();

            int player = (int)(e.Player);
            CharacterSelectorWidget pCSW = CharacterSelectors[(int)e.Player];

            if (null == pCSW || !pCSW.IsActive())
            {
                if (e.Name.Equals("Activate"))
                {
                    // A seat can join only when clients, gamers and the character database have
                    // arrived and the seat limit allows another player. The widget is created on
                    // first use and reused afterwards.
                    if (null != CharacterDB && null != PlayerClients && null != Gamers && this.AreMorePlayersAllowed())
                    {
                        if (null == pCSW)
                        {
                            AddCharacterSelector(e.Player);
                        }
                        ActivateCharacterSelector(e.Player);
                        StoreCharacterSelections();
                    }
                }
				else if (e.Name.Equals("PopScreen"))
                {
                    // if a player is connected and we hit pop screen
                    // don't pop the screen, but eat the input
                    for (int i = 0; i < CharacterSelectors.Count; ++i)
                    {
                        CharacterSelectorWidget pSelector = CharacterSelectors[i];

                        if (pSelector != null && pSelector.IsActive())
                        {
                            // PopScreen from an inactive seat is eaten while any seat is active,
                            // so the screen cannot be left with players still choosing.
                            return true;
                        }
                    }

                    return base.HandleInputEvent(e);
                }
                // Any other event from an inactive seat is eaten.
                return true;
            }

            if( bDoingLaunchCountdown )
            {
                // During the countdown, Unpause or the start button takes a second off the timer,
                // with zero as the floor. The event then continues to the locked-seat handling,
                // which eats it.
                bool bParticipatorySkip = e.Name.Equals("Unpause") || (e.InstigatingButton == StartButtonCode);
                if (bParticipatorySkip && LaunchCountdownTimer > 0)
                {
                    LaunchCountdownTimer = Math.Max(LaunchCountdownTimer - 1, 0); //consume opportunity to skip countdown and *not* back out of
                    //the character selector widget.
                }
            }

            if (pCSW.IsSelectionLocked())
            {
                if (e.Name.Equals("PopScreen"))
                {
                    Player pPlayer = pCSW.PlaygroundSim.Players[pCSW.PlayerIndex];
                    // A locked seat backs out on PopScreen only if the button came from a
                    // controller or the fighter's current input state does not use it. Keyboard
                    // keys used for playing in the playground therefore do not unlock the seat.
                    if (PlayerInputState.IsControllerInput(e.InstigatingButton) ||
                        !pPlayer.Fighter.Controller.CurrentStateUsesButton(e.InstigatingButton))
                    {
                        pCSW.UnlockSelection();
                        UpdateTeamText();
                        CancelLaunchCountdown();
                        return true;
                    }
                }
                // Every other event from a locked seat is eaten; the playground fighter reads its
                // own input.
                return true;
            }

            if (e.Name.Equals("PopScreen"))
            {
                // PopScreen while browsing makes the seat leave entirely.
                DeactivateCharacterSelector(e.Player);
                return true;
            }
            else if (e.Name.Equals("Activate"))
            {
                //check if character is unlocked
                if (IsCharacterUnlocked(pCSW.GetSelectedCharacter()))
                {
                    // Activate locks in the character only if it is unlocked; otherwise the press
                    // does nothing.
                    pCSW.LockSelection();
                    StoreCharacterSelections();
                    UpdateTeamText();
                }
                return true;
            }
            else if (e.Name.Equals("NextValue"))
            {
                SelectNextCharacter(pCSW, 1);
                return true;
            }
            else if (e.Name.Equals("PreviousValue"))
            {
                SelectNextCharacter(pCSW, -1);
                return true;
            }
            else if (e.Name.Equals("SelectNext"))
            {
                SelectNextCharacterAlternate(pCSW, 1);
                return true;
            }
            else if (e.Name.Equals("SelectPrevious"))
            {
                SelectNextCharacterAlternate(pCSW, -1);
                return true;
            }
            else if (e.Name.Equals("ScreenSpecialAction"))
            {
                if (!gameLaunchParams.bCampaign)
                {
                    // Team swapping is ignored in campaign, and TrySwapTeam also ignores it in
                    // non-team game types.
                    TrySwapTeam(player);
                }
                return true;
            }

            return base.HandleInputEvent(e);
        }

        private void SelectNextCharacter(CharacterSelectorWidget selector, int direction)
        {
            // Moves to the neighbouring slot with wrap-around: with 6 slots, slot 0 and direction
            // -1 give (0 - 1 + 6) % 6 = 5. The predicate may move the choice further to the next
            // allowed character. The matching arrow animates and the selection is stored.
            Logger.Assert(Math.Abs(direction) == 1, "tried to change character index by a invalid increment");
            //direction is 1 or -1
            int iCharacterSlot = (this.CharacterDB.FindSlot(selector.ChosenCharacterList) + direction + CharacterDB.PlayableCharacters.Count) % CharacterDB.PlayableCharacters.Count;
            CharacterSelection newSelection = CharacterDB.ChooseNextAvailableCharacter(selector.SelectionPredicate, iCharacterSlot,
                selector.ChosenCharacterIndex, direction, 1);
            selector.SetSelection(newSelection, IsCharacterUnlocked(newSelection));

            if (direction >= 0)
            {
                selector.RightArrow.StartAnimation();
            }
            else
            {
                selector.LeftArrow.StartAnimation();
            }

            StoreCharacterSelections();
        }

        /// <summary>
        /// Cycles alternates within the current slot with wrap-around: with 3 alternates, index 2
        /// and direction +1 give 0. The predicate then picks the next allowed alternate, and the
        /// result is stored.
        /// </summary>
        private void SelectNextCharacterAlternate(CharacterSelectorWidget selector, int direction)
        {
            Logger.Assert(Math.Abs(direction) == 1, "tried to change character alternate color index by a invalid increment");
            int iCharacterSlot = CharacterDB.FindSlot(selector.ChosenCharacterList);
            int numAlternates = CharacterDB.PlayableCharacters[iCharacterSlot].Count;
            int proposedAlternateIndex = (selector.ChosenCharacterIndex + direction + numAlternates) % numAlternates;
            CharacterSelection newSelection = CharacterDB.ChooseNextAvailableCharacter(selector.SelectionPredicate, iCharacterSlot, 
                proposedAlternateIndex, direction, direction);
            selector.SetSelection(newSelection, IsCharacterUnlocked(newSelection));

            // A positive direction animates the down arrow, a negative one the up arrow.
            if (direction > 0)
            {
                selector.DownArrow.StartAnimation();
            }
            else
            {
                selector.UpArrow.StartAnimation();
            }

            StoreCharacterSelections();
        }

        /// <summary>
        /// Puts all four seats on team 0 and switches to deathmatch, then rechecks every seat's
        /// choice against its new predicate.
        /// </summary>
        private void ChangeToFreeForAllCampaign()
        {
            int[] playerTeams = new int[4];
            UIUtilityFunctions.SetPlayerTeams(playerTeams);
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            gameLaunchParams.GameType = EGameType.Deathmatch;
            
            UpdateSelectionPredicates();
        }

        /// <summary>
        /// Switches to team deathmatch with all four seats on team 0 and keeps campaign mode on,
        /// then rechecks every seat's choice.
        /// </summary>
        private void ChangeToTeamCampaign()
        {
            UIUtilityFunctions.SetGameTypeToTeamDeathmatch(this, PlayerIndex.One);
            int[] playerTeams = new int[4];
            UIUtilityFunctions.SetPlayerTeams(playerTeams);
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            gameLaunchParams.bCampaign = true;

            UpdateSelectionPredicates();
        }

        /// <summary>
        /// Rebuilds each seat's predicate from the current game type's factory, using the seat
        /// index and its team. FixCharacterSelections then replaces any choice the new predicate
        /// rejects.
        /// </summary>
        private void UpdateSelectionPredicates()
        {
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            int[] playerTeams = UIUtilityFunctions.GetPlayerTeams();
            for (int p = 0; p < CharacterSelectors.Count; ++p)
            {
                CharacterSelectorWidget pCSW = CharacterSelectors[p];
                if (null != pCSW)
                {
                    pCSW.SelectionPredicate = InversionGameCode.CharacterSelectionPredicates[gameLaunchParams.GameType].Invoke(p, playerTeams[p]);
                }
            }
            FixCharacterSelections();
        }

        private void FixCharacterSelections()
        {
            for (int p = 0; p < CharacterSelectors.Count; ++p)
            {
                FixCharacterSelection(p);
            }
        }
		
        /// <summary>
        /// Inactive seats are skipped. An active seat whose character the predicate rejects is
        /// moved to the first allowed choice, searching from alternate 0 of the same slot, and the
        /// database records the new choice.
        /// </summary>
        private void FixCharacterSelection(int p)
        {
            CharacterSelectorWidget pCSW = CharacterSelectors[p];
            if (null == pCSW || !pCSW.IsActive())
            {
                return;
            }

            CharacterSelection selCharSel = CharacterDB.FindCharacterDefinition(pCSW.GetSelectedCharacter().AssetPath);
            
            //check if selection satisfies constraints on newly set team

            if (!pCSW.SelectionPredicate.IsAllowed(CharacterDB, selCharSel))
            {
                CharacterSelection newCharacterSelection = CharacterDB.ChooseNextAvailableCharacter(pCSW.SelectionPredicate, selCharSel.Slot, 0, 1, 1);
                CharacterDB.SetChosenCharacter(p, newCharacterSelection.CharDef);
                pCSW.SetSelection(newCharacterSelection, IsCharacterUnlocked(newCharacterSelection));
            }
        }

        /// <summary>
        /// Outside campaign, four seats may join. In campaign the limit is 4 while at most one seat
        /// is active and 2 once two are active, so AreMorePlayersAllowed turns false at two
        /// campaign players.
        /// </summary>
        private int GetMaxAllowedSelectorCount()
        {
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            if (!gameLaunchParams.bCampaign)
            {
                return 4;
            }

            int activeSelectorCount = GetActiveCharacterSelectorCount();
            if (activeSelectorCount > 1)
            {
                return 2;
            }
            return 4;
        }

        private int GetActiveCharacterSelectorCount()
        {
            int activeSelectors = 0;
            for (int p = 0; p < CharacterSelectors.Count; ++p)
            {
                CharacterSelectorWidget pCSW = CharacterSelectors[p];
                if (null != pCSW && pCSW.IsActive())
                {
                    ++activeSelectors;
                }
            }

            return activeSelectors;
        }

        /// <summary>
        /// In campaign, a second seat joining switches the game to team campaign. Campaign and
        /// random free play preload score puck assets. The seat is then activated, its choice is
        /// checked against its predicate, and the mutator icon texture is queued for loading.
        /// </summary>
        private void ActivateCharacterSelector(PlayerIndex player)
        {
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            int numActiveSelectors = GetActiveCharacterSelectorCount();
            if (gameLaunchParams.bCampaign && numActiveSelectors >= 1)
            {
                ChangeToTeamCampaign();
            }

            InversionUserInterface psUI = (InversionUserInterface)Owner;
            if (gameLaunchParams.bCampaign || psUI.GetRandomFreePlayOptions() != null)
            {
                InversionGameCode.LoadScorePuckAssets();
            }

            int p = (int)player;
            CharacterSelectors[p].Activate();
            FixCharacterSelections();
            SetPressStartVisibility(p, false, !Owner.IsUsingKeyboard(p));
            UpdateTeamText();

            ContentStreamer.LoadContent("UI/MutatorIcons", EContentType.Texture, 0);
        }

        /// <summary>
        /// Deactivates the seat and releases its chosen character asset. A campaign with fewer than
        /// two seats left drops back to free-for-all. The seat's prompt and the team labels are
        /// refreshed, and any countdown is cancelled.
        /// </summary>
        private void DeactivateCharacterSelector(PlayerIndex player)
        {
            int p = (int)player;
            CharacterSelectors[p].Deactivate();
            StoreCharacterSelections();

            AssetReference<CharacterDefinition> charRef = CharacterDB.ChosenCharacters[(int)player];
            if (null != charRef)
            {
                charRef.Asset = null; //don't leak this character in this world if somebody leaves
            }

            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            if (gameLaunchParams.bCampaign)
            {
                int activeSelectorCount = GetActiveCharacterSelectorCount();
                if (activeSelectorCount < 2)
                {
                    ChangeToFreeForAllCampaign();
                }
            }

            SetPressStartVisibility(p, Owner.IsUserActive((int)player) && this.AreMorePlayersAllowed(),
                !Owner.IsUsingKeyboard((int)player));
            UpdateTeamText();
            CancelLaunchCountdown();
        }
        
        /// <summary>
        /// Reports whether a seat is active and still browsing; out-of-range seats and null entries
        /// give false. Team-change icons use it.
        /// </summary>
        private bool IsSelectorActiveAndUnlocked(int player)
        {
            if (player >= this.CharacterSelectors.Count)
            {
                return false;
            }
            CharacterSelectorWidget widget = this.CharacterSelectors[player];
            if (null == widget)
            {
                return false;
            }

            return widget.IsActive() && !widget.IsSelectionLocked();
        }

        /// <summary>
        /// Builds a seat from scratch. Its team is resolved first, because the team-limited result
        /// feeds the predicate. The selection sim gets an empty arena and its own camera. The
        /// playground sim gets a copy of the shared playground arena. Both blitters start hidden,
        /// and the initial character is chosen last.
        /// </summary>
        private void AddCharacterSelector(PlayerIndex player)
        {
            InversionUserInterface psUI = (InversionUserInterface)Owner;
            int iPlayer = (int)player;
            int[] playerTeams = UIUtilityFunctions.GetPlayerTeams();
            int desiredTeam = playerTeams[(int)player];
            // TrySetTeam may move the seat to the other team, so the teams are read again before
            // the predicate is built.
            TrySetTeam(iPlayer, desiredTeam);

            playerTeams = UIUtilityFunctions.GetPlayerTeams();
            int team = playerTeams[(int)player];

            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();

            //setup the selection predicate to the default options at this time.
            CharacterSelectionPredicate predicate = InversionGameCode.CharacterSelectionPredicates[gameLaunchParams.GameType].Invoke(iPlayer, team);

            CharacterSelectors[iPlayer] = new CharacterSelectorWidget(this, iPlayer, PlayerClients[iPlayer], Gamers[iPlayer], predicate,
                new Inversion2DGameSimulation(3, null, new InversionGameReplaySystem(EReplayMode.Record), playerTeams, "CharacterSelectorSim"),
                new Inversion2DGameSimulation(3, Path.GetFileNameWithoutExtension(PlaygroundFilename), new InversionGameReplaySystem(EReplayMode.Record), playerTeams, "PlaygroundSim"),
                PlaygroundGameLaunchParameters);

            InputStateMachineArchetype customControls = null;
            if (null != psUI.CustomControls)
            {
                // When the UI has custom controls, the playground sim gets an input archetype
                // built from them on the PlayerFighterController archetype; otherwise it gets
                // null.
                customControls = InversionGame.CreateStateMachineArchetypeForCustomControls(InputStateMachine.GetArchetype("PlayerFighterController"), psUI.CustomControls);
            }
            CharacterSelectors[iPlayer].PlaygroundSim.CustomControls = customControls;

            Scene pCharacterSelectionScene = CharacterSelectors[iPlayer].SelectionSim.GameScene;
            // The selection scene gets an empty arena with no dust particles, and its level name
            // text is removed.
            Arena arena = new Arena((short)-1, pCharacterSelectionScene);
            arena.Properties.DustParticleCount = 0; // don't allow particles in the arena because they're in-world and will remain when the level changes
            CharacterSelectors[iPlayer].SelectionSim.SetArena(arena, "none");
            CharacterSelectors[iPlayer].SelectionSim.GetArena().DestroyLevelNameText();

            //setup a selection-preview-related scene & renderables

            //create the camera & scene
            var pGD = GraphicsResourceManager<Texture2D>.Device;
            int iScreenWidth = (int)(pGD.Viewport.Width * 0.5f);
            int iScreenHeight = (int)(pGD.Viewport.Height * 0.5f);
            const int SelectionCameraOrderingOffset = 3;
            // The camera covers half the viewport in each dimension. Its ordering is player * 3 +
            // 2, giving 2, 5, 8 and 11 for seats 0 to 3.
            CameraControlProxy cameraControlProxy = new CameraControlProxy(pGD, pCharacterSelectionScene.Name, iPlayer * SelectionCameraOrderingOffset + 2, iScreenWidth, iScreenHeight, true, RenderCamera.ERenderPass.Regular, 1);
            LibraryScene pLibraryScene = ((InversionUserInterface)this.Owner).LibraryScene;
            if (pLibraryScene.IsVisible())
            {
                // Forced clearing is turned on only while the library scene is visible.
                cameraControlProxy.Data.bForceClear = true;
            }

            CharacterSelectors.Data[iPlayer].SelectionSim.GameScene.AddCamera((cameraControlProxy));

            // Each seat plays in its own copy of the shared playground arena. InitCommon must
            // already have loaded Playground.
            Arena duplicatedArena = (Arena)Duplicator.Duplicate(Playground, true, false);
            
            duplicatedArena.Filename = null; //make sure we don't duplicate level guts again when adding this to the world.
            CharacterSelectors[iPlayer].PlaygroundSim.SetArena(duplicatedArena, PlaygroundFilename);
            duplicatedArena.PostLoad();
            duplicatedArena.DestroyLevelNameText();
            Inversion2DGameSimulation playgroundSim = CharacterSelectors[iPlayer].PlaygroundSim;
            Scene playgroundScene = playgroundSim.GameScene;
            // Seat 0's playground scene gets -1001 and its HUD -1000; seat 1 gets -1003 and -1002.
            // Each HUD is one above its scene, and the pairs step down by 2 per seat.
            playgroundScene.SortIndex = -1001 - (2 * iPlayer);
            playgroundSim.TheWorld.TheGameType.HUDScene.SortIndex = -1000 - (2 * iPlayer);
            UISpriteLabelDesc selectionBlitterDesc = new UISpriteLabelDesc();
            selectionBlitterDesc.Name = "CharacterSelectionBlitter";
            // The blitter is placed in the seat's quadrant, and left-column seats are nudged 0.01
            // further left.
            selectionBlitterDesc.Location = new Vector2(0.25f + 0.5f * (iPlayer % 2), 0.25f + 0.5f * (iPlayer / 2));
            if (iPlayer % 2 == 0)
            {
                selectionBlitterDesc.Location.X -= 0.01f;
            }
            selectionBlitterDesc.Width = 0.49f;
            selectionBlitterDesc.Height = 0;
            selectionBlitterDesc.SelectedColor = Color.White;
            selectionBlitterDesc.UnselectedColor = Color.White;
            // The blitter's texture is the selection camera's main render target, which exists now
            // because the camera was just added.
            selectionBlitterDesc.SetTextureName(pCharacterSelectionScene.GetCameraControlProxy(0).MainRenderTarget.Parameters.Name);
            selectionBlitterDesc.bRenderTargetTexture = true;
            selectionBlitterDesc.Effect = "SpriteBatcher.fx";
            selectionBlitterDesc.Technique = "OpaqueTechnique";
            selectionBlitterDesc.Hide = true;

            CharacterSelectors.Data[iPlayer].SelectionBlitter = new UISpriteLabel(selectionBlitterDesc, this);
            AddItem(CharacterSelectors.Data[iPlayer].SelectionBlitter);
            // The selection blitter is revealed on the third Update call after activation.
            const int FrameDelay = 3;
            CharacterSelectors.Data[iPlayer].SelectionBlitterEnqueuedFrameDelay = FrameDelay;


            UISpriteLabelDesc playgroundBlitterDesc = new UISpriteLabelDesc();
            playgroundBlitterDesc.Name = "PlaygroundBlitter";
            playgroundBlitterDesc.Location = new Vector2(0.25f + 0.5f * (iPlayer % 2), 0.25f + 0.5f * (iPlayer / 2));
            playgroundBlitterDesc.Width = 0.49f;
            playgroundBlitterDesc.Height = 0;
            playgroundBlitterDesc.SelectedColor = Color.White;
            playgroundBlitterDesc.UnselectedColor = Color.White;
            playgroundBlitterDesc.bRenderTargetTexture = true;
            playgroundBlitterDesc.Effect = "SpriteBatcher.fx";
            playgroundBlitterDesc.Technique = "OpaqueTechnique";
            playgroundBlitterDesc.Hide = true;

            // The playground blitter starts hidden and without a texture until LockSelection binds
            // the playground camera's target.
            CharacterSelectors.Data[iPlayer].PlaygroundBlitter = new UISpriteLabel(playgroundBlitterDesc, this);
            AddItem(CharacterSelectors.Data[iPlayer].PlaygroundBlitter);
            CharacterSelectors.Data[iPlayer].PlaygroundBlitter.SetVisibility(false);

            InitPlayerCharacterSelection(iPlayer);
        }

        /// <summary>
        /// Sandbox options for the playground: one scissor at most and to start, infinite grenades,
        /// scissors stick to walls. Score and time limits are int.MaxValue so neither limit comes
        /// into play.
        /// </summary>
        private void SetPlaygroundLaunchParams()
        {
            PlaygroundGameLaunchParameters = new GameLaunchParameters();
            PlaygroundGameLaunchParameters.GameOptions.MaxScissorsCount = EWeaponAmmoCount.One;
            PlaygroundGameLaunchParameters.GameOptions.StartingScissorsCount = EWeaponAmmoCount.One;
            PlaygroundGameLaunchParameters.GameOptions.StartingGrenadeCount = EWeaponAmmoCount.Infinite;
            PlaygroundGameLaunchParameters.GameOptions.ScissorsStickToWalls = EYesNo.Yes;
            PlaygroundGameLaunchParameters.GameOptions.ScoreLimit = int.MaxValue;
            PlaygroundGameLaunchParameters.GameOptions.TimeLimit = int.MaxValue;
        }

        /// <summary>
        /// Receives the data that Setup requested from the other thread: clients, gamers, the
        /// playable character list, the unlocked list and teams. Handled messages return true,
        /// except the character list. Anything else goes to the base handler.
        /// </summary>
        public override bool ReceiveMessage(ThreadMessage msg)
        {
            switch (msg.MessageType)
            {
                case (int)MSG.EThreadMessageClassID.Generic:
                    GenericMessage pCharSelMsg = (GenericMessage)msg;
                    if (pCharSelMsg.MessageName.Equals("PlayerClients"))
                    {
                        PlayerClients = (DynamicArray<NetworkClient>)pCharSelMsg.Payload;
                        return true;
                    }
                    else if (pCharSelMsg.MessageName.Equals("Gamers"))
                    {
                        Gamers = (DynamicArray<NetworkGamer>)pCharSelMsg.Payload;
                        return true;
                    }
                    else if (pCharSelMsg.MessageName.Equals("PlayableCharacterList"))
                    {
                        // A new character list replaces the whole database, stores the list in the
                        // UI, stores the current selections, and builds the screen text.
                        CharacterDB = new CharacterSelectionDatabase();
                        DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> playableCharacters = (DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>>)pCharSelMsg.Payload;
                        SetPlayableCharacters(playableCharacters);
                        InversionUserInterface.SetPlayableCharacters(playableCharacters);
                        StoreCharacterSelections();
                        CreateScreenText();
                        return false; //don't propagate this message to the other screens
                    }
                    else if (pCharSelMsg.MessageName.Equals("UnlockedCharactersList"))
                    {
                        string[] unlockedCharacters = (string[])pCharSelMsg.Payload;
                        SetUnlockedCharacters(unlockedCharacters);
                        InversionUserInterface.SetUnlockedCharacters(unlockedCharacters);
                        return true;
                    }
                    else if (pCharSelMsg.MessageName.Equals("PlayerTeams"))
                    {
                        UpdateTeams((int[])pCharSelMsg.Payload);
                        return true;
                    }
                    break;
                default:
                    break;
            }

            return base.ReceiveMessage(msg);
        }

        /// <summary>
        /// A fresh chosen-character list with capacity 4 replaces any earlier choices.
        /// </summary>
        private void SetPlayableCharacters(DynamicArray<DynamicArray<AssetReference<CharacterDefinition>>> playableChars)
        {
            CharacterDB.PlayableCharacters = playableChars;
            CharacterDB.ChosenCharacters = new DynamicArray<AssetReference<CharacterDefinition>>(4);
        }

        private void SetUnlockedCharacters(string[] unlockedCharacters)
        {
            UnlockedCharacters = unlockedCharacters;
        }

        /// <summary>
        /// Checks the character against the unlocked list from the most recent
        /// UnlockedCharactersList message.
        /// </summary>
        private bool IsCharacterUnlocked(CharacterDefinition charDef)
        {
            return InversionUserInterface.IsCharacterUnlocked(charDef, UnlockedCharacters);
        }

        private bool IsCharacterUnlocked(CharacterSelection charSel)
        {
            return IsCharacterUnlocked(charSel.CharDef);
        }

        private bool HaveCharacterSelectorsBeenInitialized()
        {
            return !(null == CharacterSelectors[0].ChosenCharacterList);
        }

        /// <summary>
        /// Starts from the seat's previously stored selection when there is one, otherwise from the
        /// first allowed character in a starting slot. A stored choice the predicate rejects is
        /// moved to the next allowed one.
        /// </summary>
        private void InitPlayerCharacterSelection(int playerIndex)
        {
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();

            // if campaign, always use the "blue team" character, which corresponds to "even player index" here
            bool bShouldUseCampaignChar = gameLaunchParams.bCampaign 
                && CharacterDB.PlayableCharacters.Count > playerIndex 
                && !IsCharacterUnlocked(CharacterDB.PlayableCharacters[playerIndex][0].Asset);
            // In campaign, when the first alternate in the slot matching the seat index is locked,
            // the lookup seat becomes playerIndex % 2, so seat 3 reads seat 1's entry and slot.
            int characterPlayerIndex = bShouldUseCampaignChar ? playerIndex % 2 : playerIndex;

            string[] selectionInformation = InversionUserInterface.GetCharacterSelections();
            CharacterSelectionPredicate predicate = CharacterSelectors[playerIndex].SelectionPredicate;

            // start out with "no character"
            CharacterSelection initialSelection = default(CharacterSelection);
            // Only a seat that has a stored entry of its own tries to reuse a stored selection,
            // and it reads that selection from the lookup seat.
            if (selectionInformation[playerIndex] != null)
            {
                // but try to get the player's chosen character given our predicate
                initialSelection = CharacterDB.FindCharacterDefinition(selectionInformation[characterPlayerIndex]);
            }

            // if we failed to find a character, find the first available slot
            if (initialSelection.CharDef == null)
            {
                // Searches from the lookup seat's slot number at alternate 0, moving forward.
                initialSelection = CharacterDB.ChooseNextAvailableCharacter(predicate, characterPlayerIndex, 0, 1, 1);
            }
            else if (!predicate.IsAllowed(CharacterDB, initialSelection))
            {
                initialSelection = CharacterDB.ChooseNextAvailableCharacter(predicate, initialSelection.Slot, initialSelection.AlternateIndex, 1, 1);
            }
            CharacterSelectors[playerIndex].SetSelection(initialSelection, IsCharacterUnlocked(initialSelection));
        }

        /// <summary>
        /// Active seats overwrite their stored selection with the current asset path and record the
        /// choice in the database. Inactive seats keep whatever was stored before.
        /// </summary>
        private void StoreCharacterSelections()
        {
            string[] lastSelections = InversionUserInterface.GetCharacterSelections();
            for (int i = 0; i < lastSelections.Length; ++i)
            {
                CharacterSelectorWidget pCSW = CharacterSelectors[i];
                if (null != pCSW && pCSW.IsActive())
                {
                    lastSelections[i] = pCSW.GetSelectedCharacter().AssetPath;
                    CharacterDB.SetChosenCharacter(i, (CharacterDefinition)pCSW.ChosenCharacterList[pCSW.ChosenCharacterIndex]);
                }
            }

            InversionUserInterface.StoreCharacterSelections(lastSelections);
            VerifySelectionIntegrity();
        }

        private void VerifySelectionIntegrity()
        {
            if (null == CharacterDB)
            {
                return;
            }
            string[] lastSelections = InversionUserInterface.GetCharacterSelections();
            for (int i = 0; i < lastSelections.Length; ++i)
            {
                if (null != CharacterDB.GetChosenCharacter(i))
                {
                    string s = CharacterDB.ChosenCharacters[i].GetAssetPath();
                }
            }
        }

        /// <summary>
        /// True while the active seat count is below GetMaxAllowedSelectorCount.
        /// </summary>
        private bool AreMorePlayersAllowed()
        {
            int maxSelectors = GetMaxAllowedSelectorCount();
            int activeSelectors = GetActiveCharacterSelectorCount();
            return activeSelectors < maxSelectors;
        }

        /// <summary>
        /// A newly signed-in user sees the prompt unless the seat is already active or the seat
        /// limit has been reached.
        /// </summary>
        public override void OnUserAdded(GameWork.LocalUser user)
        {
            base.OnUserAdded(user);
            int player = (int)user.GetGamer().PlayerIndex;

            CharacterSelectorWidget pCSW = CharacterSelectors[player];
            SetPressStartVisibility(player, (null == pCSW || !pCSW.IsActive()) && AreMorePlayersAllowed(), !Owner.IsUsingKeyboard(player));
        }

        /// <summary>
        /// A removed user's seat, if it exists, is deactivated, and its prompt is then hidden.
        /// </summary>
        public override void OnUserRemoved(GameWork.LocalUser user)
        {
            base.OnUserRemoved(user);
            int player = (int)user.GetGamer().PlayerIndex;
            if (player < this.CharacterSelectors.Count)
            {
                CharacterSelectorWidget pCSW = CharacterSelectors[player];
                if (null != pCSW)
                {
                    DeactivateCharacterSelector((PlayerIndex)player);
                }
            }
            SetPressStartVisibility(player, false, !Owner.IsUsingKeyboard(player));
        }

        private bool IsTeamGameType()
        {
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            return GameLaunchParameters.IsTeamGameType(gameLaunchParams.GameType);
        }

        /// <summary>
        /// Teams are 0 and 1, so (team + 1) % 2 flips them. Only team game types allow a swap.
        /// </summary>
        private void TrySwapTeam(int playerIndex)
        {
            if (!IsTeamGameType())
            {
                return;
            }

            // Works on a copy so the shared team array keeps its old values until UpdateTeams has
            // compared against them.
            int[] playerTeams = (int[])Duplicator.DuplicateArray(UIUtilityFunctions.GetPlayerTeams(), false);

            int desiredTeam = (playerTeams[playerIndex] + 1) % 2;

            TrySetTeam(playerIndex, desiredTeam);
        }

        private void TrySetTeam(int playerIndex, int desiredTeam)
        {
            int[] playerTeams = (int[])Duplicator.DuplicateArray(UIUtilityFunctions.GetPlayerTeams(), false);

            // Counts the other active seats already on the desired team. When three of them are
            // there, the seat is put on the other team instead. TrySetTeam then applies the teams
            // through UpdateTeams.
            int teamCount = 0;
            for (int i = 0; i < playerTeams.Length; ++i)
            {
                if (i == playerIndex || playerTeams[i] != desiredTeam) { continue; }
                CharacterSelectorWidget csw = CharacterSelectors[i];
                if (null != csw && csw.IsActive())
                {
                    ++teamCount;
                }
            }

            // too many players on the team
            if (teamCount >= 3)
            {
                playerTeams[playerIndex] = (desiredTeam + 1) % 2;
            }
            else
            {
                playerTeams[playerIndex] = desiredTeam;
            }

            UpdateTeams(playerTeams);
            UpdateTeamText();
        }

        private void UpdateTeamText()
        {
            if (null == LeftTeamText)
            {
                return;
            }

            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            bool bGameTypeUsesTeams = GameLaunchParameters.IsTeamGameType(gameLaunchParams.GameType);

            int[] playerTeams = UIUtilityFunctions.GetPlayerTeams();

            // Seats 0 and 2 form the left column and seats 1 and 3 the right. A column whose two
            // seats share a team shows one column label; a split column shows a label per seat.
            bool bLeftTeam = (playerTeams[0] == playerTeams[2]);
            bool bRightTeam = (playerTeams[1] == playerTeams[3]);

            LeftTeamText.SetVisibility(bGameTypeUsesTeams && bLeftTeam);
            RightTeamText.SetVisibility(bGameTypeUsesTeams && bRightTeam);

            PlayerTeamText[0].SetVisibility(bGameTypeUsesTeams && !bLeftTeam);
            PlayerTeamText[1].SetVisibility(bGameTypeUsesTeams && !bRightTeam);
            PlayerTeamText[2].SetVisibility(bGameTypeUsesTeams && !bLeftTeam);
            PlayerTeamText[3].SetVisibility(bGameTypeUsesTeams && !bRightTeam);

            if (bLeftTeam)
            {
                SetTeamTextAndColor(LeftTeamText, playerTeams[0]);
            }
            if (bRightTeam)
            {
                SetTeamTextAndColor(RightTeamText, playerTeams[1]);
            }

            // hacky, we are just using the buttons to determine width for the LeftTeamText. Ideally, 
            //this should have its own position & size concepts and computations instead of hacking that stuff out of buttons
            Vector2 dashPos = LeftTeamText.GetPosition() + new Vector2(LeftTeamText.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected).X * 0.5f, 0)
                + TeamChangeIcons[0].GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected) * new Vector2(0.65f, 0.3f);
            // The icon sits to the right of the column label: half the label's width, plus 0.65 of
            // the icon's width, and 0.3 of the icon's height down.
            TeamChangeIcons[0].SetPosition(dashPos);

            dashPos = RightTeamText.GetPosition() + new Vector2(RightTeamText.GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceSelected).X * 0.5f, 0)
                + TeamChangeIcons[1].GetSizeOnScreen(UIRenderableItem.ESelectionForce.ForceUnselected) * new Vector2(0.65f, 0.3f);
            TeamChangeIcons[1].SetPosition(dashPos);

            // Team-change icons appear only in non-campaign team games, and only for a column with
            // at least one seat active and still browsing.
            TeamChangeIcons[0].SetVisibility(bGameTypeUsesTeams && !gameLaunchParams.bCampaign && (IsSelectorActiveAndUnlocked(0) || IsSelectorActiveAndUnlocked(2)));
            TeamChangeIcons[1].SetVisibility(bGameTypeUsesTeams && !gameLaunchParams.bCampaign && (IsSelectorActiveAndUnlocked(1) || IsSelectorActiveAndUnlocked(3)));

            for (int i = 0; i < PlayerTeamText.Length; ++i)
            {
                UITextLabel textLabel = PlayerTeamText[i];
                SetTeamTextAndColor(textLabel, playerTeams[i]);

                Vector2 labelLoc = new Vector2(0.25f + 0.5f * (i % 2), 0.5f);
                // Seats 0 and 1 are right-justified and seats 2 and 3 left-justified. Seats 0 and
                // 2 share the point (0.25, 0.5) and end up on either side of it; seats 1 and 3 do
                // the same at (0.75, 0.5).
                bool bLeftSide = (0 == (i / 2));
                if (bLeftSide)
                {
                    textLabel.Proxy.Justification = EImageAlignment.TopRight;
                }
                else
                {
                    textLabel.Proxy.Justification = EImageAlignment.TopLeft;
                }

                textLabel.SetPosition(labelLoc);
            }

            if (null != PressStartText)
            {
                for (int i = 0; i < PressStartText.Count; ++i)
                {
                    SetPressStartTextColor(i, (bGameTypeUsesTeams && (playerTeams[i] == (int)EFighterTeam.Red)) ? EFighterTeam.Red : EFighterTeam.Blue);
                }
            }
        }

        /// <summary>
        /// Team 0 is the blue team; any other value shows the red name and colour.
        /// </summary>
        private void SetTeamTextAndColor(UITextLabel label, int team)
        {
            if (team == 0)
            {
                label.Text = BlueTeamName;
                label.SelectedColor = label.UnselectedColor = BlueTeamTextColor;
            }
            else
            {
                label.Text = RedTeamName;
                label.SelectedColor = label.UnselectedColor = RedTeamTextColor;
            }
        }

        /// <summary>
        /// Gives the new teams to both sims of each active seat. A seat whose team changed is
        /// unlocked and gets a new predicate, then the first allowed choice from its stored slot.
        /// The shared team array is written last, because the comparison reads the old values.
        /// </summary>
        private void UpdateTeams(int[] teams)
        {
            if (null == CharacterSelectors)
            {
                return;
            }
            GameLaunchParameters gameLaunchParams = InversionUserInterface.GetGameLaunchParameters();
            int[] playerTeams = UIUtilityFunctions.GetPlayerTeams();
            for (int p = 0; p < CharacterSelectors.Count; ++p)
            {
                CharacterSelectorWidget pCSW = CharacterSelectors[p];
                if (null == pCSW || !pCSW.IsActive())
                {
                    continue;
                }

                pCSW.SelectionSim.PlayerTeams = teams;
                pCSW.PlaygroundSim.PlayerTeams = teams;

                if (teams[p] != playerTeams[p])
                {
                    if (pCSW.IsSelectionLocked())
                    {
                        pCSW.UnlockSelection();
                    }
                    pCSW.SelectionPredicate = InversionGameCode.CharacterSelectionPredicates[gameLaunchParams.GameType].Invoke(p, teams[p]);
                    string[] charSelections = InversionUserInterface.GetCharacterSelections();

                    CharacterSelection selCharSel = CharacterDB.FindCharacterDefinition(charSelections[p]);
                    CharacterSelection newCharacterSelection = CharacterDB.ChooseNextAvailableCharacter(pCSW.SelectionPredicate, selCharSel.Slot, 0, 1, 1);
                    pCSW.SetSelection(newCharacterSelection, IsCharacterUnlocked(newCharacterSelection));
                }
            }

            StoreCharacterSelections();

            UIUtilityFunctions.SetPlayerTeams(teams);
        }

        /// <summary>
        /// Loads the playground arena once into its own template scene, runs the pending post-load
        /// steps, and attaches it to a world with no players. AddCharacterSelector duplicates this
        /// arena for each seat.
        /// </summary>
        public static void InitCommon()
        {
            Playground = ArenaSaveLoad.LoadArena(PlaygroundFilename, false);
            Playground.SetScene(new Scene("PlaygroundTemplateScene"));
            DiskSerializer.ProcessObjectsToPostLoad();
            DummyWorld = new GameWorld(new DynamicArray<Player>());
            DummyWorld.SetArena(Playground);
        }

        /// <summary>
        /// Destroys the dummy world and schedules the template scene for destruction, whichever of
        /// them exists.
        /// </summary>
        public static void ShutDownCommon()
        {
            if (null != DummyWorld)
            {
                DummyWorld.Destroy();
            }

            if (null != Playground)
            {
                Playground.GetScene().ScheduleDestruction(true);
            }
        }
    }
}
