/*
 * Holds an array of input bindings, which starts empty rather than null.
 */
using GameWork;
using GameWork.Input;

namespace Inversion2D.UI
{
    public class ControlBindings
    {
        public InputBinding[] Bindings = new InputBinding[0];

        public ControlBindings()
        {
        }
    }
}
