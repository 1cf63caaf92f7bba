/*
 * Logging contract that takes string or StringBuilder messages, plus Update, Flush and Close.
 */
using System.Text;

namespace GameWork
{
    public interface ILogger
    {
        void Log(string msg);
        void Log(StringBuilder msg);
        void Update();
        void Flush();
        void Close();
    }
}
