namespace GameWork.Types
{
    /// <summary>
    /// These objects can have cheap, shallow duplicates made
    /// </summary>
    public interface IDuplicatable
    {
        /// <summary>
        /// Makes a shallow copy of the object (copying all references)
        /// </summary>
        /// <returns></returns>
        object Duplicate();
    }
}
