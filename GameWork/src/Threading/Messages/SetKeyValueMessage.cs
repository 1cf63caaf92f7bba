/*
 * A thread message that carries one string key and value from the source thread to the target
 * thread.
 */
namespace GameWork.Threading.Messages
{
    public class SetKeyValueMessage : ThreadMessage
    {
        public string Key;
        public string Value;
        
        public SetKeyValueMessage( string key, string value, EThreadID source, EThreadID target )
            : base( 0, (int)source, (int)target )
        {
            Key = key;
            Value = value;
        }
    }
}
