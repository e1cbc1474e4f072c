using System;
using System.Collections;
using System.Reactive.Disposables;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;

using Quanotra.Diagnostics;

namespace Quanotra.Runtime.Remoting.Channels
{
    public class IpcChannelFactory : ChannelFactory
    {
        public IpcChannelFactory(string serviceName, string version, string moduleName)
            : base(serviceName, version, moduleName)
        {
            TraceMT.WriteLine($"#### IpcChannelFactory.Url = {this.Url}");
        }


        public override string ModuleUri
        {
            get
            {
                // The module name alone serves as the object URI; the pipe name already carries
                // service, version and session.
                return this.ModuleName;
            }
        }

        public override string Url
        {
            get
            {
                return $"ipc://{this.ServiceFullName}/{this.ModuleName}";
            }
        }


        public override IChannel CreateClientChannel(bool ensureSecurity = false)
        {
            // A fresh GUID as the port name gives each client channel its own pipe, so several
            // clients in one or more processes do not collide.
            return this.RegisterChannel(IpcChannelFactory.CreateDefaultProperties(Guid.NewGuid().ToString()), ensureSecurity);
        }


        public override IChannel CreateServerChannel(bool ensureSecurity = false)
        {
            // The server pipe must be named exactly ServiceFullName, because that is the host part
            // of Url that clients connect to.
            return this.RegisterChannel(IpcChannelFactory.CreateDefaultProperties(this.ServiceFullName), ensureSecurity);
        }


        private IChannel RegisterChannel(IDictionary properties, bool ensureSecurity)
        {
            // Full type filtering on the server sink allows every serializable type to be
            // deserialized from incoming calls.
            var serverProvider = new BinaryServerFormatterSinkProvider
            {
                TypeFilterLevel = TypeFilterLevel.Full
            };

            var channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);

            ChannelServices.RegisterChannel(channel, ensureSecurity);
            // The channel is captured in the closure, so Dispose unregisters exactly this
            // instance.
            this.DeferDispose(Disposable.Create(() => ChannelServicesEx.UnregisterChannel(channel)));

            return channel;
        }


        private static IDictionary CreateDefaultProperties(string portName)
        {
            return new Hashtable
            {
                { "portName", portName },
                { "typeFilterLevel", TypeFilterLevel.Full }
            };
        }
    }
}
