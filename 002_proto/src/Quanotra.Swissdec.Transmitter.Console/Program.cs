/*
 * Starts the console client. It attaches the console, sets up trace listeners and initializes the
 * platform, then hands the arguments to TransmitterApplication with a parser and two callbacks:
 * one hosts the application as a server, the other forwards through a proxy. Tracer chooses its
 * listeners from an explicit flag or from the SD_TRACE_LISTENER variable. RunAsServer returns a
 * cleanup action rather than throwing, so the caller decides when disposal and any rethrow happen.
 * Any exception that escapes the run is traced and written to the console, and it sets the exit
 * code to -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using Quanotra.Diagnostics;
using Quanotra.Runtime.Remoting;
using System.Runtime.ExceptionServices;
using Quanotra.Swissdec.Transmitter.Proxy;
using System.Runtime.Remoting;
using Quanotra.Logging;
using Quanotra.ConsoleUI;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// Provides the entry point for running the Swissdec Client.
	/// </summary>
	/// <remarks>
	/// The application provides a mean to run local or remote commands.
	///  
	/// A local command is processed by the client.
	/// 
	/// A remote command, on the other hand, is processed by the server, or, if there is no server running,
	/// the client first starts the server as a subprocess.
	/// </remarks>
	public class Program
	{

		[STAThread]
		static void Main(string[] args)
		{
			Con.AttachConsole ();
			Tracer.Setup ();
			
			TraceMT.WriteLine ();
			TraceMT.WriteLine (">>>>>>>>>>>>>>>> Program.Main ({0})", string.Join (" ", args));

			try
			{
				using (Platform.Initialize ())
				{
					using (var app = new TransmitterApplication ())
					{
						app.Run (
							args,
							_args => RootCommandOptions.Create (null, _args),
							RunAsServer,
							RunAsProxy);
					}
				}
			}
			catch (Exception e)
			{
				TraceMT.WriteLine (e.ToString ());

				Con.WriteLine ();
				// The flag passed with the exception is true only for command-line and timeout
				// errors.
				Con.WriteLine (e, e is CommandLineException || e is System.TimeoutException);
				
				System.Environment.ExitCode = -1;
			}
			finally
			{
				TraceMT.WriteLine ("<<<<<<<<<<<<<<<< Program.Main ({0})", string.Join (" ", args));
			}
		}


		static class Tracer
		{
			public static void Setup(bool? traceAll = null)
			{
				// Clearing first removes the listeners already registered, so only the chosen ones
				// receive output; entries that came back null from a failed log file pass through
				// NonNull before being added.
				Trace.Listeners.Clear ();
				GetListeners (traceAll).NonNull ().ForEach (listener => Trace.Listeners.Add (listener));
			}


			private static IEnumerable<TraceListener> GetListeners(bool? traceAll = null)
			{
				// An explicit flag overrides the environment: true gives console, default and
				// log-file listeners, and false gives none.
				if (traceAll.HasValue)
				{
					return traceAll.Value ? GetAllListeners () : Enumerable.Empty<TraceListener> ();
				}

				var listenerEnv = Environment.GetEnvironmentVariable ("SD_TRACE_LISTENER");

				return string.IsNullOrEmpty (listenerEnv)
					? EnumerableEx.Return (new DefaultTraceListener ())
					: GetEnvironmentListeners (listenerEnv);
			}

			private static IEnumerable<TraceListener> GetEnvironmentListeners(string listenerEnv)
			{
				// Entries are split on semicolons and matched by prefix after lowercasing, so
				// "Con.Err;log" yields a stderr console listener and a log-file listener; unknown
				// entries are skipped.
				foreach (var listener in listenerEnv.ToLowerInvariant ().Split (';'))
				{
					if (listener.StartsWith ("console.out") || listener.StartsWith ("con.out"))
					{
						yield return new ConsoleTraceListener (false);
					}
					else if (listener.StartsWith ("console.err") || listener.StartsWith ("con.err"))
					{
						yield return new ConsoleTraceListener (true);
					}
					else if (listener.StartsWith ("def"))
					{
						yield return new DefaultTraceListener ();
					}
					else if (listener.StartsWith ("log"))
					{
						yield return CreateLogFileListener ();
					}
				}
			}

			private static IEnumerable<TraceListener> GetAllListeners()
			{
				yield return new ConsoleTraceListener (false);
				yield return new DefaultTraceListener ();
				yield return CreateLogFileListener ();
			}

			private static TraceListener CreateLogFileListener()
			{
				// A failure to create the log-file listener returns null instead of stopping
				// startup.
				try
				{
					return new FileLogTraceListener ("swissdec")
						{
							AutoFlush               = true,
							LogFileCreationSchedule = LogFileCreationScheduleOption.PerDay
						};
				}
				catch
				{
					return null;
				}
			}
		}


		/// <summary>
		/// A failure while creating, publishing or running the application is caught, and the
		/// returned action disposes whatever was created, then rethrows the exception with its
		/// original stack trace.
		/// </summary>
		static System.Action RunAsServer(string[] args, ICommandLineOptions options, ServerProxyBinder binder)
		{
			var rootOptions = options as RootCommandOptions;

			TraceMT.WriteLine ("#### Program.RunAsServer({0})", rootOptions);

			Application application = null;

			try
			{
				application = new Application (TaskPoolScheduler.Default);

				binder.Publish (application);

				// When the server was started with a command, that command is queued on the
				// application before Run is entered.
				if (rootOptions.CommandLine.Any ())
				{
					application.QueueAction (() => application.ExecuteCommand (rootOptions));
				}

				application.Run ();

				// On success the caller gets Dispose to invoke later.
				return application.Dispose;
			}
			catch (System.Exception e)
			{
				return () =>
					{
						application?.Dispose ();
						ExceptionDispatchInfo.Capture (e).Throw ();
					};
			}
		}

		static void RunAsProxy(string[] args, ICommandLineOptions options, ServerProxyBinder binder)
		{
			TraceMT.WriteLine ("#### Program.RunAsProxy({0})", args.Join (" "));

			using (var proxyApp = new ProxyApp ())
			{
				// Each proxy run gets a fresh Guid.
				proxyApp.Run (binder, Guid.NewGuid (), args);
			}
		}
	}
}
