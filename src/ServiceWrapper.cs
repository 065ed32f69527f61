using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a net.tcp channel of contract T to the application server at host and port. The
    /// endpoint path is the contract's name, and the binding has no security.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private readonly ChannelFactory<T> factory;

        public ServiceWrapper(string host, string port)
        {
            factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress($"net.tcp://{host}:{port}/{typeof(T).Name}"));
        }

        public T Channel
        {
            get { return factory.CreateChannel(); }
        }
    }
}
