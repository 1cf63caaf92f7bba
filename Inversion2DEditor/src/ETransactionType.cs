/*
 * Kinds of editor transaction: undefined, edit, create or delete.
 */
using GameWork;

namespace Inversion2DEditor
{
    public enum ETransactionType
    {
        TT_Undefined,
        TT_Edit,
        TT_Create,
        TT_Delete
    }
}
