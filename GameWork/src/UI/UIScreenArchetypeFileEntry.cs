using System.Xml.Serialization;

namespace GameWork.UI
{
    /// <summary>
    /// Maps an archetype name to the type name used when loading it.
    /// </summary>
    [System.Serializable]
    public struct UIScreenArchetypeFileEntry
    {
        public string Name;     // Name of the archetype
        public string Type;     // Type of the archetype for loading
    }
}
