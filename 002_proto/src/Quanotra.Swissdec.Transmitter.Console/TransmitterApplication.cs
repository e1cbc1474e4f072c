using System.Reflection;
using Quanotra.Runtime.Remoting;
using Quanotra.Runtime.Remoting.Channels;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// The "sd" server and proxy, joined over an IPC channel.
	/// </summary>
	public class TransmitterApplication : ServerProxyApplication
	{
		public TransmitterApplication()
			: base (new IpcChannelFactory (RootCommandOptions.Constants.Verb, Version, "Application"))
		{
		}


		/// <summary>
		/// GetCustomAttribute returns null when the assembly has no file version attribute, and
		/// reading Version then throws.
		/// </summary>
		private static string Version => Assembly.GetExecutingAssembly ().GetCustomAttribute<AssemblyFileVersionAttribute> ().Version;
	}
}
