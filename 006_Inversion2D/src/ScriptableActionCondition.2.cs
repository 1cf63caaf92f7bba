using GameWork;
using GameWork.Core.Commands;
using GameWork.ScriptStateMachine;
using GameWork.Serialization;

namespace Inversion2D
{
}
