/*
 * Keeps one shared registry of three delegate kinds: plain callbacks taking an owner, UI callbacks
 * taking a screen and player, and UI update functions that also get an item and game time. Each
 * kind has its own table and a register/get pair that build keys the same way:
 * "context::MethodName", or the bare method name when the context is empty. Lookups try the
 * qualified key first and then fall back to the bare name, so entries registered with an empty
 * context serve as global defaults.
 */
using System.Collections;
using GameWork.UI;
using Microsoft.Xna.Framework;

namespace GameWork.Callbacks
{
    public class CallbackManager
    {

        private static CallbackManager Singleton;
        /// <summary>
        /// Builds the instance on the first call and returns that same one afterwards; the private
        /// constructor leaves this as the only way to get it.
        /// </summary>
        public static CallbackManager GetManager()
        {
            if (Singleton == null)
            {
                Singleton = new CallbackManager();
            }
            return Singleton;
        }

        public delegate void CallbackFunction(object owner);
        public delegate void UICallbackFunction(UIScreen screen, PlayerIndex player);
        
        public delegate void UIUpdateFunction(UIRenderableItem item,
                                              UIScreen screen, PlayerIndex player, GameTime time);

        protected Hashtable CallbackTable = new Hashtable();
        protected Hashtable UICallbackTable = new Hashtable();
        protected Hashtable UIUpdateFuncTable = new Hashtable();

        private CallbackManager()
        {
        }

        /// <summary>
        /// Registers a callback.
        /// </summary>
        /// <param name="context">The context, the name of the class registering the function.</param>
        /// <param name="del">The function.</param>
        public void RegisterCallback(string context, CallbackFunction del)
        {

            // Only the method name goes into the key, so OnStart registered under "Menu" becomes
            // "Menu::OnStart" and under "" just "OnStart"; a null context throws on Length.
            string key = ((context.Length > 0) ? (context + "::" + del.Method.Name) : (del.Method.Name));
            CallbackFunction p = (CallbackFunction)CallbackTable[key];
            // The first delegate stored under a key stays, and later registrations with that key
            // are ignored rather than replacing it.
            if (p == null)
            {
                CallbackTable[key] = del;
            }
        }

        /// <summary>
        /// Gets a Callback with the given context and name.
        /// </summary>
        public CallbackFunction GetCallback(string context, string name)
        {
            // GetCallback("Hud", "OnStart") misses "Hud::OnStart" and returns the entry under
            // "OnStart", or null when neither key exists, since Hashtable yields null for a
            // missing key.
            string key = (context + "::" + name);
            CallbackFunction func = (CallbackFunction)CallbackTable[key];
            if (func != null)
            {
                return func;
            }
            // else no context found try the just name with no context (gloabl scope)
            return (CallbackFunction)CallbackTable[name];
        }

        public void RegisterUICallback(string context, UICallbackFunction del)
        {
            string key = (context.Length > 0) ? (context + "::" + del.Method.Name) :  del.Method.Name;
            UICallbackFunction func = (UICallbackFunction)UICallbackTable[key];
            if (func == null)
            {
                UICallbackTable[key] = del;
            }
        }

        public UICallbackFunction GetUICallback(string context, string name)
        {
            string key = (context + "::" + name);
            UICallbackFunction func = (UICallbackFunction)UICallbackTable[key];
            if (func != null)
            {
                return func;
            }
            // else no context found try the just name with no context (gloabl scope)
            return (UICallbackFunction)UICallbackTable[name];
        }

        public void RegisterUIUpdateFunc(string context, UIUpdateFunction del)
        {
            string key = (context.Length > 0) ? (context + "::" + del.Method.Name) :  del.Method.Name;
            UIUpdateFunction func = (UIUpdateFunction)UIUpdateFuncTable[key];
            if (func == null)
            {
                UIUpdateFuncTable[key] = del;
            }
        }

        public UIUpdateFunction GetUIUpdateFunc(string context, string name)
        {
            string key = (context + "::" + name);
            UIUpdateFunction func = (UIUpdateFunction)UIUpdateFuncTable[key];
            if (func != null)
            {
                return func;
            }
            // else no context found try the just name with no context (gloabl scope)
            return (UIUpdateFunction)UIUpdateFuncTable[name];
        }

    }
}
