using System.Diagnostics;
using System.Reflection;

namespace Quanotra
{
	public static class EnvEx
	{
		/// <summary>
		/// Get the location of the CLR application, running under Mono or .Net
		/// </summary>
		public static string CurrentProcessPath
		{
			get
			{
				// The entry assembly is null when the process was not started from a managed
				// executable, so the main module path is used instead.
				var entry = Assembly.GetEntryAssembly ();
				return entry == null
					? Process.GetCurrentProcess ().MainModule.FileName
					: entry.GetLocalPath ();
			}
		}
	}
}
