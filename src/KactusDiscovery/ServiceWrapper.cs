using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a channel of contract T to the application server at net.tcp://{host}:{port}/{name of T}.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        /// <param name="valueA">The application server's host name.</param>
        /// <param name="valueB">The application server's port.</param>
        public ServiceWrapper(string valueA, string valueB)
        {
            // The contract requires a session, which net.tcp gives.
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name));
            Channel = factory.CreateChannel();
        }
    }
}
