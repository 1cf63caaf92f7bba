/*
 * Builds a debug cheats menu and keeps it in sync with the running game. The constructor reads the
 * current settings from the CheatManager singleton and, when there is one, the scene's first
 * camera proxy, and uses them to set each control's starting value. After that, Update reads every
 * control each frame and sends its value as a GenericMessage from the UI thread to the Simulation
 * thread. The one exception is the debug camera type, which is written straight to CheatManager.
 * StaticInit registers ActivateDebugCamera as a UI callback, so it must run before the camera type
 * button can resolve that name.
 */
using System;
using GameWork;
using GameWork.Callbacks;
using GameWork.Graphics;
using GameWork.Input;
using GameWork.Serialization;
using GameWork.Threading;
using GameWork.Threading.Messages;
using GameWork.UI;
using Microsoft.Xna.Framework;
using PlayerIndex = Microsoft.Xna.Framework.PlayerIndex;

namespace Inversion2D.UI
{
    public class UICheatsScreen : UIScreen
    {
        /// <summary>
        /// These controls are kept as fields so that Update can read their current values every
        /// frame. Items added by name or as plain text buttons are not stored here.
        /// </summary>
        private UIMultiValueSelectItem<int> CamTrackButton;
        private UIMultiValueSelectItem<int> CamZoomButton;
        private UIMultiValueSelectItem<int> CamAccelButton;
        private UIEnumSelectorButton CamTypeButton;
        private UIMultiValueSelectItem<string> CamProjectionButton;
        private UIFloatValueSelectButton CamParallaxStrengthButton;
        private UIFloatValueSelectButton GameSpeedButton;
        private UIEnumSelectorButton MeleeAnimationButton;
        private UIEnumSelectorButton InstantMeleeCollisionButton;
        private UIEnumSelectorButton InstantMeleePoseButton;
        private UIFloatValueSelectButton MeleeSwingDurationButton;
        private UIEnumSelectorButton MeleeTrailsButton;
        private UIEnumSelectorButton ShowCollisionButton;

        /// <summary>
        /// Every control is added in this constructor, in the order it appears on the menu. Layout
        /// is computed only once, at the very end.
        /// </summary>
        public UICheatsScreen(UICheatsScreenArchetype arch, UserInterface owner) : base(arch, owner)
        {
            // A single CheatManager instance is fetched here and supplies every starting value
            // below.
            CheatManager CheatManager = CheatManager.GetManager();
            // This may be null; every use of GameCamera below checks for null and falls back to a
            // default.
            CameraControlProxy GameCamera = GetGameCamera();

            // The third argument is the callback name passed to each button; no control is stored
            // for these three.
            AddTextButton("Infinite Ammo", null, "ToggleInfiniteAmmo");
            AddTextButton("Toggle Major Timings", null, "ToggleMajorTimingsVisualization");
            AddTextButton("Toggle Frame Timings", null, "ToggleFrameTimingVisualization");

            // The enum type defines the button's choices. The button is seeded with the current
            // type cast to int, and Update casts the value back.
            Type CameraTypeEnumClass = typeof(CheatManager.EDebugCameraType);
            CamTypeButton = AddEnumButton(CameraTypeEnumClass, null, "ActivateDebugCamera");
            CamTypeButton.SetValue((int)CheatManager.GetDebugCameraType());

            // Index 0 is orthographic and index 1 is perspective; the initial selection below
            // depends on this order.
            CamProjectionButton = (UIMultiValueSelectItem<string>)new UIMultiValueSelectDesc<string>
            {
                Name = "Camera Projection",
                Items = new string[]
                {
                    "Orthographic Camera",
                    "Perspective Camera"
                }
            }.CreateItem(this);
            // The item is added to the screen before its index is set.
            AddItem(CamProjectionButton);
            // With no game camera this falls back to perspective, index 1.
            CamProjectionButton.SetCurrentIndex(GameCamera != null && GameCamera.Data.bOrthoProjection ? 0 : 1);

            // With no game camera the slider starts at 1.0. The range is 0 to 2 in steps of 0.05,
            // shown to 2 decimals.
            CamParallaxStrengthButton = AddFloatButton(null, "Parallax Strength", (GameCamera != null) ? GameCamera.Data.ParallaxStrength : 1.0f, 0.0f, 2.0f, 0.05f, 2, true);

            // This has eleven entries, filled by the loop below.
            UIMultiValueSelectDesc<int> TrackDesc = new UIMultiValueSelectDesc<int>
            {
                Name = "Camera Tracking Percentage",
                bShowName = true,
                Items = new int[11]
            };
            // Entries run 0, 10, ... 100 percent, so index times 10 equals the entry.
            for (int i = 0; i < 11; ++i) TrackDesc.Items[i] = i * 10;
            // CreateItem's result is cast back to the typed select item so that the typed GetValue
            // and SetCurrentIndex can be used.
            CamTrackButton = (UIMultiValueSelectItem<int>)TrackDesc.CreateItem(this);
            AddItem(CamTrackButton);
            // The stored fraction is scaled to an index, e.g. 0.35 * 10 = 3.5 rounds to 4
            // (banker's rounding), and is clamped to 0..10 so out-of-range values still select a
            // valid entry.
            int TrackingPosition = (int)Math.Round(CheatManager.GetCameraTrackingPercentage() * 10.0f);
            CamTrackButton.SetCurrentIndex(MiscMath.Clamp(TrackingPosition, 0, 10));

            UIMultiValueSelectDesc<int> AccelDesc = new UIMultiValueSelectDesc<int>
            {
                Name = "Camera Acceleration",
                bShowName = true,
                Items = new int[11]
            };
            // Acceleration entries are 0 to 10, so each entry equals its own index.
            for (int i = 0; i < 11; ++i) AccelDesc.Items[i] = i;
            CamAccelButton = (UIMultiValueSelectItem<int>)AccelDesc.CreateItem(this);
            AddItem(CamAccelButton);
            // Acceleration entries equal their index, so the rounded factor is the index directly,
            // clamped to 0..10.
            int AccelPosition = (int)Math.Round(CheatManager.GetCameraAccelerationFactor());
            CamAccelButton.SetCurrentIndex(MiscMath.Clamp(AccelPosition, 0, 10));

            UIMultiValueSelectDesc<int> ZoomDesc = new UIMultiValueSelectDesc<int>
            {
                Name = "Camera Zooming Level",
                bShowName = true,
                Items = new int[11]
            };
            // Zoom entries are 0 to 10, the same as for acceleration.
            for (int i = 0; i < 11; ++i) ZoomDesc.Items[i] = i;
            CamZoomButton = (UIMultiValueSelectItem<int>)ZoomDesc.CreateItem(this);
            AddItem(CamZoomButton);
            // The stored zoom level is rounded straight to an index. For example, 3.6 rounds to 4,
            // and a negative value is clamped to 0.
            int ZoomPosition = (int)Math.Round(CheatManager.GetCameraZoomLevel());
            CamZoomButton.SetCurrentIndex(MiscMath.Clamp(ZoomPosition, 0, 10));

            // Game speed starts from CheatManager and ranges from 0.1 to 4.0 in steps of 0.1,
            // shown to one decimal place.
            GameSpeedButton = AddFloatButton(null, "Game Speed", CheatManager.GetGameSpeed(), 0.1f, 4.0f, 0.1f, 1, true);
            // Each yes/no toggle is seeded with 1 when the CheatManager flag is set and 0
            // otherwise.
            MeleeAnimationButton = AddEnumButton("Melee Animation", true, typeof(EYesNo), null);
            MeleeAnimationButton.SetValue(CheatManager.bAllowMeleeAnimations ? 1 : 0);
            InstantMeleeCollisionButton = AddEnumButton("Instant Melee Collision", true, typeof(EYesNo), null);
            InstantMeleeCollisionButton.SetValue(CheatManager.bInstantMeleeCollision ? 1 : 0);
            InstantMeleePoseButton = AddEnumButton("Instant Melee Pose", true, typeof(EYesNo), null);
            InstantMeleePoseButton.SetValue(CheatManager.bInstantMeleePose ? 1 : 0);
            // Step 0.0166 is about one frame at 60 Hz. The range is 0.001 to 0.3 seconds, shown to
            // 3 decimals.
            MeleeSwingDurationButton = AddFloatButton(null, "Melee Swing Duration", CheatManager.MeleeSwingDuration, 0.001f, 0.300f, 0.0166f, 3, true);
            // These use the same 1/0 seeding as the melee toggles above.
            MeleeTrailsButton = AddEnumButton("Melee Trails", true, typeof(EYesNo), null);
            MeleeTrailsButton.SetValue(CheatManager.bMeleeTrails ? 1 : 0);
            ShowCollisionButton = AddEnumButton("Show Collision", true, typeof(EYesNo), null);
            ShowCollisionButton.SetValue(CheatManager.bShowCollision ? 1 : 0);

            // These actions run only through their named callbacks, so no field stores the
            // buttons.
            AddTextButton("Toggle Flip Camera", null, "ToggleFlipCamera");
            AddTextButton("Show Vertex Indices", null, "ShowCollisionBlockIndices");
            // The Back item is added last, so it sits at the end of the selection order.
            AddNamedItem("Back");

            // Selects the first item only when something is selectable, so an empty list is not
            // stepped through.
            if (Selectables.Count > 0)
            {
                // This moves the selection from nothing to the first selectable item.
                SelectNextItem();
            }
            // Layout runs only after every item exists, so all of them are positioned.
            ComputeButtonLocations();
        }

        /// <summary>
        /// This runs every frame and sends eleven messages per frame.
        /// </summary>
        public override void Update(GameTime time)
        {
            // The base update runs first, so input handled this frame is already reflected in the
            // control values read below.
            base.Update(time);

            // Every frame the current value of every control is pushed out, whether or not it
            // changed. Each message goes from the game thread to the rendering engine thread.
            CheatManager.EDebugCameraType NewType = (CheatManager.EDebugCameraType)CamTypeButton.GetValue();
            // This is the only setting written directly on CheatManager rather than sent as a
            // message.
            CheatManager.GetManager().SetDebugCameraType(NewType);

            // Re-adds the projection item every frame.
            AddItem(CamProjectionButton);
            // The selected display string itself, for example "Orthographic Camera", is the
            // message payload, not its index.
            GenericMessage ProjectionTypeMessage = new GenericMessage("SetCameraProjectionType", CamProjectionButton.GetValue(),
                                                             EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(ProjectionTypeMessage);

            // The slider's float value is sent unchanged.
            GenericMessage ParallaxStrengthMessage = new GenericMessage("SetCameraParallaxStrength", CamParallaxStrengthButton.CurrentValue,
                                                               EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(ParallaxStrengthMessage);

            // Turns the 0-100 entry back into a fraction, e.g. 40 -> 0.4, the reverse of the index
            // scaling in the constructor.
            float NewTrackPercentage = CamTrackButton.GetValue() / 100.0f;
            GenericMessage TrackingPercentageMessage = new GenericMessage("SetCameraTrackingPercentage", NewTrackPercentage,
                                                                          EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(TrackingPercentageMessage);
            
            // The int entry widens to float. For example, entry 7 is sent as 7.0.
            float AccelValue = CamAccelButton.GetValue();
            GenericMessage CameraAccelMessage = new GenericMessage("SetCameraAcceleration", AccelValue,
                                                                   EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(CameraAccelMessage);

            // The zoom entry widens to float the same way as the acceleration entry.
            float ZoomLevel = CamZoomButton.GetValue();
            GenericMessage CameraZoomMessage = new GenericMessage("SetCameraZoomLevel", ZoomLevel,
                                                                  EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(CameraZoomMessage);

            // The value is already limited to the slider's range of 0.1 to 4.0.
            float NewGameSpeed = GameSpeedButton.CurrentValue;
            GenericMessage GameSpeedMessage = new GenericMessage("SetGameSpeed", NewGameSpeed,
                                                                 EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(GameSpeedMessage);

            // EYesNo values above zero count as yes, matching the 1/0 set in the constructor.
            bool bMeleeAnimationMode = MeleeAnimationButton.GetValue() > 0;
            GenericMessage MeleeAnimationModeMessage = new GenericMessage("SetMeleeAnimationMode", bMeleeAnimationMode,
                                                                  EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(MeleeAnimationModeMessage);

            // The yes/no value is sent as a bool payload, as for the melee animation toggle above.
            bool bInstantMeleeCollision = InstantMeleeCollisionButton.GetValue() > 0;
            GenericMessage InstantMeleeCollisionMessage = new GenericMessage("SetInstantMeleeCollision", bInstantMeleeCollision,
                                                                  EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(InstantMeleeCollisionMessage);

            // The pose toggle follows the same greater-than-zero test.
            bool bInstantMeleePose = InstantMeleePoseButton.GetValue() > 0;
            GenericMessage InstantMeleePoseMessage = new GenericMessage("SetInstantMeleePose", bInstantMeleePose,
                                                                  EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(InstantMeleePoseMessage);

            // The duration is sent in the same units as the slider, ranging from 0.001 to 0.3.
            float MeleeSwingDuration = MeleeSwingDurationButton.CurrentValue;
            GenericMessage MeleeSwingDurationMessage = new GenericMessage("SetMeleeSwingDuration", MeleeSwingDuration,
                                                                  EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(MeleeSwingDurationMessage);

            // The message name here is "EnableMeleeTrails", not a Set prefix.
            bool bMeleeTrails = MeleeTrailsButton.GetValue() > 0;
            GenericMessage MeleeTrailsMessage = new GenericMessage("EnableMeleeTrails", bMeleeTrails,
                                                                   EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(MeleeTrailsMessage);

            // The collision toggle is sent under the name "ShowCollision".
            bool bShowCollision = ShowCollisionButton.GetValue() > 0;
            GenericMessage ShowCollisionMessage = new GenericMessage("ShowCollision", bShowCollision,
                                                                   EThreadID.UI, EThreadID.Simulation, false);
            ThreadMessageManager.GetManager().SendMessage(ShowCollisionMessage);
        }

        /// <summary>
        /// The world is looked up through CheatManager, so this works without a reference to the
        /// game passed in.
        /// </summary>
        private CameraControlProxy GetGameCamera()
        {
            CheatManager Cheats = CheatManager.GetManager();
            GameWorld World = Cheats.GetWorld();
            // Returns null when there is no world, no scene, or no camera proxy; callers fall back
            // to defaults. Only proxy 0 is used.
            if (World == null)
            {
                return null;
            }

            Scene GameScene = World.Scene;
            // Short-circuiting skips the proxy count when there is no scene.
            if (GameScene == null || GameScene.GetNumCameraControlProxies() < 1)
            {
                return null;
            }

            return GameScene.GetCameraControlProxy(0);
        }

        /// <summary>
        /// This registers the callback under the "UI" group, so the camera type button's callback
        /// name can be resolved.
        /// </summary>
        public static void StaticInit()
        {
            CallbackManager.GetManager().RegisterUICallback("UI", ActivateDebugCamera);
        }

        /// <summary>
        /// The player index is not used; the positioning menu is pushed with a null argument onto
        /// the owner of whichever screen raised the callback.
        /// </summary>
        public static void ActivateDebugCamera(UIScreen screen, PlayerIndex player)
        {
            screen.Owner.PushScreen("CameraPositioningMenu", null);
        }
    }
}
