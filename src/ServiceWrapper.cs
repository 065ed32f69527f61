using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a net.tcp channel of contract T to the application server at valueA (host name) and
    /// valueB (port). The endpoint path is the contract's name, and the binding has no security.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private readonly ChannelFactory<T> factory;

        public ServiceWrapper(string valueA, string valueB)
        {
            factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress($"net.tcp://{valueA}:{valueB}/{typeof(T).Name}"));
        }

        public T Channel
        {
            get { return factory.CreateChannel(); }
        }
    }
}
