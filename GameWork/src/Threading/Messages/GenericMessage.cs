/*
 * A thread message that carries a name and an arbitrary payload between the given source and
 * target threads. GetName reports the name, and bProcessingOptional sets the base's
 * optional-processing flag.
 */
namespace GameWork.Threading.Messages
{
    public class GenericMessage : ThreadMessage
    {
        public string MessageName;
        public object Payload;

        public GenericMessage( string messageName, object payload, EThreadID source, EThreadID target, bool bProcessingOptional = false )
            : base( 1, (int)source, (int)target )
        {
            MessageName = messageName;
            Payload = payload;
            bOptionalProcessing = bProcessingOptional;
        }

        public override string GetName()
        {
            return MessageName;
        }
    }
}
