using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Quanotra.Tests.Program
{
	/// <summary>
	/// Runs the stand-in distributor (stubs/Distributor) on a free loopback port.
	/// </summary>
	public sealed class StandIn : IDisposable
	{
		public static readonly string ExePath = Path.GetFullPath (Path.Combine (AppDomain.CurrentDomain.BaseDirectory,
			"..", "..", "..", "..", "stubs", "Distributor", "bin", new DirectoryInfo (AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "Distributor.exe"));

		public StandIn(string arguments = "")
		{
			var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			var port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop ();

			this.Url = $"http://127.0.0.1:{port}/release/SalaryDeclarationService";
			this.process = Process.Start (new ProcessStartInfo ("mono", $"\"{ExePath}\" {port} {arguments}")
			{
				UseShellExecute        = false,
				RedirectStandardOutput = true
			});
			this.process.StandardOutput.ReadLine ();
		}

		public string Url { get; }

		/// <summary>
		/// Points the server that this sd starts at the stand-in.
		/// </summary>
		public void Setup(ProcessStartInfo startInfo)
		{
			startInfo.EnvironmentVariables["SD_DISTRIBUTOR_URL"] = this.Url;
		}

		public void Dispose()
		{
			if (!this.process.HasExited)
			{
				this.process.Kill ();
				this.process.WaitForExit ();
			}
			this.process.Dispose ();
		}

		private readonly Process process;
	}
}
