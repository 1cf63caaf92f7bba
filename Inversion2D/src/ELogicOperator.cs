/*
 * Two-way logic operator choice: And or Or.
 */
using GameWork;

namespace Inversion2D
{
    public enum ELogicOperator
    {
        And,
        Or,
    }
}
