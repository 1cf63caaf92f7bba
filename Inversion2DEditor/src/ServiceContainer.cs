namespace Inversion2DEditor
{
    /// <summary>
    /// A service container similar to XNA's GameServiceContainer, but using
    /// Dictionary instead of List so it has O(1) instead of O(n) algorithmic complexity.
    /// </summary>
    public class ServiceContainer : System.IServiceProvider
    {
        System.Collections.Generic.Dictionary<
            System.Type, object> services =
            new System.Collections.Generic.Dictionary<
                System.Type, object>();


        public void AddService<T>(T service)
        {
            // Dictionary.Add throws if a service of the same type is already registered.
            services.Add(typeof(T), service);
        }


        public void RemoveService(System.Type serviceType)
        {
            services.Remove(serviceType);
        }


        /// <summary>
        /// Returns null for an unknown type, as IServiceProvider expects. Services are keyed by the
        /// T they were added with, not by their runtime type.
        /// </summary>
        public object GetService(System.Type serviceType)
        {
            object service;

            services.TryGetValue(serviceType, out service);

            return service;
        }
    }
}
