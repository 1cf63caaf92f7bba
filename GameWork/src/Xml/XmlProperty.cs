/*
 * A property name paired with its value, both held as strings.
 */
namespace GameWork.Xml
{
    public struct XmlProperty
    {
        public string Name;
        public string Value;
    }
}
