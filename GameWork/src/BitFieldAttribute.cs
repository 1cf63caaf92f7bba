/*
 * Declares an attribute allowed only on enum declarations, carrying a single integer file-version
 * field that is set by name where the attribute is applied.
 */
using System;

namespace GameWork
{
    /// <summary>
    /// Marks an enum as a bit field, and records the file version from which it is stored as one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class BitFieldAttribute : Attribute
    {
        public int ConversionToBitfieldFileVersion;
    }
}
