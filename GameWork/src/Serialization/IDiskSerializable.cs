using System;
using System.Linq;
using GameWork.Serialization;

namespace GameWork.Serialization
{
    /// <summary>
    /// This is the interface to inherit from if we wish to have the custom serializer serialize our object. 
    /// This behaves similar (but not identical to) ISerializable
    /// </summary>
    public interface IDiskSerializable
    {
        /// <summary>
        /// This function is called before any serialization begins (this is called in depth-first order). 
        /// Objects should perform any pre-processing of class data here
        /// </summary>
        void PreSave();

        /// <summary>
        /// This function is called after all serialization has completed for this object (in depth first order).
        /// </summary>
        void PostSave();

        /// <summary>
        /// After the file has been read, the dependencies for each object are loaded (bottom-up depth-first)
        /// </summary>
        void LoadDependencies();

        /// <summary>
        /// Object has been fully serialized, and references resolved
        /// </summary>
        void PostLoad();

        /// <summary>
        /// This function is the opposite of the constructor. Here an object may put custom serialization code.
        /// </summary>
        void Serialize(DiskSerializer serializer);
    }
}
