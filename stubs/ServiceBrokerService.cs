// Stand-in for the client of the service broker, an outside server that can't be had here:
// it sends Notify(experimentID) as a SOAP call to Url. stubs/broker/ServiceBroker.asmx stands in for the broker itself.
namespace iLabs.Architecture.ServiceBrokerAPI
{
	using System.Web.Services;
	using System.Web.Services.Protocols;

	[WebServiceBinding(Name = "ServiceBrokerServiceSoap", Namespace = "http://servicebroker.example")]
	public class ServiceBrokerService : SoapHttpClientProtocol
	{
		[SoapDocumentMethod("http://servicebroker.example/Notify")]
		public void Notify(int experimentID)
		{
			Invoke("Notify", new object[] { experimentID });
		}
	}
}
