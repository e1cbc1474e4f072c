/*
 * Base class for remote objects that the activation check in RemoteClient can ping.
 */
using System;

namespace Quanotra.Runtime.Remoting
{
    public class RemoteObject : MarshalByRefObject, IRemoteObject
    {

        public T Ping<T>()
            where T : IRemoteObject
        {
            // The cast through object lets the generic method return itself as any IRemoteObject
            // type T.
            return (T) (Object) this;
        }


        public override Object InitializeLifetimeService()
        {
            // A null lease means an infinite lifetime, so the server object is never collected for
            // lack of calls.
            return null;
        }

    }
    
}
