using System;
using System.Diagnostics;
using System.IO;

namespace Quanotra.Tests.Program
{
	/// <summary>
	/// Runs sd.exe under Mono as a user would, in a folder of its own, with its own server.
	/// </summary>
	public sealed class Sd : IDisposable
	{
		/// <summary>
		/// The build configuration is the name of the folder above the test binaries, so the tests
		/// run the sd.exe built alongside them.
		/// </summary>
		public static readonly string ExePath = Path.GetFullPath (Path.Combine (AppDomain.CurrentDomain.BaseDirectory,
			"..", "..", "..", "..", "002_proto", "bin", new DirectoryInfo (AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48", "sd.exe"));

		public Sd()
		{
			this.Folder = Path.Combine (Path.GetTempPath (), "sd-test-" + Guid.NewGuid ().ToString ("N"));
			this.TempFolder = Path.Combine (this.Folder, ".tmp");
			Directory.CreateDirectory (this.TempFolder);
		}

		public string Folder { get; }

		public string TempFolder { get; }

		public string Output { get; private set; }

		public int ExitCode { get; private set; }

		public string this[string relativePath] => Path.Combine (this.Folder, relativePath);

		public Sd Run(params string[] args)
		{
			return this.RunWith (null, args);
		}

		public Sd RunWith(Action<ProcessStartInfo> setup, params string[] args)
		{
			// The server that sd starts inherits its standard output: sd writes to a file, not to a pipe.
			var outputPath = Path.Combine (this.TempFolder, Guid.NewGuid ().ToString ("N"));
			// sh runs "$0" (sd.exe) with "$@" (args) and sends both streams to $SD_OUT. Because of
			// exec, mono replaces sh, so WaitForExit and Kill act on sd itself.
			var startInfo = new ProcessStartInfo ("/bin/sh", string.Join (" ", Array.ConvertAll (new[] { "-c", "exec mono \"$0\" \"$@\" >\"$SD_OUT\" 2>&1", ExePath }, Quote)) + " " + string.Join (" ", Array.ConvertAll (args, Quote)))
			{
				UseShellExecute  = false,
				WorkingDirectory = this.Folder
			};
			startInfo.EnvironmentVariables["SD_OUT"] = outputPath;
			// Each instance gets its own TMPDIR, and the tests find this instance's server by it.
			startInfo.EnvironmentVariables["TMPDIR"] = this.TempFolder;
			startInfo.EnvironmentVariables["MONO_ENABLE_SHM"] = "1";
			// A value set in the calling environment must not turn tracing on; only setup may set
			// it.
			startInfo.EnvironmentVariables.Remove ("SD_TRACE_LISTENER");
			// Setup runs last, so it can override any value above.
			setup?.Invoke (startInfo);

			using (var process = Process.Start (startInfo))
			{
				if (!process.WaitForExit (120000))
				{
					process.Kill ();
					throw new TimeoutException ("sd " + string.Join (" ", args));
				}
				this.ExitCode = process.ExitCode;
			}

			// The server may still hold the file open for writing.
			using (var reader = new StreamReader (new FileStream (outputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				this.Output = reader.ReadToEnd ();
			}

			return this;
		}

		/// <summary>
		/// Runs sd again until its output holds every one of those lines (e.g. "active\1:avs ResultAvailable"); fails after a minute.
		/// </summary>
		public Sd RunUntil(string[] lines, params string[] args)
		{
			var deadline = DateTime.UtcNow.AddMinutes (1);

			// Runs sd before the first check, so sd always runs at least once even if the deadline
			// has passed.
			while (!Array.TrueForAll (lines, this.Run (args).Output.Contains))
			{
				if (DateTime.UtcNow > deadline)
				{
					throw new TimeoutException ($"sd {string.Join (" ", args)} never gave {string.Join (", ", lines)}:\n{this.Output}");
				}
				System.Threading.Thread.Sleep (200);
			}

			return this;
		}

		public void Dispose()
		{
			// Stops this folder's server first. Files it still holds may block the delete, so that
			// IOException is ignored.
			this.Run ("exit");
			try
			{
				Directory.Delete (this.Folder, true);
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// Wraps the argument in double quotes and escapes backslashes and quotes, so it stays one
		/// argument however many spaces it holds.
		/// </summary>
		private static string Quote(string arg)
		{
			return "\"" + arg.Replace ("\\", "\\\\").Replace ("\"", "\\\"") + "\"";
		}
	}
}
