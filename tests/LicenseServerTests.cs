using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using LicenseCodes;
using LicenseServerStandIn;
using Xunit;
using Provider = Licensing.MachineKeyLicenseProvider;

namespace Licensing.Tests
{
	public class LicenseServerTests
	{
		private static int FreePort()
		{
			// Port 0 lets the system choose a free port. The listener is stopped so the server can
			// bind it, though another process could take it first.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Export, upgrade and activation prompts are off so no UI appears during tests.
		/// </summary>
		private static Provider.LicenseDataLoader QuietLoader()
		{
			Provider.LicenseDataLoader loader = new Provider.LicenseDataLoader();
			loader.AllowExport = false;
			loader.AllowUpgradePrompt = false;
			loader.ShowActivationPrompt = false;
			return loader;
		}

		private static LicenseStatus AskSoap(string serverUrl)
		{
			Provider.LicenseDataLoader loader = QuietLoader();
			loader.ServerUrl = serverUrl;
			LicenseStatus status = LicenseStatus.Valid;
			Assert.False(Provider.TryLoadLicense(new byte[32], new byte[16], new byte[] { 1, 2, 3 }, loader, loader, ref status, false));
			return status;
		}

		[Fact]
		public void SoapServerRefusesAndUnansweredAddressRejects()
		{
			int soapPort = FreePort();
			// An address on a port where nothing listens.
			string dead = RefusingLicenseServer.SoapAddress(FreePort());
			using (RefusingLicenseServer.Start(soapPort, FreePort()))
			{
				Assert.Equal(LicenseStatus.Blocked, AskSoap(RefusingLicenseServer.SoapAddress(soapPort)));
				Assert.Equal(LicenseStatus.Rejected, AskSoap(dead));
				// In a semicolon-separated list the unanswered address is passed over, and the
				// refusing server's answer decides the status.
				Assert.Equal(LicenseStatus.Blocked, AskSoap(dead + ";" + RefusingLicenseServer.SoapAddress(soapPort)));
			}
		}

		[Fact]
		public void FloatingLicenseRefusedRegistersNoSession()
		{
			int tcpPort = FreePort();
			using (RefusingLicenseServer.Start(FreePort(), tcpPort))
			{
				Provider.LicenseDataLoader loader = QuietLoader();
				loader.FallbackUrl = RefusingLicenseServer.TcpAddress(tcpPort);
				LicenseStatus status = LicenseStatus.Valid;
				string sessionToken;
				// A refused floating licence must report Blocked, return an empty session token
				// and register no session.
				Assert.False(Provider.TryActivateRemoteLicense(new byte[32], new byte[16], loader, loader, ref status, false, false, out sessionToken, SecurityMode.None, null));
				Assert.Equal(LicenseStatus.Blocked, status);
				Assert.Equal("", sessionToken);
				Assert.Empty(Provider.LicenseSession.sessions);
			}
		}
	}
}
