/*
 * Keeps one process-wide table of objects keyed by string so UI code can share values, including a
 * text clipboard stored under the key "Clipboard".
 */
using System;
using System.Collections.Generic;

namespace GameWork.UI
{
    public static class UIDataStash
    {
        private static Dictionary<string, Object> StashLookup = new Dictionary<string, Object>();

        /// <summary>
        /// dataType is not used here; a missing key yields null.
        /// </summary>
        public static Object GetData( string key, Type dataType )
        {
            Object data = null;
            StashLookup.TryGetValue( key, out data );
            return data;
        }

        public static Object GetOrCreateData( string key, Type dataType )
        {
            Object data = GetData( key, dataType );
            // A stored null counts as missing and gets replaced.
            if ( data == null )
            {
                // Needs a public parameterless constructor on dataType.
                data = Activator.CreateInstance( dataType );
                StashLookup[key] = data;
            }
            return data;
        }

        public static void SetData( string key, Object data )
        {
            StashLookup[ key ] = data;
        }

        public static string GetClipboard()
        {
            // The cast throws if something other than a string was stored under this key.
            return (string)GetData( "Clipboard", typeof( string ) );
        }

        public static void SetClipboard( string text )
        {
            SetData( "Clipboard", text );
        }
    }
}
