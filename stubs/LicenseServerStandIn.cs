// A stand-in for the licence server, which is outside code and not part of this source. It answers
// the library's two clients on 127.0.0.1, the SOAP client (LicenseServerClient) and the WCF client
// of floating licences (ILicenseService over net.tcp), and refuses every request: each answer's
// first byte is 1.
using System;
using System.Configuration;
using System.ServiceModel;

namespace LicenseServerStandIn
{
	[ServiceContract(Namespace = "http://tempuri.org/")]
	public interface ILicenseServiceSoap
	{
		[OperationContract(Action = "http://tempuri.org/RequestLicense")]
		[XmlSerializerFormat]
		byte[] RequestLicense(byte[] request);
	}

	[ServiceContract(Name = "ILicenseService")]
	public interface ILicenseService
	{
		[OperationContract]
		byte[] ActivateLicense(byte[] request);
	}

	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class RefusingLicenseServer : ILicenseServiceSoap, ILicenseService
	{
		/// <summary>
		/// The first byte says what a request is: 0 asks for a licence, 1 pings a seat, 2 releases
		/// it. Each is refused.
		/// </summary>
		private static byte[] Refuse(byte[] request)
		{
			Console.WriteLine("refused a request of kind {0}", request != null && request.Length > 0 ? request[0] : -1);
			return new byte[] { 1 };
		}

		public byte[] RequestLicense(byte[] request)
		{
			return Refuse(request);
		}

		public byte[] ActivateLicense(byte[] request)
		{
			return Refuse(request);
		}

		/// <summary>
		/// Opens both endpoints: SOAP at http://127.0.0.1:soapPort/LicenseService, WCF at
		/// net.tcp://127.0.0.1:tcpPort/LicenseService.
		/// </summary>
		public static ServiceHost Start(int soapPort, int tcpPort)
		{
			ServiceHost host = new ServiceHost(new RefusingLicenseServer());
			host.AddServiceEndpoint(typeof(ILicenseServiceSoap), new BasicHttpBinding() { HostNameComparisonMode = HostNameComparisonMode.Exact }, SoapAddress(soapPort));
			host.AddServiceEndpoint(typeof(ILicenseService), new NetTcpBinding(SecurityMode.None), TcpAddress(tcpPort));
			host.Open();
			return host;
		}

		public static string SoapAddress(int port)
		{
			return "http://127.0.0.1:" + port + "/LicenseService";
		}

		public static string TcpAddress(int port)
		{
			return "net.tcp://127.0.0.1:" + port + "/LicenseService";
		}

		public static void Main()
		{
			int soapPort = int.Parse(ConfigurationManager.AppSettings["SoapPort"]);
			int tcpPort = int.Parse(ConfigurationManager.AppSettings["TcpPort"]);
			using (Start(soapPort, tcpPort))
			{
				Console.WriteLine("refusing licence requests at {0} and {1}; Ctrl+C stops", SoapAddress(soapPort), TcpAddress(tcpPort));
				System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
			}
		}
	}
}
