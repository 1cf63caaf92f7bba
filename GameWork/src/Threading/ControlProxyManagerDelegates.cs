using System.Linq;

namespace GameWork.Threading
{
    /// <summary>
    /// Called when a proxy object is added to a control proxy manager.
    /// </summary>
    public delegate void ProxyAdditionFunc(ControlProxyManager Mgr);

    /// <summary>
    /// Called when a proxy object is removed from a control proxy manager.
    /// </summary>
    public delegate void ProxyDeletionFunc(ControlProxyManager Mgr);
}
