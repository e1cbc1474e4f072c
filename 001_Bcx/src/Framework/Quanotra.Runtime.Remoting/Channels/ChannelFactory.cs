/*
 * Abstract base for factories that create and register .NET Remoting channels. It builds the names
 * both ends use to find each other from the service name, version, Windows session and module
 * name. Subclasses supply the URL and channel creation, and hand each registered channel's cleanup
 * to DeferDispose. Disposing the factory runs all of those cleanups.
 */
using System;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Runtime.Remoting.Channels;

using Quanotra.Diagnostics;

namespace Quanotra.Runtime.Remoting.Channels
{
    public abstract class ChannelFactory : IDisposable
    {
        protected ChannelFactory(string serviceName, string serviceVersion, string moduleName)
        {
            this.ServiceName    = serviceName;
            this.ModuleName     = moduleName;
            // On Mono the version gets a ".mono" suffix. Every name built from ServiceVersion then
            // differs, so a Mono process and a .NET process of the same service derive different
            // endpoints.
            this.ServiceVersion = Platform.Mono ? $"{serviceVersion}.mono" : serviceVersion;
        }


        public abstract string ModuleUri
        {
            get;
        }

        public abstract string Url
        {
            get;
        }

        /// <summary>
        /// The session id goes into every full name, so the same service running in two logon
        /// sessions gets separate endpoints.
        /// </summary>
        public static int SessionId
        {
            get
            {
                try
                {
                    return Process.GetCurrentProcess().SessionId;
                }
                catch (NotImplementedException)
                {
                    // Where the runtime does not implement SessionId, every process falls back to
                    // session 0 and shares one name space.
                    return 0;
                }
            }
        }

        public string ServiceName
        {
            get;
        }

        public string ServiceVersion
        {
            get;
        }

        public string ModuleName
        {
            get;
        }

        /// <summary>
        /// Example: service "Svc", version "1.2", session 3 gives "Svc-1.2-3".
        /// </summary>
        public string ServiceFullName
        {
            get
            {
                return $"{this.ServiceName}-{this.ServiceVersion}-{ChannelFactory.SessionId}";
            }
        }

        /// <summary>
        /// Continuing the example, module "Mod" gives "Svc-1.2-3-Mod".
        /// </summary>
        public string ModuleFullName
        {
            get
            {
                return $"{this.ServiceFullName}-{this.ModuleName}";
            }
        }


        public abstract IChannel CreateClientChannel(bool ensureSecurity = false);

        public abstract IChannel CreateServerChannel(bool ensureSecurity = false);


        /// <summary>
        /// The IsDisposed guard keeps repeated calls from logging again; the composite itself
        /// disposes its items once.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposable.IsDisposed)
            {
                TraceMT.WriteLine($"#### ChannelFactory[{this.ModuleFullName}].Dispose()");
                this.disposable.Dispose();
            }
        }


        public override string ToString()
        {
            return this.ModuleFullName;
        }


        /// <summary>
        /// Items added after the factory is disposed are disposed immediately by
        /// CompositeDisposable, so a late channel is still unregistered.
        /// </summary>
        protected void DeferDispose(IDisposable disposable)
        {
            this.disposable.Add(disposable);
        }


        private readonly CompositeDisposable disposable = new CompositeDisposable();
    }
}
