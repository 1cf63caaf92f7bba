using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using GameWork;

namespace Inversion2DEditor
{
    /// <summary>
    /// [Interop]
    /// Editor operations for selection, change notification and edit transactions.
    /// </summary>
    public interface IEditor
    {
        void ClearSelectedObjects();

        void SetSelectedObjects( EditableObject[] selectedObjects );

        void SelectObject(EditableObject obj, ESelectionUpdate updateType);

        void BoxSelectObjects(Vector2 topLeft, Vector2 bottomRight);

        void NotifyCreated(EditableObject obj);

        void NotifyDeleted(EditableObject obj);

        void NotifyEdited(EditableObject obj);

        bool BeginEditTransaction();

        bool FinishEditTransaction();

        bool IsDirty();
    };


    /// <summary>
    /// [Interop]
    /// How a selection request modifies the current selection.
    /// </summary>
    public enum ESelectionUpdate
    {
        Replace,
        Add,
        Remove,
        ReplaceIfNotSelected,
        Unused
    }

    /// <summary>
    /// [Interop]
    /// Transaction type being edited
    /// </summary>
    public enum ETransactionType
    {
        Create,
        Delete,
        Edit
    }

    public struct TransactionObjectState
    {
        /// <summary>
        /// This holds a snapshot of the object captured when the transaction begins.
        /// </summary>
        public EditableObject InitialState;
        /// <summary>
        /// This keeps the most recent accepted transform, so an edit can fall back to it.
        /// </summary>
        public Matrix LastValidTransform;
    }

    /// <summary>
    /// Window messages that are relevant to viewport behavior
    /// </summary>
    public enum EWindowMsg
    {
        /// <summary>
        /// These values match the Win32 message codes, so raw message ids can be cast directly to
        /// this enum.
        /// </summary>
        WM_KEYDOWN = 256,       // 0x0100
        WM_KEYUP = 257,         // 0x0101
        /// <summary>
        /// MOUSEFIRST and MOUSELAST alias the first and last mouse messages, so a range check
        /// between them catches all mouse input.
        /// </summary>
        WM_MOUSEFIRST = 512,    // 0x0200
        WM_MOUSEMOVE = 512,     // 0x0200
        WM_LBUTTONDOWN = 513,   // 0x0201
        WM_LBUTTONUP = 514,     // 0x0202
        WM_LBUTTONDBLCLK = 515, // 0x0203
        WM_RBUTTONDOWN = 516,   // 0x0204
        WM_RBUTTONUP = 517,     // 0x0205
        WM_RBUTTONDBLCLK = 518, // 0x0206
        WM_MBUTTONDOWN = 519,   // 0x0207
        WM_MBUTTONUP = 520,     // 0x0208
        WM_MBUTTONDBLCLK = 521, // 0x0209
        WM_MOUSEWHEEL = 522,    // 0x020A
        WM_XBUTTONDOWN = 523,   // 0x020B
        WM_XBUTTONUP = 524,     // 0x020C
        WM_XBUTTONDBLCLK = 525, // 0x020D
        WM_MOUSELAST = 525,     // 0x020D
    }
}
