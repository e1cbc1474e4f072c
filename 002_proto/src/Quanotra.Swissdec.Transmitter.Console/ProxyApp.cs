/*
 * Connects to the running server, passes it the command line prefixed with the client's folder,
 * then waits while the server calls back on a remoted ClientContext to print output and report the
 * end or an error. Run and Dispose share that context, whose event marks completion and whose flag
 * sets the exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading;
using Quanotra.ConsoleUI;
using Quanotra.Diagnostics;
using Quanotra.Runtime.Remoting;

namespace Quanotra.Swissdec.Transmitter.Proxy
{
	/// <summary>
	/// The client side of "sd": hands its command line to the server and prints what comes back.
	/// </summary>
	public sealed class ProxyApp : IDisposable
	{
		private readonly ClientContext context = new ClientContext ();


		public void Run(ServerProxyBinder binder, Guid clientId, string[] args)
		{
			var application = Connect (binder);
			// Parsed before --cwd is prepended; a null parse counts as not exit.
			var isExit      = RootCommandOptions.Create (null, args)?.IsExitSubcommand ?? false;

			// Commands combine relative paths with this folder, so files named on the client's
			// command line resolve against the client's own directory.
			args = new[] { "--cwd=" + Directory.GetCurrentDirectory () }.Concat (args).ToArray ();

			TraceMT.WriteLine ("#### ProxyApp[{0}].Run({1})", clientId, args.Join (" "));

			application.ExecuteCommand (this.context, args);

			// For exit, no completion is awaited.
			if (isExit)
			{
				return;
			}

			// Waits in one-second slices, pinging the server between them until the context is
			// done.
			while (!this.context.Done.WaitOne (Constants.PingPeriod))
			{
				application.Ping<IRemoteApplication> ();
			}

			if (this.context.Failed)
			{
				Environment.ExitCode = 1;
			}
		}

		public void Dispose()
		{
			RemotingServices.Disconnect (this.context);
			this.context.Done.Dispose ();
		}


		private static IRemoteApplication Connect(ServerProxyBinder binder)
		{
			var deadline = DateTime.UtcNow + Constants.ConnectTimeout;

			while (true)
			{
				try
				{
					return binder.Activate<IRemoteApplication> ();
				}
				catch (Exception e)
					when (e.IsRemotingException () && (DateTime.UtcNow < deadline))
				{
					Thread.Sleep (Constants.ConnectRetryPeriod);
				}
			}
		}


		private sealed class ClientContext : MarshalByRefObject, ICommandContext
		{
			public readonly ManualResetEvent Done = new ManualResetEvent (false);

			public bool Failed;


			public void WriteLine(ConsoleColor? color, string text)
			{
				Con.WriteLine (color, "{0}", text);
			}

			public void OnError(Exception error)
			{
				Con.WriteLine (error, error is CommandLineException);
				// Failed is set before Done, so Run sees it once its wait ends.
				this.Failed = true;
				this.Done.Set ();
			}

			public void OnCompleted()
			{
				this.Done.Set ();
			}

			/// <summary>
			/// A null lifetime service means the lease never expires, so the server can call back
			/// for the whole run.
			/// </summary>
			public override object InitializeLifetimeService()
			{
				return null;
			}
		}


		private static class Constants
		{
			public static readonly TimeSpan ConnectTimeout     = TimeSpan.FromSeconds (30);
			public static readonly TimeSpan ConnectRetryPeriod = TimeSpan.FromMilliseconds (200);
			public static readonly TimeSpan PingPeriod         = TimeSpan.FromSeconds (1);
		}
	}
}
