// Part of the XNA Framework stand-in (stubs/Xna, see README.md).
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework
{
    public class GameServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// Unlike XNA, there is no RemoveService and no check that provider implements type.
        /// </summary>
        public void AddService(Type type, object provider)
        {
            lock (services)
                services.Add(type, provider);
        }

        public object GetService(Type type)
        {
            object provider;
            lock (services)
                return services.TryGetValue(type, out provider) ? provider : null;
        }
    }
}
