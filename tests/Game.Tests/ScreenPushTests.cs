using System;
using System.IO;
using System.Reflection;
using GameWork.Threading;
using GameWork.UI;
using Inversion2D;
using Inversion2D.UI;
using Microsoft.Xna.Framework;
using Xunit;

namespace Game.Tests
{
    public class ScreenPushTests
    {
        // The game is made and initialized as Game.Run does it (shipped Data/ beside the tests),
        // then the front end's Versus button is activated: InversionUserInterface pushes the
        // screen that button names in FrontEndMainScreen.menu / ItemsList.menu. Needs a display.
        [Fact]
        public void VersusButtonPushesGameTypeSelectionScreen()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            GameAssemblies.Register();
            GameWork.EngineGlobalSettings.Init(new string[] { "-windowed" });
            InversionGame game = new InversionGame(new string[] { "-windowed" });
            typeof(Microsoft.Xna.Framework.Game).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(game, null);
            ThreadHelpers.SetThreadID((int)EThreadID.UI);
            InversionUserInterface ui = (InversionUserInterface)UIManager.GetManager().UserInterfaces[0];

            ui.PushScreen("FrontEndMainScreen");
            ui.Update(new GameTime(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)));
            Assert.IsType<UIFrontEndMainScreen>(ui.ActiveScreen);

            ((UIButton)ui.ActiveScreen.GetItem("Versus Button")).Activate(PlayerIndex.One);
            // The push waits for the button's activation animation; two seconds of frames.
            for (int frame = 1; frame <= 120 && ui.ActiveScreen is UIFrontEndMainScreen; frame++)
            {
                ui.Update(new GameTime(TimeSpan.FromSeconds(1 + frame / 60.0), TimeSpan.FromSeconds(1 / 60.0)));
            }

            Assert.IsType<UIGameTypeSelectionScreen>(ui.ActiveScreen);
            Assert.Equal("GameTypeSelectionScreen", ui.ActiveScreen.Name);
        }
    }
}
