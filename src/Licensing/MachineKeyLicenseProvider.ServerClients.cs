using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.ServiceModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Licensing
{
	internal partial class MachineKeyLicenseProvider : LicenseProvider
	{
		/// <summary>
		/// The first byte of a request to a licence server says what it is: 0 asks for the licence,
		/// as TryLoadLicense and TryActivateRemoteLicense build it; these two keep and end a seat.
		/// </summary>
		private const byte pingRequest = 1;

		private const byte releaseRequest = 2;

		internal class LicenseChangedEventArgs : EventArgs
		{
		}

		/// <summary>
		/// The licence server's SOAP client.
		/// </summary>
		[WebServiceBinding(Name = "LicenseServiceSoap", Namespace = "http://tempuri.org/")]
		internal class LicenseServerClient : SoapHttpClientProtocol
		{
			public LicenseServerClient(string url)
			{
				Url = url;
			}

			[SoapDocumentMethod("http://tempuri.org/RequestLicense", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
			public byte[] RequestLicense(byte[] request)
			{
				object[] results = Invoke("RequestLicense", new object[] { request });
				return (byte[])results[0];
			}
		}

		/// <summary>
		/// The licence server's WCF contract for floating licences.
		/// </summary>
		[ServiceContract]
		internal interface ILicenseService
		{
			[OperationContract]
			byte[] ActivateLicense(byte[] request);
		}

		/// <summary>
		/// A ping or release request: the kind, the nonce of the activation and the licence id.
		/// </summary>
		private static byte[] BuildSeatRequest(byte kind, ulong nonce, Guid licenseId)
		{
			byte[] request = new byte[25];
			request[0] = kind;
			Array.Copy(BitConverter.GetBytes(nonce), 0, request, 1, 8);
			Array.Copy(licenseId.ToByteArray(), 0, request, 9, 16);
			return request;
		}

		/// <summary>
		/// A server that refuses a seat it granted blocks the licence and ends the program.
		/// </summary>
		private static void EndSeat(LicenseDataLoader loader)
		{
			LicenseHost.HostContext.Current().SetStatus(LicenseCodes.LicenseStatus.Blocked);
			HandleBlockedLicense(loader);
		}

		private static bool IsRefusal(byte[] response)
		{
			return response != null && response.Length > 0 && response[0] == 1;
		}

		/// <summary>
		/// Keeps the seat of a licence checked through LicenseServerClient: pings the server that
		/// answered on pingTimer, and ends the seat when the server refuses.
		/// </summary>
		internal class HeartbeatSender
		{
			internal static HeartbeatSender Current;

			internal System.Threading.Timer pingTimer;

			private ulong nonce;

			private Guid licenseId;

			private string serverUrl;

			private LicenseDataLoader loader;

			public HeartbeatSender(ulong nonce, byte[] fingerprint, Guid licenseId, int licenseCount, string serverUrl, int intervalSeconds, LicenseDataLoader loader)
			{
				this.nonce = nonce;
				this.licenseId = licenseId;
				this.serverUrl = serverUrl;
				this.loader = loader;
			}

			internal void CheckTimeout(object state)
			{
				byte[] response;
				try
				{
					response = new LicenseServerClient(serverUrl).RequestLicense(BuildSeatRequest(pingRequest, nonce, licenseId));
				}
				catch
				{
					// A server that does not answer is asked again at the next interval.
					return;
				}
				if (IsRefusal(response))
				{
					StopPinging();
					EndSeat(loader);
				}
			}

			internal void StopPinging()
			{
				if (pingTimer != null)
				{
					pingTimer.Dispose();
				}
			}
		}

		/// <summary>
		/// A floating licence's seat on a WCF licence server: pinged on heartbeatTimer, ended when
		/// the server refuses, released at process exit.
		/// </summary>
		internal class LicenseSession
		{
			internal static readonly Dictionary<string, LicenseSession> sessions = new Dictionary<string, LicenseSession>();

			internal string serviceAddress;

			internal NetTcpBinding binding;

			internal NetworkCredential credentials;

			internal string sessionToken;

			internal System.Threading.Timer heartbeatTimer;

			private ulong nonce;

			private Guid licenseId;

			private LicenseDataLoader loader;

			private ILicenseService service;

			private ChannelFactory<ILicenseService> factory;

			public LicenseSession(ulong nonce, byte[] fingerprint, Guid licenseId, int licenseCount, string serviceAddress, int intervalSeconds, LicenseDataLoader loader, ILicenseService service, ChannelFactory<ILicenseService> factory)
			{
				this.nonce = nonce;
				this.licenseId = licenseId;
				this.serviceAddress = serviceAddress;
				this.loader = loader;
				this.service = service;
				this.factory = factory;
				sessionToken = Guid.NewGuid().ToString();
			}

			internal static void RegisterSession(string token, LicenseSession session)
			{
				lock (sessions)
				{
					sessions[token] = session;
				}
			}

			/// <summary>
			/// The heartbeat timer's callback; with state true, as at process exit, it releases the
			/// seat instead of pinging it.
			/// </summary>
			internal void Ping(object state)
			{
				bool release = state is bool && (bool)state;
				byte[] response;
				try
				{
					response = Send(BuildSeatRequest(release ? releaseRequest : pingRequest, nonce, licenseId));
				}
				catch
				{
					return;
				}
				if (release)
				{
					Dispose();
				}
				else if (IsRefusal(response))
				{
					Dispose();
					EndSeat(loader);
				}
			}

			/// <summary>
			/// A faulted channel is opened again from the session's address, binding and credentials.
			/// </summary>
			private byte[] Send(byte[] request)
			{
				try
				{
					return service.ActivateLicense(request);
				}
				catch (CommunicationException)
				{
					factory.Abort();
					factory = new ChannelFactory<ILicenseService>(binding, new EndpointAddress(serviceAddress));
					if (credentials != null)
					{
						factory.Credentials.Windows.ClientCredential = credentials;
					}
					service = factory.CreateChannel();
					return service.ActivateLicense(request);
				}
			}

			private void Dispose()
			{
				heartbeatTimer.Dispose();
				factory.Abort();
				lock (sessions)
				{
					sessions.Remove(sessionToken);
				}
			}

			internal static void DisposeAll()
			{
				foreach (LicenseSession session in Snapshot())
				{
					session.Dispose();
				}
			}

			internal static void PingAllSessions(object state)
			{
				foreach (LicenseSession session in Snapshot())
				{
					session.Ping(state);
				}
			}

			private static List<LicenseSession> Snapshot()
			{
				lock (sessions)
				{
					return new List<LicenseSession>(sessions.Values);
				}
			}
		}
	}
}
