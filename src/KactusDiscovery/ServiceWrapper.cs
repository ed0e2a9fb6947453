/*
 * Creates, once in the constructor, a WCF channel for contract T over unsecured net.tcp at
 * servidor:puerto followed by T's type name.
 */
namespace KactusDiscovery
{
	using System.ServiceModel;

	public class ServiceWrapper<T>
	{
		public T Channel { get; private set; }

		public ServiceWrapper(string servidor, string puerto)
		{
			var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + typeof(T).Name));
			Channel = factory.CreateChannel();
		}
	}
}
