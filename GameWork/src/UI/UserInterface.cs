namespace GameWork.UI
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Microsoft.Xna.Framework;
	using GameWork.Graphics;
	using GameWork.Threading;
	using GameWork.Input;
	using GameWork.Threading.Messages;

	public class UserInterface
	{
		#region Data

		private bool bDestroyed;
		protected CameraControlProxy Camera;
		protected Scene Scene;
		protected int NumScreensWaitingToPop;
		protected UIScreen WaitingPushScreen;

		protected DynamicArray<LocalUser> Users = new DynamicArray<LocalUser>(4);
		protected DynamicArray<UIScreen> VisibleScreens = new DynamicArray<UIScreen>(5);

		protected bool bActive = true;

		public bool Active
		{
			get
			{
				return this.bActive;
			}
			set
			{
				if (value == this.bActive)
				{
					return;
				}
				this.bActive = value;
				if (value)
				{
					this.EnableDrawing();
				}
				else
				{
					this.DisableDrawing();
				}
			}
		}

		/// <summary>
		/// Shared across all instances so each UI gets a distinct camera name and sort priority; it
		/// is only ever incremented.
		/// </summary>
		private static int NumUIs = 0;

		#endregion

		#region Functions
		public UserInterface(Vector2 viewportOrigin, Vector2 viewportSize)
		{
			this.Init(viewportOrigin, viewportSize);
		}

		public UserInterface(Vector2 viewportOrigin, Vector2 viewportSize, LocalUser user)
			: this(viewportOrigin, viewportSize)
		{
			AddUser(user);
		}

		public UserInterface(Vector2 viewportOrigin, Vector2 viewportSize, DynamicArray<LocalUser> users)
			: this(viewportOrigin, viewportSize)
		{
			for (int i = 0; i < users.Count; ++i)
			{
				LocalUser user = users[i];
				AddUser(user);
			}
		}

		~UserInterface()
		{
			Logger.Assert(bDestroyed, "UserInterface not destroyed");
		}

		protected void Init(Vector2 viewportOrigin, Vector2 viewportSize)
		{
			// Make a camera and scene
			int numUIs = ++NumUIs;
			// Camera priority is offset by the UI count, so the second UI gets 102, keeping UI
			// cameras ordered after each other in creation order.
			this.Camera = new CameraControlProxy(null, "UICamera" + numUIs, 100 + numUIs,
				0, 0, false, RenderCamera.ERenderPass.Regular, 1);
			this.Camera.bEnabled = true; // immediately enable it
			this.Camera.Data.UseUICoordinates(viewportOrigin, viewportSize);

			Scene = new Scene("UI Scene " + numUIs);
			Scene.SortIndex = 100;
			Scene.AddCamera(Camera);
		}

		public virtual void Destroy()
		{
			// Destroy must run exactly once; the finalizer asserts that it did.
			Logger.Assert(!bDestroyed, "User interface doubly destroyed");

			// Destroy our input handlers
			for (int i = 0; i < Users.Count; ++i)
			{
				LocalUser user = Users[i];
				// Input handlers are detached first so no input reaches screens while they are
				// being torn down.
				RemoveInputHandler(user);
			}

			// Destroy all the screens
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen screenData = VisibleScreens[i];

				screenData.OnDeactivated();
				screenData.Destroy();
			}
			VisibleScreens.Count = 0;

			// If the scene hasn't been destroyed, destroy it.
			if (!Scene.bDestroyed)
			{
				// Destruction is scheduled rather than done here, since the scene may still be in
				// use this frame.
				Scene.ScheduleDestruction(true);
			}

			bDestroyed = true;
		}

		/// <summary>
		/// Gets the topmost screen
		/// </summary>
		public UIScreen ActiveScreen
		{
			get
			{
				return (VisibleScreens.Count > 0) ? (VisibleScreens.Last()) : (null);
			}
		}

		#region Screen Management
		public virtual bool ScreenNeedsToFinishAnimation(UIScreen screen)
		{
			return screen.NeedsToFinishAnimation(); // default behaviour
		}

		public virtual bool IsScreenPopAllowed()
		{
			return NumScreensWaitingToPop == 0;
		}

		/// <summary>
		/// Remove the top screen from the stack
		/// </summary>
		public void PopScreen()
		{
			if (VisibleScreens.Count > 0 && IsScreenPopAllowed())
			{
				UIScreen top = VisibleScreens.Last();

				if (ScreenNeedsToFinishAnimation(top))
				{
					// Schedule a pop for when the current one has consumed input or finished animating
					NumScreensWaitingToPop = Math.Min(NumScreensWaitingToPop + 1, VisibleScreens.Count);
				}
				else
				{
					DoScreenPop();
				}
			}
		}

		protected void PopScreenImmediately()
		{
			Logger.Log("PopScreenImmediately");

			if (VisibleScreens.Count > 0)
			{
				DoScreenPop();

				// Remove one pending screen if there is one, because we just popped one
				if (NumScreensWaitingToPop > 0)
				{
					--NumScreensWaitingToPop;
				}
			}
		}

		public void PopScreen(string screenName, bool bInclusive)
		{
			PopScreen(screenName, bInclusive, false);
		}

		protected void PopScreen(string screenName, bool bInclusive, bool bImmediate)
		{
			if (VisibleScreens.Count > 0)
			{
				// Find the specified archetype
				int specifiedScreenIndex = -1;
				for (int i = VisibleScreens.Count - 1; i >= 0; i--)
				{
					if (StringHelpers.AreStringsEqualIgnoreCase(screenName, VisibleScreens[i].Archetype.Name))
					{
						specifiedScreenIndex = i;
						break;
					}
				}
				if (specifiedScreenIndex < 0)
				{
					// No such screen exists
					return;
				}

				// Loop until we're where we want to be. Terminate the loop if we fail too many times in a row
				int abortTimer = 100;
				int infiniteLoopDetector = 0;
				// Inclusive removes the named screen too, so the target depth is its index;
				// otherwise it is kept and the depth is one more.
				int desiredScreenCount = bInclusive ? (specifiedScreenIndex) : (specifiedScreenIndex + 1);
				// Queued pops count as already done. If pops are refused and nothing changes, the
				// counter caps the loop at 100 passes.
				while (VisibleScreens.Count - NumScreensWaitingToPop > desiredScreenCount && infiniteLoopDetector++ < abortTimer)
				{
					// Pop immediately, or queue another pop if we can't pop yet
					if (bImmediate)
					{
						PopScreenImmediately();
					}
					else if (IsScreenPopAllowed())
					{
						PopScreen();
					}
					else
					{
						NumScreensWaitingToPop++;
					}
				}
				Logger.Assert(infiniteLoopDetector < abortTimer, "Aborted infinite loop popping named screen");
			}
		}

		protected virtual void OnScreenPop(UIScreen oldTop) { }

		private void DoScreenPop()
		{
			UIScreen poppedScreen = VisibleScreens.Last();
			Logger.Log("DoScreenPop - " + poppedScreen.Name);

			// Focus callbacks are paired around the stack change: both Pre calls run while the
			// popped screen is still present, both Post calls after it is gone.
			poppedScreen.PreLostFocus();
			if (VisibleScreens.Count > 1)
			{
				VisibleScreens[VisibleScreens.Count - 2].PreGainedFocus();
			}

			OnScreenPop(poppedScreen);

			VisibleScreens.PopLast();
			poppedScreen.Visible = false;

			poppedScreen.PostLostFocus();
			poppedScreen.OnDeactivated();
			poppedScreen.Destroy();

			// Visibility is recomputed before the new top gains focus, so screens hidden by the
			// popped one become visible first.
			SetScreensVisibility();

			if (VisibleScreens.Count > 0)
			{
				UIScreen unpoppedScreen = VisibleScreens.Last();
				unpoppedScreen.PostGainedFocus();
			}
		}

		public void PopAllScreens()
		{
			// This only queues the pops; Update performs them once the top screen no longer needs
			// to finish animating.
			NumScreensWaitingToPop = VisibleScreens.Count;
		}

		public void PopAllScreensImmediately()
		{
			while (VisibleScreens.Count > 0)
			{
				PopScreenImmediately();
			}
			// Cleared explicitly because immediate pops already emptied the stack, so no stale
			// queued pops should remain.
			NumScreensWaitingToPop = 0;
		}

		/// <summary>
		/// Pushes a new screen by looking up an archetype by name
		/// </summary>
		public void PushScreen(string screenName, object data = null)
		{
			PushScreen(UIScreenArchetypesManager.GetManager().GetArchetype(screenName), data);
		}

		/// <summary>
		/// Pushes a new screen using an archetype
		/// </summary>
		public void PushScreen(UIScreenArchetype archetype, object data = null)
		{
			// If we are trying to push the same screen, and said screen is in the stack behind any animating screen, 
			// then cancel its pending pop (e.g. reshowing an exit confirmation)
			int revIndex = 1;
			// Screens already queued to pop are skipped. revIndex counts from the top of the
			// remaining screens, so a match equal to the queued count is the first screen below
			// them.
			for (int i = VisibleScreens.Count - 1 - NumScreensWaitingToPop; i >= 0; i--)
			{
				UIScreen testScreen = VisibleScreens[i];
				if (testScreen.Archetype == archetype)
				{
					// Re-pushing a screen that is about to be uncovered cancels its pending pop
					// instead of creating a duplicate.
					if (revIndex == NumScreensWaitingToPop)
					{
						// Cancel the pending pop of this screen
						Logger.Log("Reanimating UI screen " + archetype.Name);
						--NumScreensWaitingToPop;
					}
					else
					{
						if (!archetype.AllowMultiple)
						{
							Logger.Assert(testScreen.Archetype != archetype, "Trying to put a UI screen on the stack when there is already another screen with the same archetype. Potential infinite recursion. Bad bad.");
							return;
						}
					}
				}
				++revIndex;
			}

			// Create the screen to put on our stack. It initially starts invisible, so we don't see it before we get a chance to start its animation
			UIScreen screen = CreateNewScreen(archetype, data);
			// Starts hidden so it is not drawn before its animation starts; SetScreensVisibility
			// reveals it once pushed.
			screen.Visible = false;
			PushScreen(screen);
		}

		private UIScreen CreateNewScreen(UIScreenArchetype archetype, object data)
		{
			UIScreen screen = archetype.CreateInstance(this);
			if (data != null)
			{
				screen.SetInstantiationData(data);
			}
			return screen;
		}

		public void PushScreen(UIScreen screen)
		{
			// A screen instance may appear only once, and an archetype only once unless
			// AllowMultiple is set.
			for (int i = VisibleScreens.Count - 1 - NumScreensWaitingToPop; i >= 0; i--)
			{
				UIScreen testScreen = VisibleScreens[i];
				if (testScreen == screen)
				{
					Logger.Assert(testScreen != screen, "Tring to put a UI screen on the stack twice. Potential infinite recursion. Bad bad.");
					return;
				}
				else if (testScreen.Archetype == screen.Archetype && !screen.Archetype.AllowMultiple)
				{
					Logger.Assert(testScreen.Archetype != screen.Archetype, "Tring to put a UI screen on the stack when there is already another screen with the same archetype. Potential infinite recursion. Bad bad.");
					return;
				}
			}

			Logger.Log("PushScreen - " + screen.Name);

			if (VisibleScreens.Count > 0)
			{
				// Only one push can wait; a second deferred push replaces the first.
				if (ScreenNeedsToFinishAnimation(VisibleScreens.Last()) || NumScreensWaitingToPop > 0)
				{
					WaitingPushScreen = screen;
					return;
				}
			}

			PushScreenImmediately(screen);
		}

		public void PushScreenImmediately(string screenName, object data = null)
		{
			// If there is a queued push, do it immediately
			if (WaitingPushScreen != null)
			{
				PushScreenImmediately(WaitingPushScreen);
				WaitingPushScreen = null;
			}

			PushScreenImmediately(UIScreenArchetypesManager.GetManager().GetArchetype(screenName), data);
		}

		private void PushScreenImmediately(UIScreenArchetype archetype, object data = null)
		{
			// Return out if we already have another screen of the same archetype
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen testScreen = VisibleScreens[i];
				if (testScreen.Archetype == archetype)
				{
					Logger.Assert(testScreen.Archetype != archetype, "Tring to put a UI screen on the stack when there is already another screen with the same archetype. Potential infinite recursion. Bad bad.");
					return;
				}
			}

			UIScreen screen = CreateNewScreen(archetype, data);
			PushScreenImmediately(screen);
		}

		private void PushScreenImmediately(UIScreen screen)
		{
			Logger.Log("PushScreenImmediately - " + screen.Name);
			screen.OnActive();

			if (!screen.ForceTop)
			{
				// Find the insertion point below any screens that are forced to the top
				int insertionIndex = VisibleScreens.Count;
				while (insertionIndex > 0)
				{
					UIScreen preexistingScreen = VisibleScreens[insertionIndex - 1];
					if (!preexistingScreen.ForceTop)
					{
						break;
					}
					--insertionIndex;
				}
				// If there is no ForceTop screen above, it falls through to the normal top push.
				if (insertionIndex < VisibleScreens.Count)
				{
					VisibleScreens.Insert(screen, insertionIndex);
					OnScreenPush(screen);
					return;
				}
			}

			// Push it to top
			UIScreen oldTop = VisibleScreens.Count > 0 ? (VisibleScreens.Last()) : (null);
			if (oldTop != null)
			{
				oldTop.PreLostFocus();
			}

			screen.PreGainedFocus();
			OnScreenPush(screen);
			VisibleScreens.Add(screen);

			if (oldTop != null)
			{
				oldTop.PostLostFocus();
			}
			SetScreensVisibility();

			screen.PlayBackgroundMusic();

			screen.PostGainedFocus();
		}

		protected virtual void OnScreenPush(UIScreen newTop) { }
		#endregion

		#region User Management
		public void AddUser(LocalUser user)
		{
			// Must be called on the UI thread; adding the same user twice is ignored.
			Logger.Assert(ThreadHelpers.GetThreadID() == (int)EThreadID.UI, "Cannot add user to UI outside of UI thread");

			// Don't add them twice
			for (int i = 0; i < Users.Count; ++i)
			{
				LocalUser testUser = Users[i];
				if (user == testUser)
				{
					return;
				}
			}

			PreAddUser(user);
			Users.Add(user);

			// Create and register an input handler for this UI
			UserInterfaceInputHandler inputHandler = AllocateInputHandler();
			// Each user gets one handler per UI; RemoveInputHandler finds it again by type.
			user.AddInputReceiver(inputHandler);

			PostAddUser(user);
		}

		protected virtual UserInterfaceInputHandler AllocateInputHandler()
		{
			return new UserInterfaceInputHandler(this);
		}

		public void RemoveUser(LocalUser user)
		{
			Logger.Assert(ThreadHelpers.GetThreadID() == (int)EThreadID.UI, "Cannot remove user from UI outside of UI thread");

			PreRemoveUser(user);

			for (int i = 0; i < Users.Count; ++i)
			{
				// Remove any mention of this player
				if (user == Users[i])
				{
					RemoveInputHandler(user);

					Users.Remove(i);

					PostRemoveUser(user);

					break;
				}
			}
		}

		private LocalUser GetUser(int playerIndex)
		{
			for (int i = 0, numUsers = Users.Count; i < numUsers; ++i)
			{
				LocalUser pUser = Users[i];
				// Players with no active gamer are treated as absent.
				if (pUser != null && pUser.IsActive() && (int)pUser.GetGamer().PlayerIndex == playerIndex)
				{
					return pUser;
				}
			}

			return null;
		}

		public bool IsUserActive(int playerIndex)
		{
			LocalUser pUser = GetUser(playerIndex);
			return pUser != null;
		}

		public bool IsUsingController(int playerIndex)
		{
			LocalUser pUser = GetUser(playerIndex);
			return pUser != null 
				&& pUser.InputState.HasController
				&& pUser.InputState.LastControllerInputTime >= pUser.InputState.LastKeyboardInputTime;
		}

		public bool IsUsingKeyboard(int playerIndex)
		{
			LocalUser pUser = GetUser(playerIndex);
			if (pUser == null) return false;

			return pUser.InputState.IsConnected && !IsUsingController(playerIndex);
		}

		public bool IsAnyPlayerUsingController()
		{
			// Player indices 0 to 3 match the four XNA player slots.
			for (int i = 0; i < 4; ++i)
			{
				if (IsUsingController(i))
				{
					return true;
				}
			}
			return false;
		}

		public bool IsAnyPlayerUsingKeyboard()
		{
			for (int i = 0; i < 4; ++i)
			{
				if (IsUsingKeyboard(i))
				{
					return true;
				}
			}
			return false;
		}

		protected virtual void PreAddUser(LocalUser user) { }
		protected virtual void PostAddUser(LocalUser user) 
		{
			if (ActiveScreen != null)
			{
				ActiveScreen.OnUserAdded(user);
			}
		}

		protected virtual void PreRemoveUser(LocalUser user) { }
		protected virtual void PostRemoveUser(LocalUser user) 
		{ 
			if (ActiveScreen != null)
			{
				ActiveScreen.OnUserRemoved(user);
			}
		}

		private void RemoveInputHandler(LocalUser user)
		{
			UserInterfaceInputHandler inputHandler = user.GetInputReceiver<UserInterfaceInputHandler>();
			if (inputHandler != null)
			{
				user.RemoveInputReceiver(inputHandler);
			}
		}
		#endregion

		#region Updates & Drawing
		public void EnableDrawing()
		{
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen screenData = VisibleScreens[i];
				screenData.Visible = true;
			}
		}

		public void DisableDrawing()
		{
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen screenData = VisibleScreens[i];
				screenData.Visible = false;
			}
		}

		public virtual void Update(GameTime time)
		{
			// Process input queues. Pump them even when the UI is inactive, because when it becomes active, input that occurred long ago will have a very large delta
			ProcessInputQueues();

			// Update our screens. Update in reverse order, because updating screens can hide other screens
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen screenData = VisibleScreens[i];
				screenData.Update(time);
			}

			// Handle pushing/popping here, after we've consumed inputs (in case we pop/push the UI in response to input)
			if (VisibleScreens.Count < 1 || !ScreenNeedsToFinishAnimation(VisibleScreens.Last()))
			{
				// Pop any and all excess screens after our animations finish
				if (NumScreensWaitingToPop > 0)
				{
					// Each immediate pop decrements the count; if it runs out of screens first,
					// the count stays positive and the loop would not end, so it must not exceed
					// the stack size.
					while (NumScreensWaitingToPop > 0)
					{
						PopScreenImmediately();
					}
				}

				// Push any new screen after our animations finish
				if (WaitingPushScreen != null)
				{
					PushScreenImmediately(WaitingPushScreen);
					WaitingPushScreen = null;
				}
			}

			// Tick all our animating sprites
			Scene.UpdateAnimatingSprites((float)time.ElapsedGameTime.Ticks / TimeSpan.TicksPerSecond);
		}

		private void ProcessInputQueues()
		{
			// Polls every player slot, not only this UI's users, so queued input is drained.
			for (PlayerIndex i = PlayerIndex.One; i <= PlayerIndex.Four; ++i)
			{
				LocalUser user = LocalUser.GetUser(i);
				if (user != null)
				{
					UserInterfaceInputHandler inputHandler = user.GetInputReceiver<UserInterfaceInputHandler>();
					if (inputHandler != null)
					{
						inputHandler.ProcessInputEventQueue();
					}
				}
			}
		}

		public virtual void OnScreenResolutionChanged(Vector2 resolution)
		{
			// Notify each visible screen
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen screenData = VisibleScreens[i];
				screenData.OnViewportChanged(resolution);
			}
		}
		#endregion

		#region Thread Messaging
		/// <summary>
		/// Receive, and process if necessary, a message from another thread.
		/// This is in its own function to allow derived classes to pre-intercept messages.
		/// Returns true if the message was consumed.
		/// </summary>
		public virtual bool ReceiveMessage(ThreadMessage msg)
		{
			switch (msg.MessageType)
			{
				case (int)EThreadMessageClassID.UIPopScreen:
					{
						UIPopScreenMessage popMsg = (UIPopScreenMessage)msg;
						HandlePopMessage(popMsg);
						return true;
					}

				case (int)EThreadMessageClassID.UIPushScreen:
					{
						UIPushScreenMessage pushMsg = (UIPushScreenMessage)msg;
						Logger.Log("Push screen message - " + pushMsg.ScreenName + ", " + pushMsg.bPopAllOtherScreens +
							", " + pushMsg.bIgnoreIfAlreadyTop);
						if (String.IsNullOrWhiteSpace(pushMsg.ScreenName))
						{
							Logger.LogFailure("Push screen message with no screen name specified");
							return true;
						}

						UIScreenArchetype archetype = UIScreenArchetypesManager.GetManager().GetArchetype(pushMsg.ScreenName);

						// Only do the push if the screen isn't already on top
						if (pushMsg.bIgnoreIfAlreadyTop && ActiveScreen != null && archetype == ActiveScreen.Archetype)
						{
							if (NumScreensWaitingToPop > 0)
							{
								// It can make sense for the pop message for the first screen, and the push message 
								// for the screen after it, to come in at the same time after it was pushed. In such a case,
								// we want the push message to just cancel the pending pops we have
								Logger.Log("Halting screen pop due to push message for " + pushMsg.ScreenName);
								NumScreensWaitingToPop = 0;
							}
							return true;
						}

						// Do the push
						if (pushMsg.bPopAllOtherScreens)
						{
							if (pushMsg.bPopImmediate)
							{
								PopAllScreensImmediately();
							}
							else
							{
								PopAllScreens();
							}
						}

						if (pushMsg.bPushIsImmediate)
						{
							PushScreenImmediately(archetype, pushMsg.InstantiationData);
						}
						else
						{
							PushScreen(archetype, pushMsg.InstantiationData);
						}
						return true;
					}

				case (int)EThreadMessageClassID.Generic:
					if (HandleGenericMessage((GenericMessage)msg))
					{
						return true;
					}
					break;
			}

			// Handle msg via screen stack, in reverse order, because updating screens can hide other screens
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				// True if the screen claimed the message
				if (VisibleScreens[i].ReceiveMessage(msg))
				{
					return true;
				}
			}

			return false; // not claimed
		}

		private bool HandleGenericMessage(GenericMessage msg)
		{
			if (msg.MessageName.Equals("Clipboard"))
			{
				UIDataStash.SetClipboard((string)msg.Payload);
				return true;
			}
			return false;
		}

		private void HandlePopMessage(UIPopScreenMessage popMsg)
		{
			Logger.Log("Pop screen message: " + popMsg.ScreenName + ", " + popMsg.bImmediate + ", " + popMsg.bInclusive
				+ ", " + popMsg.bPopAll);
			// Handle named pops separately
			if (popMsg.ScreenName != null)
			{
				// Pop until the given screen is gone, or until we've popped it, if inclusive
				PopScreen(popMsg.ScreenName, popMsg.bInclusive, popMsg.bImmediate);
				return;
			}

			// If we're popping everything, do it right away
			if (popMsg.bPopAll)
			{
				if (popMsg.bImmediate)
				{
					PopAllScreensImmediately();
				}
				else
				{
					PopAllScreens();
				}
				return;
			}

			// Just pop one screen
			if (popMsg.bImmediate)
			{
				PopScreenImmediately();
			}
			else
			{
				PopScreen();
			}
		}
		#endregion
		
		#region Input Event Handling
		/// <summary>
		/// Handles an input event by sending it to the appropriate screen.
		/// </summary>
		public bool HandleInputEvent(InputReceiverEvent e)
		{
			// Forward the event to the foreground screen
			bool bInputConsumed = false;

			bool bRejectInput = false;
			// Input is dropped while a pop or push is pending so it cannot reach a screen that is
			// about to change.
			if (NumScreensWaitingToPop > 0 || WaitingPushScreen != null)
			{
				bRejectInput = true;
			}

			if (!bRejectInput)
			{
				UIScreen screen = ActiveScreen;
				if (screen != null)
				{
					bInputConsumed |= screen.HandleInputEvent(e);
				}
			}

			// Check for unpause
			if (e.Name == "Unpause" && ActiveScreen != null)
			{
				PauseMessage unpauseMessage = new PauseMessage(EPauseAction.Unpause, EThreadID.UI, -1);
				ThreadMessageManager.GetManager().SendMessage(unpauseMessage);
			}

			// We always intercept UI manager events. When UI screens want to push messages to some other thread,
			// they need to use the UIManager item routing system
			return true;
		}

		/// <summary>
		/// Handles a button press by sending it to the appropriate screen.
		/// </summary>
		public void OnButtonPressed(int button)
		{
			bool bRejectInput = false;
			if (NumScreensWaitingToPop > 0 || WaitingPushScreen != null)
			{
				bRejectInput = true;
			}

			if (!bRejectInput)
			{
				UIScreen screen = ActiveScreen;
				if (screen != null)
				{
					screen.OnButtonPressed(button);
				}
			}
		}
		#endregion
		
		/// <summary>
		/// Return whether a given screen is currently in our stack of active screens
		/// </summary>
		public bool IsScreenActive(UIScreen queryScreen)
		{
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen testScreen = VisibleScreens[i];
				if (testScreen == queryScreen)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Return whether a screen derived from the template type is currently in our stack of active screens
		/// </summary>
		public bool IsScreenInStack<T>() where T : UIScreen
		{
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen testScreen = VisibleScreens[i];
				if (testScreen is T)
				{
					return true;
				}
			}

			// A queued push counts as in the stack, so callers do not push a second copy before it
			// lands.
			if ((WaitingPushScreen as T) != null)
			{
				return true;
			}

			return false;
		}

		public void SetScreensVisibility()
		{
			bool bHideLowerScreens = false;
			for (int i = VisibleScreens.Count - 1; i >= 0; i--)
			{
				UIScreen screenData = VisibleScreens[i];
				// From the top down, each screen is shown unless any screen above it hides
				// others.
				screenData.Visible = !bHideLowerScreens;
				bHideLowerScreens = bHideLowerScreens || screenData.HidesOtherScreens;
			}
		}

		/// <summary>
		/// Return the render resolution of the UI, e.g. the virtual canvas on which UI components are drawn. Different from the actual UI camera/render target resolution, because cameras for the UI are
		/// programmed to be fit within the maximum dimensions they have available. The actual resolution of the UI should be considered a scaling factor on its virtual size.
		/// </summary>
		public virtual Vector2 GetRenderResolution()
		{
			Vector2 baseDimensions = UIManager.GetManager().GetScreenResolution();
			Vector2 desiredSize = new Vector2();
			Scene uiScene = GetScene();
			if (uiScene.GetNumCameraControlProxies() > 0)
			{
				CameraControlProxy canvasCamera = uiScene.GetCameraControlProxy(0);
				desiredSize = new Vector2(canvasCamera.ResolutionX, canvasCamera.ResolutionY);
				if (canvasCamera.MainRenderTarget != null)
				{
					// A zero or negative camera resolution falls back to the render target, then
					// to the screen resolution.
					if (desiredSize.X <= 0)
					{
						desiredSize.X = canvasCamera.MainRenderTarget.Parameters.ResolutionX;
					}
					if (desiredSize.Y <= 0)
					{
						desiredSize.Y = canvasCamera.MainRenderTarget.Parameters.ResolutionY;
					}
				}
			}

			if (desiredSize.X <= 0)
			{
				desiredSize.X = baseDimensions.X;
			}
			if (desiredSize.Y <= 0)
			{
				desiredSize.Y = baseDimensions.Y;
			}

			return desiredSize;
		}

        /// <summary>
        /// Return the number of visible screens that we are composed of
        /// </summary>
        public int VisibleScreenStackDepth { get { return VisibleScreens.Count; } }

        public bool HasWaitingPushScreen()
        {
            return (null != WaitingPushScreen);
        }

		/// <summary>
		/// Returns our viewport origin. Assumes all cameras have the same viewport
		/// </summary>
		public Vector2 GetViewportOrigin()
		{
			return Camera.Data.Viewport.TopLeft;
		}

		/// <summary>
		/// Returns our viewport size. Assumes all cameras have the same viewport
		/// </summary>
		public Vector2 GetViewportSize()
		{
			return Camera.Data.Viewport.Size;
		}

		public Scene GetScene() { return Scene; }

		#endregion
	}
}
