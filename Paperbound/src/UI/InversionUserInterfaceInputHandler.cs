using System;
using GameWork;
using GameWork.Input;
using GameWork.UI;

namespace Inversion2D.UI
{
	/// <summary>
	/// Routes menu input for the library scene, letting the metagame and orbit-camera events go
	/// first and suppressing navigation while pages or books are animating.
	/// </summary>
	public class InversionUserInterfaceInputHandler : UserInterfaceInputHandler
	{
		const float InitialInputDelayDuration = 4.0f; // seconds

		///////////
		// PUBLIC METHODS
		///////////
 
		public InversionUserInterfaceInputHandler(InversionUserInterface ui) : base(ui)
		{
		}

		public Metagame GetMetagame()
		{
			return ((InversionUserInterface)UI).GetMetagame();
		}

		/// <summary>
		/// The order of checks matters: each early "return true" consumes the event, so moving a
		/// check below base.HandleEvent would let that input reach the menu.
		/// </summary>
		public override bool HandleEvent(InputReceiverEvent e)
		{
			Metagame metagame = GetMetagame();
			if (null != metagame && metagame.HandleEvent(e)) return true;

			InversionUserInterface inversionUI = (InversionUserInterface)UI;

			LibraryScene libraryScene = inversionUI.LibraryScene;

			if (StringHelpers.AreStringsEqualIgnoreCase(e.Name, "orbit"))
			{
				libraryScene.OrbitCameraInput = e.Parameters;
				// Each player owns one bit, so several players can hold orbit input at once;
				// resetorbit clears only that player's bit.
				libraryScene.OrbitPlayerInputMask |= (1 << (int)e.Player);
				return true;
			}
			else if (StringHelpers.AreStringsEqualIgnoreCase(e.Name, "resetorbit"))
			{
				libraryScene.OrbitPlayerInputMask &= ~(1 << (int)e.Player);
				return true;
			}
		
			// Every later event is swallowed until the scene is initialized, because the checks
			// below query its books and timers.
			if (!libraryScene.IsInitialized())
				return true;
			
			// 0.333 seconds after a page flip counts as still animating.
			if (libraryScene.IsVisible() && inversionUI.TimeSinceLastPageFlip < 0.333f)
			{
				// Ignore everything but reasonable pops if the page is still animating
				if (!(inversionUI.ActiveScreen is UILevelPreviewScreen) || !e.Name.Equals("PopScreen"))
					return true;
			}

			// Don't allow navigation until
			// initial input delay time has expired.
			if (libraryScene.TotalTime < InitialInputDelayDuration)
				return true;

			// Make 'Activate' an alias for 'OpenBook'
			LibraryScene.Book book = libraryScene.GetCurrentBook();
			// Only applies on the preview screen outside a game and when books are not opened
			// automatically; otherwise Activate and PopScreen fall through unchanged.
			if (!libraryScene.AreBooksAutoOpened() && !inversionUI.bGameActive && inversionUI.ActiveScreen is UILevelPreviewScreen)
			{
				if (e.Name.Equals("Activate") && !book.IsOpenOrOpening())
				{
					// Activate on this book is turned into a PopScreen event and handled again, so
					// it goes through the PopScreen branch rather than opening the book.
					if (StringHelpers.AreStringsEqualIgnoreCase(libraryScene.GetCurrentBook().BookName, "paperbound"))
					{
						// Special case for Paperbound!
						InputReceiverEvent pop = e;
						pop.Name = "PopScreen";
						return HandleEvent(pop);
					}

					libraryScene.OpenCurrentBook(LibraryScene.BookOpenSpeed);
					return true;
				}
				else if (e.Name.Equals("PopScreen"))
				{
					// A queued open counts too, so a pop pressed before the opening animation
					// starts still closes the book.
					if (book.IsOpenOrOpening() || book.bOpenQueued)
					{
						if (!StringHelpers.AreStringsEqualIgnoreCase(book.BookName, "paperbound") &&
							!inversionUI.bGameLaunching &&
							!(inversionUI.ActiveScreen is UILoadingScreen) &&
							!(inversionUI.ActiveScreen is UICampaignLevelPreviewScreen))
						{
							libraryScene.CloseCurrentBook(LibraryScene.BookCloseSpeed);
							return true;
						}
					}
				}
			}
			if (!inversionUI.bGameActive && e.Name.Equals("Pause"))
			{
				// The event is consumed whether or not a debugger is attached; the toggle only
				// happens under a debugger.
				if (System.Diagnostics.Debugger.IsAttached) libraryScene.bPaused = !libraryScene.bPaused;
				return true;
			}
			if (!inversionUI.bGameActive && e.Name.Equals("PrintStatus"))
			{
				if (System.Diagnostics.Debugger.IsAttached) libraryScene.bPrintStatus = !libraryScene.bPrintStatus;
				return true;
			}
			if (LibraryScene.Book.EAnimStatus.Opening == book.AnimStatus)
			{
				// Block these input events temporarily to force to wait until the book opening animation finishes
				if (e.Name.Equals("Activate") || e.Name.Equals("PopScreen")) return true;
			}

			// HACK: Block input to the library while LevelPreviewScreens are popping on and off the library,
			//       even when they are pointlessly rendering in the background, to prevent various crashes.
			if (inversionUI.ActiveScreen is UILevelPreviewScreen && inversionUI.bGameActive) return true;

			return base.HandleEvent(e);
		}
	}
}
