using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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
			this.port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop ();

			this.arguments = arguments;
			this.Url = $"http://127.0.0.1:{this.port}/release/SalaryDeclarationService";
			this.Start ();
		}

		public string Url { get; }

		/// <summary>
		/// The requests it answered, a line each (operation, receivers, answer or fault).
		/// </summary>
		public string[] Requests
		{
			get
			{
				// The output handler adds on another thread, so this returns a copy taken under
				// the lock.
				lock (this.requests)
				{
					return this.requests.ToArray ();
				}
			}
		}

		/// <summary>
		/// Points the server that this sd starts at the stand-in.
		/// </summary>
		public void Setup(ProcessStartInfo startInfo)
		{
			startInfo.EnvironmentVariables["SD_DISTRIBUTOR_URL"] = this.Url;
		}

		/// <summary>
		/// Stops it and starts a new one on the same port: it knows none of the jobs before.
		/// </summary>
		public void Restart()
		{
			this.Dispose ();
			this.Start ();
		}

		public void Dispose()
		{
			// Kill would throw on a process that has already exited.
			if (!this.process.HasExited)
			{
				this.process.Kill ();
				this.process.WaitForExit ();
			}
			this.process.Dispose ();
		}

		private void Start()
		{
			// The first line says it listens; each next line is a request.
			var started = new ManualResetEventSlim ();
			this.process = new Process
			{
				StartInfo = new ProcessStartInfo ("mono", $"\"{ExePath}\" {this.port} {this.arguments}")
				{
					UseShellExecute        = false,
					RedirectStandardOutput = true
				}
			};
			this.process.OutputDataReceived += (_, e) =>
			{
				if (!started.IsSet)
				{
					started.Set ();
				}
				else if (e.Data != null)
				{
					lock (this.requests)
					{
						this.requests.Add (e.Data);
					}
				}
			};
			this.process.Start ();
			this.process.BeginOutputReadLine ();
			started.Wait ();
		}

		private readonly int port;
		private readonly string arguments;
		private readonly List<string> requests = new List<string> ();
		private Process process;
	}
}
