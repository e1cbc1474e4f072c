/*
 * Creates remoting channels over TCP. The factory stores one host and port, and the port's text
 * serves as the module name. The server listens on that port, while client channels pass port 0.
 * Both use low type filtering and reject requests from other machines. Each registered channel is
 * unregistered when the base factory is disposed.
 */
using System.Collections;
using System.Reactive.Disposables;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

using Quanotra.Diagnostics;

namespace Quanotra.Runtime.Remoting.Channels
{
    public class TcpChannelFactory : ChannelFactory
    {
        public TcpChannelFactory(string serviceName, string version, int port, string host = "localhost")
            : base(serviceName, version, port.ToString())
        {
            this.Host = host;
            this.Port = port;

            TraceMT.WriteLine($"#### TcpChannelFactory.Url = {this.Url}");
        }


        public string Host
        {
            get;
        }

        public int Port
        {
            get;
        }

        public override string ModuleUri
        {
            get
            {
                // The object URI is the service's full name, matching the path part of Url.
                return this.ServiceFullName;
            }
        }

        public override string Url
        {
            get
            {
                var port = this.Port == 0 ? string.Empty : $":{this.Port}";

                return $"tcp://{this.Host}{port}/{this.ServiceFullName}";
            }
        }


        public override IChannel CreateClientChannel(bool ensureSecurity = false)
        {
            // Port 0 lets the TCP channel pick any free port, which is enough for a client's
            // callback side.
            return this.RegisterChannel(this.CreateDefaultProperties(0), ensureSecurity);
        }


        public override IChannel CreateServerChannel(bool ensureSecurity = false)
        {
            return this.RegisterChannel(this.CreateDefaultProperties(this.Port), ensureSecurity);
        }


        private IChannel RegisterChannel(IDictionary properties, bool ensureSecurity)
        {
            // The sink filter matches the property below; both restrict deserialization to the low
            // level.
            var serverProvider = new BinaryServerFormatterSinkProvider
            {
                TypeFilterLevel = TypeFilterLevel.Low
            };

            var channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider);

            ChannelServices.RegisterChannel(channel, ensureSecurity);
            this.DeferDispose(Disposable.Create(() => ChannelServicesEx.UnregisterChannel(channel)));

            return channel;
        }


        /// <summary>
        /// rejectRemoteRequests makes the channel accept only connections from the local machine.
        /// The channel name is the service's full name.
        /// </summary>
        private IDictionary CreateDefaultProperties(int port)
        {
            return new Hashtable
            {
                { "port", port },
                { "name", this.ServiceFullName },
                { "typeFilterLevel", TypeFilterLevel.Low },
                { "rejectRemoteRequests", true }
            };
        }
    }
}
