/*
 * Runs an executable either as a background server or as a proxy that talks to that server. A
 * named mutex decides the role: its name is the factory's ModuleFullName, so each service,
 * version, session and module gets one. A leading "!" argument marks a process started as the
 * server. If no server is running, the proxy starts one with that flag and continues. Decisions
 * are made while the mutex is held, and the chosen action runs after it is released. Remoting
 * exceptions from that action are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

using Quanotra.ConsoleUI;
using Quanotra.Diagnostics;

namespace Quanotra.Runtime.Remoting
{
    using Channels;

    public class ServerProxyApplication : ServerProxyBinder
    {
        public ServerProxyApplication(ChannelFactory channelFactory) : base(channelFactory)
        {
        }

        public delegate ICommandLineOptions OptionsFactory         (string[] args);
        public delegate void                RunProxyHandler        (string[] args, ICommandLineOptions options, ServerProxyBinder binder);
        public delegate Action              RunServerHandler       (string[] args, ICommandLineOptions options, ServerProxyBinder binder);

        /// <summary>
        /// The caller supplies the options parser and both role handlers; this method only chooses
        /// and sequences them.
        /// </summary>
        public void Run(string[] args, OptionsFactory optionsFactory, RunServerHandler runAsServer, RunProxyHandler runAsProxy)
        {
            var runAsServerFlag = false;

            // The flag is removed before the options factory sees the arguments, so both roles
            // parse the same argument list.
            if ((args.Length > 0) && (args[0] == Constants.RunAsServerFlag))
            {
                runAsServerFlag = true;
                args = args.Skip(1).ToArray();
            }

            var options = default(ICommandLineOptions);

            options = optionsFactory(args);

            try
            {
                Action action;

                // serverNotRunning is true when this process created the mutex, i.e. no other
                // instance holds it.
                using (this.CreateMutex(out var serverNotRunning))
                {
                    action = this.Run(args, options, runAsServer, runAsProxy, runAsServerFlag, serverNotRunning);
                }

                // The action runs outside the using block, so only the role decision and the
                // server's startup run while the mutex is held.
                action();
            }
            catch (Exception e)
                when (e.IsRemotingException())
            {
            }
        }


        /// <summary>
        /// The decision is made in this order: an internal action from the options comes first;
        /// then, with no server running, the "!" flag gives the server role and its absence gives
        /// "start a server, then proxy"; otherwise the process is a proxy. Example: no args and no
        /// server gives StartServerAndRunAsProxy.
        /// </summary>
        private Action Run(string[] args, ICommandLineOptions options, RunServerHandler runAsServer, RunProxyHandler runAsProxy, bool runAsServerFlag, bool serverNotRunning)
        {
            var internalAction = options?.GetInternalAction(args, runAsServerFlag, serverNotRunning);

            if (internalAction != null)
            {
                return () => ServerProxyApplication.RunInternalAction(internalAction);
            }
            if (serverNotRunning)
            {
                if (runAsServerFlag)
                {
                    // This is not wrapped in a lambda, so the server handler starts immediately
                    // while the mutex is still held.
                    return this.RunAsServer(args, runAsServer, options);
                }
                else
                {
                    return () => this.StartServerAndRunAsProxy(args, runAsProxy, options);
                }
            }
            else
            {
                return () => this.RunAsProxy(args, runAsProxy, options);
            }
        }


        private Action RunAsServer(string[] args, RunServerHandler runAsServer, ICommandLineOptions options)
        {
            TraceMT.WriteLine(ConsoleUI.Con.ThickSeparator);

            Action shutdown = null;

            try
            {
                // The handler starts the server and returns the action that shuts it down later.
                shutdown = runAsServer(args, options, this);

                return () =>
                {
                    this.Dispose();
                    TraceMT.WriteLine(ConsoleUI.Con.ThickSeparator);
                    shutdown();
                };
            }
            catch (Exception e)
            {
                // If startup throws, cleanup still runs in the returned action, and only then is
                // the failure rethrown.
                return () =>
                {
                    this.Dispose();
                    TraceMT.WriteLine(ConsoleUI.Con.ThickSeparator);
                    // shutdown is still null here when the handler itself threw, hence the
                    // null-conditional call.
                    shutdown?.Invoke();
                    // Capture keeps the original stack trace when rethrowing outside the catch
                    // block.
                    ExceptionDispatchInfo.Capture(e).Throw();
                };
            }
        }


        private void StartServerAndRunAsProxy(string[] args, RunProxyHandler runAsProxy, ICommandLineOptions options)
        {
            // The server process is launched on a pool thread without waiting, so the proxy starts
            // at once and must cope with a server that is not yet reachable.
            System.Threading.Tasks.Task.Run(() => ServerProxyApplication.StartServer());

            this.RunAsProxy(args, runAsProxy, options);
        }

        private void RunAsProxy(string[] args, RunProxyHandler runAsProxy, ICommandLineOptions options)
        {
            Con.WriteLine();
            Con.WriteThinSeparator();
            TraceMT.WriteLine(ConsoleUI.Con.ThinSeparator);

            // The finally block writes the closing separators even when the proxy handler throws.
            try
            {
                runAsProxy(args, options, this);
            }
            finally
            {
                TraceMT.WriteLine(ConsoleUI.Con.ThinSeparator);
                Con.WriteThinSeparator();
            }
        }


        private IDisposable CreateMutex(out bool mutexCreated)
        {
            return new Platform.Mutex(true, this.ModuleFullName, out mutexCreated);
        }


        /// <summary>
        /// Starts a second copy of this executable with only the "!" flag, so it takes the server
        /// role.
        /// </summary>
        private static void StartServer()
        {
            var exePath = Platform.GetDotNetApplicationLocation();
            var exeName = Path.GetFileNameWithoutExtension(exePath);

            Con.WriteLine(ConsoleColor.Cyan, $"{exeName} -- Starting server...");
            var startInfo = Platform.CreateDotNetApplicationStartInfo(exePath, ServerProxyApplication.Constants.RunAsServerFlag);
            TraceMT.WriteLine("#### ServerProxyApp.StartServer ({0} {1})", startInfo.FileName, startInfo.Arguments);

            startInfo.CreateNoWindow = true;
            // Disposing the Process object only releases this process's handle; the server keeps
            // running.
            using (Process.Start(startInfo))
            {
            }
        }


        private static void RunInternalAction(Action internalAction)
        {
            Con.WriteLine();
            Con.WriteThinSeparator();
            internalAction();
            Con.WriteThinSeparator();
        }


        /// <summary>
        /// The flag is a single argument that matches only when it is exactly "!".
        /// </summary>
        private static class Constants
        {
            public const string RunAsServerFlag = "!";
        }
    }
}
