namespace GameWork
{
using System;

using Microsoft.Xna.Framework;

using EasyPak;

using GameWork.Graphics;
using GameWork.Input;


/**
Represents a local user mapped to a PlayerIndex which will be used for spawning their avatar
*/
public sealed class LocalUser
{
    /// <summary>
    /// The lock guards the static Users table and every instance's Gamer, InputReceivers and
    /// InputSpoofer, so all users share one lock.
    /// </summary>
    private static Threading.MultiReadSingleWriteController ThreadingController = new Threading.MultiReadSingleWriteController(false);

	/// Handles to all local users. Each index into the array is guaranteed to be the user with
    /// the matching PlayerIndex
    private static LocalUser[] Users = new LocalUser[4];

    /// The gamer associated with this player index
    private SignedInGamer Gamer;

    /// The input receivers for this user
    private DynamicArray<InputReceiver> InputReceivers;

    /// input state instance for reading this player's input
    public PlayerInputState InputState
    {
        get;
        private set;
    }

    private bool bActive;

    private IInputSpoofer InputSpoofer;

    /**
    Creates a new local player object
    */
    public LocalUser(SignedInGamer gamer)
    {
        Gamer = gamer;
        PlayerIndex playerIndex = gamer.PlayerIndex;
        InputState = new PlayerInputState(playerIndex);
        // Registration throws if the slot is already taken, so build a second LocalUser for an
        // index only after the first has been dropped from Users.
        SetUserIndex(playerIndex);
    }

    /**
    Sets the user index into the array with an arbitrary check for ensuring indices don't overlap
    */
    private void SetUserIndex(PlayerIndex userIndex)
    {
        ThreadingController.BeginWrite(this);

        // A taken slot means a duplicate construction. Reuse a user through ActivateUser rather
        // than constructing another.
        LocalUser oldUsr = Users[(int)userIndex];
        if (null != oldUsr)
        {
            ThreadingController.FinishWrite(this);
            throw new Exception("Trying to create a LocalPlayer multiple times. Tsk tsk.");
        }
        // The receiver list is created under the write lock together with publishing the user, so
        // readers never see a registered user whose list is null.
        InputReceivers = new DynamicArray<InputReceiver>();
        Users[(int)userIndex] = this;

        ThreadingController.FinishWrite(this);
    }

    /**
    Returns the backing signed in gamer
    */
    public SignedInGamer GetGamer()
    {
        ThreadingController.BeginRead();
        SignedInGamer returnVal = Gamer;
        ThreadingController.FinishRead();

        return returnVal;
    }

    /**
	Called when the local gamer's PlayerIndex congruent with this LocalUser disconnects the 
	active controller and there is another signed in gamer to replace it.
    */
    private void Activate(SignedInGamer gamer)
    {
        ThreadingController.BeginWrite(this);
        bActive = true;
        Gamer = gamer;

        // Only the count is read under the write lock. Enable runs with no lock held, so a
        // receiver may call back into this user without deadlocking.
        int numInputReceivers = InputReceivers.Count;

        ThreadingController.FinishWrite(this);

        for (int i = 0; i < numInputReceivers; ++i)
        {
            InputReceiver inputReceiver = null;

            ThreadingController.BeginRead();
            // The list can shrink between iterations while the lock is released. The bound is
            // checked again so a removal during the loop skips the index instead of throwing.
            if (i < InputReceivers.Count)
            {
                inputReceiver = InputReceivers[i];
            }
            ThreadingController.FinishRead();

            if (null == inputReceiver)
            {
                continue;
            }

            if (!inputReceiver.ShouldAutoActivate())
            {
                continue;
            }

            inputReceiver.Enable();
        }
    }

    /**
    Called when the local gamer's PlayerIndex congruent with this LocalUser disconnects the active controller
    */
    private void Deactivate()
    {
        ThreadingController.BeginWrite(this);
        bActive = false;

        // Same pattern as Activate: snapshot the count, then call Disable with no lock held and
        // recheck the bound on every step.
        int numInputReceivers = InputReceivers.Count;

        ThreadingController.FinishWrite(this);

        for (int i = 0; i < numInputReceivers; ++i)
        {
            InputReceiver inputReceiver = null;

            ThreadingController.BeginRead();
            if (i < InputReceivers.Count)
            {
                inputReceiver = InputReceivers[i];
            }
            ThreadingController.FinishRead();

            if (null == inputReceiver)
            {
                continue;
            }

            inputReceiver.Disable();
        }
    }

    /**
    Activates the user at the given index and returns either the activated user, or a new one if it didn't exist
    */
    public static LocalUser ActivateUser(SignedInGamer gamer)
    {
        // A user with this PlayerIndex is reused with its receivers intact. Only auto-activating
        // receivers are re-enabled.
        LocalUser user = GetUser(gamer.PlayerIndex);
        if (null != user)
        {
            user.Activate(gamer);
            return user;
        }

        LocalUser newUser = new LocalUser(gamer);
        ThreadingController.BeginWrite(newUser);
        newUser.bActive = true;
        ThreadingController.FinishWrite(newUser);
        return newUser;
    }

    /**
    Returns the LocalUser at the given index
    */
    public static LocalUser GetUser(PlayerIndex playerIndex)
    {
        ThreadingController.BeginRead();
        LocalUser user = Users[(int)playerIndex];
        ThreadingController.FinishRead();

        return user;
    }

    /**
    Returns the LocalUser corresponding to the given SignedInGamer
    */
    public static LocalUser GetUser(SignedInGamer gamer)
    {
        ThreadingController.BeginRead();

        LocalUser returnVal = null;

        // Every slot is scanned and the last match wins. The assert flags two gamers that claim
        // one PlayerIndex.
        foreach (var user in Users)
        {
            if (null != user)
            {
                if (gamer == user.Gamer)
                {
                    returnVal = user;
                }
                else
                {
                    Logger.Assert(gamer.PlayerIndex != user.Gamer.PlayerIndex, "Two SignedInGamers have the same PlayerIndex", false);
                }
            }
        }

        ThreadingController.FinishRead();

        return returnVal;
    }

    /**
    Clears the array index corresponding to the PlayerIndex in the SignedInGamer
    */
    public static void DeactivateUser(PlayerIndex player)
    {
        ThreadingController.BeginRead();

        // The slot is not null-checked, so deactivating an index that never got a user throws a
        // NullReferenceException.
        LocalUser user = Users[(int)player];

        ThreadingController.FinishRead();

        user.Deactivate();
    }

    public IInputSpoofer GetInputSpoofer()
    {
        ThreadingController.BeginRead();
        IInputSpoofer inputSpoofer = InputSpoofer;
        ThreadingController.FinishRead();

        return inputSpoofer;
    }

    /**
    Adds a new input receiver to the local user. Local users can have multiple input receivers of the same type. They all receive all of the commands. They are invoked in the order
    that they are registered.
    */
    public void AddInputReceiver(InputReceiver receiver)
    {
        Type classType = receiver.GetType();

        // Compute the class instance index
        ThreadingController.BeginRead();
        // Counts the existing receivers of the exact same runtime type, so ClassInstanceIndex is
        // 1-based. For example, adding a third receiver of one type gives it 3.
        int instanceIndex = 0;
        for (int i = 0; i < InputReceivers.Count; ++i)
        {
            InputReceiver current = InputReceivers[i];
            if (current.GetType() == classType)
            {
                instanceIndex++;
            }
        }
        ThreadingController.FinishRead();

        // Store the class instance index
        receiver.ClassInstanceIndex = 1 + instanceIndex;

        // The count is taken and the add is made under separate locks, so two concurrent adds of
        // one type can be given the same index.
        ThreadingController.BeginWrite(this);

        // Store the receiver
        InputReceivers.Add(receiver);

        ThreadingController.FinishWrite(this);
    }

    /**
    Removes a input receiver to the local player
    */
    public void RemoveInputReceiver(InputReceiver receiver)
    {
        VerifyIntegrity();

        Type classType = receiver.GetType();

        ThreadingController.BeginWrite(this);

        // Find the receiver and fix up the instance variables of all other instances of this class
        bool bFound = false;
        // Later receivers of the same type move down by one so indices stay contiguous. For
        // example, removing index 2 of 1, 2, 3 turns 3 into 2.
        int foundIndex = -1;
        for (int i = 0; i < InputReceivers.Count; ++i)
        {
            InputReceiver current = InputReceivers[i];
            if (current.GetType() == classType)
            {
                // receiver needs to have its class instance index fixed up
                if (bFound)
                {
                    current.ClassInstanceIndex--;
                }
                // We already found the receiver
                else if (current == receiver)
                {
                    bFound = true;
                    foundIndex = i;
                }
            }
        }

        if (bFound)
        {
            // reset instance index immediately, since base class will also attempt to do this in another thread
            receiver.ClassInstanceIndex = -1;

            // Remove this input receiver from the array
            InputReceivers.Remove(foundIndex);
        }
        else
        {
            // Removing a receiver that is not registered leaves the list unchanged and only logs
            // and asserts.
            System.Console.WriteLine("Tried to remove an input receiver of class " + classType + " from local client " + Gamer.Gamertag + ", but it was not found");
            Logger.Assert(bFound, "Could not find input receiver to remove it", false);
        }

        ThreadingController.FinishWrite(this);

        VerifyIntegrity();
    }

    /**
    Removes all input receivers of the given type
    */
    public void RemoveInputReceivers(Type receiverType)
    {
        ThreadingController.BeginWrite(this);

        // remove all input receivers of type receiverType
        for (int i = 0; i < InputReceivers.Count; ++i)
        {
            InputReceiver inputReceiver = InputReceivers[i];
            if (inputReceiver.GetType() != receiverType)
            {
                continue;
            }

            // The index steps back after each removal so the element that shifted into slot i is
            // still tested.
            InputReceivers.Remove(i);
            --i;
        }

        ThreadingController.FinishWrite(this);
    }

    /**
    Returns the current number of input receivers
    */
    public int GetNumInputReceivers()
    {
        ThreadingController.BeginRead();
        int numInputReceivers = InputReceivers.Count;
        ThreadingController.FinishRead();

        return numInputReceivers;
    }

    /**
    Gets the input receiver at the given index
    */
    public InputReceiver GetInputReceiver(int index)
    {
        ThreadingController.BeginRead();
        InputReceiver inputReceiver = InputReceivers[index];
        ThreadingController.FinishRead();

        return inputReceiver;
    }

    /**
    Returns an input receiver of the given type. Returns null if there are none.
    */
    public T GetInputReceiver<T>() where T : InputReceiver
    {
        ThreadingController.BeginRead();

        T inputReceiver;

        // return the first input receiver that matches the type
        {
            inputReceiver = null;

            for (int i = 0; i < InputReceivers.Count; ++i)
            {
                if (InputReceivers[i] as T != null)
                {
                    inputReceiver = (T) InputReceivers[i];
                    break;
                }
            }
        }

        ThreadingController.FinishRead();

        return inputReceiver;
    }

    /**
    Receives the next input from all input receivers
    */
    public void ReceiveInput()
    {
        ThreadingController.BeginRead();
        // Receivers are called with no lock held so ReceivePlayerInput can add or remove
        // receivers. Any added during the loop are not called this pass.
        int numInputReceivers = InputReceivers.Count;
        ThreadingController.FinishRead();

        for (int i = 0; i < numInputReceivers; ++i)
        {
            InputReceiver inputReceiver = null;
            ThreadingController.BeginRead();
            if (i < InputReceivers.Count)
            {
                inputReceiver = InputReceivers[i];
            }
            ThreadingController.FinishRead();

            if (inputReceiver != null && inputReceiver.IsEnabled())
            {
                inputReceiver.ReceivePlayerInput(InputState);
            }
        }
    }


    /**
    Ensures that the input receivers list doesn't have any null values
    */
    public void VerifyIntegrity()
    {
        ThreadingController.BeginRead();

        int numInputReceivers = InputReceivers.Count;

        for (int i = 0; i < InputReceivers.Count; ++i)
        {
            Logger.Assert(null != InputReceivers[i], "LocalUser has null input receiver in array", false);
        }

        // The count was read under the same read lock, so a difference means the list was changed
        // without taking the write lock.
        Logger.Assert(numInputReceivers == InputReceivers.Count, "LocalUser.InputReceivers count changed in a non-thread-safe way", false);

        ThreadingController.FinishRead();
    }

    /**
    Returns true if this user is active
    */
    public bool IsActive()
    {
        // Read without the lock, so the value may lag a concurrent Activate or Deactivate.
        return bActive;
    }
}

}
