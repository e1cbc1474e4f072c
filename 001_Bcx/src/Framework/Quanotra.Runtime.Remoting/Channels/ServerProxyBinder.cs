/*
 * Couples a channel factory with .NET Remoting. Publish opens the server channel and marshals an
 * object at the module URI, and Activate opens the client channel on first use and returns a proxy
 * for the factory's URL. Dispose disconnects the published object and then disposes the factory.
 */
using System;
using System.Runtime.Remoting;

namespace Quanotra.Runtime.Remoting
{
    using Channels;

    public class ServerProxyBinder : IDisposable
    {
        /// <summary>
        /// Only derived classes supply the factory, and the binder disposes it.
        /// </summary>
        protected ServerProxyBinder(ChannelFactory channelFactory)
        {
            this.channelFactory = channelFactory;
        }


        public string ModuleFullName
        {
            get
            {
                return this.channelFactory.ModuleFullName;
            }
        }


        public void Publish(RemoteObject remoteObject)
        {
            this.channelFactory.CreateServerChannel();
            RemotingServices.Marshal(remoteObject, this.channelFactory.ModuleUri);
            this.publishedObject = remoteObject;
        }


        public T Activate<T>()
            where T : class, IRemoteObject
        {
            // The flag lets later calls reuse the client channel created here.
            if (!this.clientChannelCreated)
            {
                this.channelFactory.CreateClientChannel();
                this.clientChannelCreated = true;
            }

            return RemoteClient.Activate<T>(this.channelFactory.Url);
        }


        public void Dispose()
        {
            // The object is disconnected first, so Remoting stops serving it before the factory is
            // disposed.
            if (this.publishedObject != null)
            {
                RemotingServices.Disconnect(this.publishedObject);
                this.publishedObject = null;
            }

            this.channelFactory.Dispose();
        }


        private readonly ChannelFactory channelFactory;

        private RemoteObject publishedObject;

        private bool clientChannelCreated;
    }
}
