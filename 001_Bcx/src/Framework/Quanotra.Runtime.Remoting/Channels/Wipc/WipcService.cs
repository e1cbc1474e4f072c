/*
 * A WIPC endpoint for one target window. It owns a UTF-8 listener window, and that window is
 * created on the thread of a given synchronization context so that replies are pumped there. Send
 * builds a request observable that targets that window and waits for replies on the listener.
 */
using System;
using System.Threading;
using Quanotra.Diagnostics;
using Quanotra.Runtime.Remoting.Channels.Wipc;
using System.ComponentModel.Composition;
using System.Windows.Forms;

namespace Quanotra.Runtime.Remoting.Services.Wipc
{
    public class WipcService : IWipcService,
                                      IDisposable
    {
        /// <summary>
        /// A zero handle gives null instead of a service.
        /// </summary>
        public static IWipcService Create(IntPtr targetWindowHandle, SynchronizationContext synchronizationContext)
        {
            if (targetWindowHandle == IntPtr.Zero)
            {
                return null;
            }


            // The fallback order is the given context, then the caller's current one, then a plain
            // context. A plain context runs Send inline, so the listener is then created on the
            // calling thread.
            return new WipcService(targetWindowHandle, synchronizationContext ?? SynchronizationContext.Current ?? new SynchronizationContext ());
        }


        public IntPtr TargetWindowHandle { get; private set; }
        public WipcListener Listener { get; }
        private SynchronizationContext SynchronizationContext { get; }

        public IObservable<WipcBundle<TIn, TOut>> Send<TIn, TOut>(TIn message, Func<TIn, string> inputSelector, Func<string, TOut> outputSelector, Func<TIn, TOut,bool> bundlePredicate, TimeSpan? timeout = null)
        {
            // Each call returns a cold observable; nothing is sent until it is subscribed.
            return WipcChannel.SendUtf8(message, TargetWindowHandle, Listener, inputSelector, outputSelector, bundlePredicate, timeout);
        }


        private static WipcListener CreateListener(SynchronizationContext synchronizationContext)
        {
            var listener    = default(WipcListener);
            // The closure writes the local so the listener created on the context's thread can be
            // returned here.
            var action      = new SendOrPostCallback(state => { listener = WipcListener.Utf8 (); });

            // Send, unlike Post, blocks until the callback has run, so listener is assigned before
            // it is returned.
            synchronizationContext.Send(action, null);
            return listener;
        }


        private WipcService(IntPtr targetWindowHandle, SynchronizationContext synchronizationContext)
        {
            this.TargetWindowHandle = targetWindowHandle; 
            this.SynchronizationContext = synchronizationContext;
            this.Listener = WipcService.CreateListener(synchronizationContext);
        }


        public void Dispose()
        {
            TraceMT.WriteLine(">> WipcService[{0:X}].Dispose()", this.TargetWindowHandle);
            // Disposing the listener completes all pending Send observables that are still waiting
            // on it.
            this.Listener.Dispose();
            TraceMT.WriteLine("<< WipcService[{0:X}].Dispose()", this.TargetWindowHandle);
        }
    }
}
