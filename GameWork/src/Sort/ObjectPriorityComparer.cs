/*
 * Orders ObjectPrioritySortInfo entries by descending Priority; equal priorities compare as zero.
 */
using GameWork.Types;


namespace GameWork.Sort {
#region Comparers


struct ObjectPriorityComparer : TypeComparer<ObjectPrioritySortInfo, ObjectPrioritySortInfo>
{
    public int Compare(ObjectPrioritySortInfo a, ObjectPrioritySortInfo b)
    {
        float priorityA = a.Priority, priorityB = b.Priority;


        //sort highest priority first
        if (priorityA != priorityB)
        {
            // Example: priorities 5 and 2 give -1, so 5 sorts first.
            return priorityA > priorityB ? -1 : 1;
        }
        else
        {
            return 0;
        }

    }
}


#endregion


}

//namespace
