/*
 * Drives sd end to end through Sd, which runs it in a fresh folder with its own temporary folder,
 * and checks its output, exit codes and the server processes it leaves behind. Each test uses its
 * own Sd, and disposing it runs exit and deletes the folder. ServerProcesses tells a test's server
 * apart from others by the TMPDIR in its environment. One test calls RootCommandOptions.Create
 * directly and starts no process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Quanotra.Swissdec.Transmitter;
using Xunit;

namespace Quanotra.Tests.Program
{
	public class ServerProxyTests
	{
		[Fact]
		public void HelpPrintsBannerAndUsageWithoutServer()
		{
			using (var sd = new Sd ())
			{
				sd.Run ("-h");
				Assert.Equal (0, sd.ExitCode);
				Assert.Contains ("Quanotra Swissdec Transmitter", sd.Output);
				Assert.Contains ("Commands:                    open, close, ping, check, status, run, create, release, notify, stow, merge, log, barcode, exit", sd.Output);

				sd.Run ("create", "-h");
				Assert.Contains ("sd create [OPTIONS]* IN-DECLARATION-FILE", sd.Output);
				Assert.Contains ("--rcv=VALUE", sd.Output);
				// Help for a verb is answered without starting a server.
				Assert.DoesNotContain ("Starting server", sd.Output);
			}
		}

		[Fact]
		public void FirstCallStartsTheOneServerAndExitStopsIt()
		{
			using (var sd = new Sd ())
			{
				sd.Run ();
				Assert.Contains ("sd -- Starting server...", sd.Output);
				Assert.Contains ("sd -- Server running.", sd.Output);
				Assert.Contains ("No open cabinet.", sd.Output);
				// Exactly one server carries this Sd's temporary folder.
				Assert.Single (ServerProcesses (sd));

				sd.Run ();
				Assert.Contains ("sd -- Server already running.", sd.Output);
				Assert.Single (ServerProcesses (sd));

				sd.Run ("exit");
				// The server may still be shutting down when exit returns, so this polls for up to
				// 30 seconds until none is left.
				Assert.True (SpinWait.SpinUntil (() => ServerProcesses (sd).Length == 0, 30000));

				sd.Run ("exit");
				Assert.Contains ("exit -- Server not running.", sd.Output);
			}
		}

		[Theory]
		[InlineData ("Unknown command 'frobnicate'", "frobnicate")]
		[InlineData ("unknown option --nope", "create", "--nope")]
		public void MistakePrintsErrorAndUsageAndFails(string error, params string[] args)
		{
			using (var sd = new Sd ())
			{
				sd.Run (args);
				Assert.NotEqual (0, sd.ExitCode);
				Assert.Contains (error, sd.Output);
				Assert.Contains ("Usage:", sd.Output);
			}
		}

		[Fact]
		public void TraceListenerLogWritesSwissdecLogFile()
		{
			using (var sd = new Sd ())
			{
				var commands = new[] { new[] { "-h" }, new[] { "open", "cab" }, new[] { "status" }, new[] { "status", "-b", "cab" } };
				foreach (var command in commands)
				{
					sd.RunWith (s => s.EnvironmentVariables["SD_TRACE_LISTENER"] = "log", command);
				}

				// The server and every client append to one file: each one's lines stand whole.
				var trace = File.ReadAllText (Directory.GetFiles (sd.Folder, "swissdec-*.log").Single ());
				// This entry comes from the server process, which is started with the single
				// argument "!".
				Assert.Contains ("] >>>>>>>>>>>>>>>> Program.Main (!)\n", trace);
				foreach (var command in commands.Select (c => string.Join (" ", c)))
				{
					Assert.Contains ($"] >>>>>>>>>>>>>>>> Program.Main ({command})\n", trace);
					Assert.Contains ($"] <<<<<<<<<<<<<<<< Program.Main ({command})\n", trace);
				}

				// With console.out the trace lines land in the output that Sd captures.
				sd.RunWith (s => s.EnvironmentVariables["SD_TRACE_LISTENER"] = "console.out", "-h");
				Assert.Contains (">>>>>>>>>>>>>>>> Program.Main (-h)", sd.Output);
			}
		}

		[Fact]
		public void OptionsAfterTheVerbBelongToTheVerbAndCwdAnywhere()
		{
			// Options after the verb go to the subcommand, and --cwd is taken there even though it
			// comes last.
			var options = RootCommandOptions.Create (null, new[] { "create", "-h", "--cwd=/some/where" });

			Assert.False (options.Help);
			Assert.True (options.SubcommandOptions.Help);
			Assert.Equal ("/some/where", options.SubcommandOptions.CurrentWorkingDirectory);

			Assert.True (RootCommandOptions.Create (null, new[] { "-h", "create" }).Help);
			// Without --cwd the working directory falls back to the current one.
			Assert.Equal (Directory.GetCurrentDirectory (), RootCommandOptions.Create (null, new[] { "status" }).SubcommandOptions.CurrentWorkingDirectory);
		}

		private static Process[] ServerProcesses(Sd sd)
		{
			return Process.GetProcesses ().Where (p => IsServerOf (p, sd)).ToArray ();
		}

		private static bool IsServerOf(Process process, Sd sd)
		{
			try
			{
				var commandLine = File.ReadAllText ($"/proc/{process.Id}/cmdline");
				var environment = File.ReadAllText ($"/proc/{process.Id}/environ");
				// /proc separates arguments and environment entries with NUL, so the first test
				// matches "!" as the argument after sd.exe, and the trailing NUL keeps a longer
				// folder name from matching.
				return commandLine.Contains ("sd.exe\0!") && environment.Contains ("TMPDIR=" + sd.TempFolder + "\0");
			}
			catch (Exception)
			{
				// A process that exits meanwhile or whose /proc files can't be read counts as no
				// server.
				return false;
			}
		}
	}
}
