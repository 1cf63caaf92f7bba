namespace GameWork.Types
{
    /// <summary>
    /// Compares types passed in by value, which probably doesn't involve much
    /// retrieving of the objects themselves
    /// </summary>
    /// <typeparam name="T1">The type of data for a</typeparam>
    /// <typeparam name="T2">The other object</typeparam>
    public interface TypeComparer<T1, T2>
    {
        /// <summary>
        /// Compares two types, passing in their arguments by value.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns>Returns 0 if the objects are considered equivalent, a negative value if a is "smaller" than b in some context, or a non-zero value if a is larger than b in some context</returns>
        int Compare(T1 a, T2 b);
    }

    /// <summary>
    /// Compares two types by reference
    /// </summary>
    public interface TypeRefComparer<T1, T2>
    {
        /// <summary>
        /// Same contract as Compare, with the arguments passed by ref so large structs are not
        /// copied.
        /// </summary>
        int Compare(ref T1 a, ref T2 b);
    }
}
