/*
 * Maps command-line arguments and two server state flags to an Action to run.
 */
using System;

namespace Quanotra.Runtime.Remoting
{
	public interface ICommandLineOptions
	{
		Action GetInternalAction(string[] args, bool shouldRunAsServer, bool serverNotRunning);
	}
}
