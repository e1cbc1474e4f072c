using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Quanotra.Tests.Library
{
	/// <summary>
	/// Tests that change process-wide state (environment, remoting channels) run alone, after the others.
	/// </summary>
	[Xunit.CollectionDefinition(Isolated.Name, DisableParallelization = true)]
	public class Isolated
	{
		public const string Name = "Isolated";
	}

	static class Support
	{
		/// <summary>
		/// Upper bound for waits that should succeed. It is only reached when something hangs.
		/// </summary>
		public static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Self-signed RSA 2048 test certificate with its key, made once with
		/// <c>openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=sd-test -days 36500 -keyout k.pem -out c.pem</c> and
		/// <c>openssl pkcs12 -export -in c.pem -inkey k.pem -passout pass:sd-test -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1</c>
		/// (Mono cannot read the AES PFX that OpenSSL 3 writes by default).
		/// </summary>
		public static X509Certificate2 Certificate()
		{
			var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Library", "Data", "test.pfx");
			// "sd-test" is the export password set by -passout above.
			return new X509Certificate2(path, "sd-test", X509KeyStorageFlags.Exportable);
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free port. The listener is stopped at once so the test
			// can bind the port itself.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				return ((IPEndPoint) listener.LocalEndpoint).Port;
			}
			finally
			{
				listener.Stop();
			}
		}

		public static AppDomain NewDomain(string name)
		{
			// Copying the setup information lets the new domain load the test assemblies from the
			// same base directory.
			return AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
		}

		public static T CreateIn<T>(AppDomain domain)
			where T : MarshalByRefObject
		{
			// The object is created inside the domain, and the caller gets a proxy to it.
			return (T) domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
		}

		/// <summary>
		/// Mono's LinuxNetworkChange closes its netlink socket when the last NetworkAddressChanged handler goes and
		/// a later subscription then crashes the process ("Operation already in progress"): keep one handler for good.
		/// </summary>
		public static void HoldNetworkChange()
		{
			// The lock and flag add the handler only once, however many times this is called.
			lock (Support.gate)
			{
				if (!Support.networkChangeHeld)
				{
					NetworkChange.NetworkAddressChanged += (sender, e) => { };
					Support.networkChangeHeld = true;
				}
			}
		}

		private static readonly object gate = new object();

		private static bool networkChangeHeld;
	}

	sealed class TempDir : IDisposable
	{
		public TempDir()
		{
			// The unique name keeps concurrent tests apart.
			this.Info = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sd-tests-" + Guid.NewGuid().ToString("N")));
		}

		public DirectoryInfo Info { get; }

		public string this[string name] => Path.Combine(this.Info.FullName, name);

		public void Dispose()
		{
			// The recursive delete removes whatever the test left behind.
			this.Info.Delete(recursive: true);
		}
	}
}
