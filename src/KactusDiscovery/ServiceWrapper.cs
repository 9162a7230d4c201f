using System.ServiceModel;

namespace KactusDiscovery
{
    //Canal WCF hacia el servidor de aplicaciones Kactus: valueA es el servidor, valueB el puerto
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            EndpointAddress address = new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name);
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address);
            factory.Open();
            Channel = factory.CreateChannel();
        }
    }
}
