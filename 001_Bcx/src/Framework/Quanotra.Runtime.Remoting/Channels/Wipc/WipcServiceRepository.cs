/*
 * An exported repository that hands out one WipcService per target window handle. All instances
 * share one static STA thread that runs a Windows Forms message loop. It is started on the first
 * Get and stopped when the last repository instance is disposed. Its synchronization context is
 * used to create every service's listener, so all listener windows belong to that thread.
 */
using Quanotra.Collections;
using Quanotra.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Windows.Forms;

namespace Quanotra.Runtime.Remoting.Services.Wipc
{
    [Export(typeof(IWipcServiceRepository))]
    public class WipcServiceRepository : IWipcServiceRepository,
                                           IEnumerable<IWipcService>,
                                           IDisposable
    {
        public                                  WipcServiceRepository()
        {
            // Counts live repositories across all instances; the shared pump stops only when this
            // count returns to zero.
            Interlocked.Increment(ref WipcServiceRepository.refCount);
        }


        public IWipcService                     Get                 (IntPtr targetWindowHandle)
        {
            if (targetWindowHandle == IntPtr.Zero)
            {
                return null;
            }
            
            // The services are stored by window handle, and the pump is started only when a new
            // service is actually created.
            return this.repo.GetOrAdd(targetWindowHandle, hwnd => WipcService.Create(hwnd, EnsureSynchronizationContext()));
        }


        public void                             Release             (IWipcService service)
        {
            if (service != null)
            {
                // Release is given the service's handle, not the service itself.
                this.repo.Release(service.TargetWindowHandle);
            }
        }


        public void                             Dispose             ()
        {
            TraceMT.WriteLine(">> WipcServiceRepository.Dispose()");

            // The stored services are disposed before the pump stops, while their windows still
            // belong to a running thread.
            this.repo.Values.Dispose();

            if (Interlocked.Decrement (ref WipcServiceRepository.refCount) == 0)
            {
                WipcServiceRepository.StopMessagePump();
            }

            TraceMT.WriteLine(">> WipcServiceRepository.Dispose()");
        }

 
        public IEnumerator<IWipcService>        GetEnumerator       ()
        {
            return this.repo.GetEnumerator();
        }


        IEnumerator IEnumerable.GetEnumerator ()
        {
            return GetEnumerator ();
        }


        /// <summary>
        /// Ensures that a <see cref="SynchronizationContext"/> exists and is started.
        /// </summary>
        /// <returns>The existing or new <see cref="SynchronizationContext"/>.</returns>
        private static SynchronizationContext EnsureSynchronizationContext()
        {
            // The first check skips the lock once a pump is running; the second keeps two callers
            // from both starting one.
            if (WipcServiceRepository.synchronizationContext == null)
            {
                lock (WipcServiceRepository.gate)
                {
                    if (WipcServiceRepository.synchronizationContext == null)
                    {
                        WipcServiceRepository.StartMessagePump ();
                    }
                }
            }

            return WipcServiceRepository.synchronizationContext;
        }

        /// <summary>
        /// Returns only after the new thread has published its context, so the caller never sees a
        /// null field.
        /// </summary>
        private static void StartMessagePump()
        {
            using (var synchronisationContextCreated = new ManualResetEvent(initialState: false))
            {
                var messagePumpThread = new Thread(() => WipcServiceRepository.PumpMessages(synchronisationContextCreated))
                {
                    Name = "WIPC"
                };

                // STA is required for a Windows Forms message loop.
                messagePumpThread.SetApartmentState(ApartmentState.STA);
                messagePumpThread.Start ();
                synchronisationContextCreated.WaitOne ();
            }
        }


        private static void StopMessagePump()
        {
            lock (WipcServiceRepository.gate)
            {
                if (WipcServiceRepository.synchronizationContext != null)
                {
                    // ExitThread must run on the pump thread itself, so it is sent through the
                    // thread's own context; clearing the field afterwards lets a later Get start a
                    // new pump.
                    WipcServiceRepository.synchronizationContext.Send (_ => Application.ExitThread(), null);
                    WipcServiceRepository.synchronizationContext = null;
                }
            }
        }


        private static void PumpMessages(ManualResetEvent synchronisationContextCreated)
        {
            var synchronizationContext = new WindowsFormsSynchronizationContext();
            // The static field is set before the event is signalled, so it is visible when
            // StartMessagePump returns.
            WipcServiceRepository.synchronizationContext = synchronizationContext;
            SynchronizationContext.SetSynchronizationContext(synchronizationContext);

            synchronisationContextCreated.Set ();

            // Application.Run without a form pumps messages until ExitThread ends it.
            Application.Run();
        }


        private static SynchronizationContext   synchronizationContext;
        private static object                   gate                = new object();
        private static int                      refCount            = 0;

        /// <summary>
        /// Each repository instance has its own handle-to-service map; only the pump thread is
        /// shared.
        /// </summary>
        private readonly Repository<IntPtr, IWipcService>
                                                repo                = new Repository<IntPtr, IWipcService>();
    }
}
