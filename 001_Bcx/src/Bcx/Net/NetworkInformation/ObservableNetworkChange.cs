/*
 * Wraps the static NetworkChange events as shared observables. Each factory attaches the event
 * handler when the first subscriber arrives and detaches it when the last one leaves, through
 * Publish and RefCount. When a scheduler is given, event notifications are raised on it.
 */
using System;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace Quanotra.Net.NetworkInformation
{
    public static class ObservableNetworkChange
    {
        public static IObservable<bool> NetworkAvailability(IScheduler scheduler = null)
        {
            // Both branches subscribe to the same event; the second also passes the scheduler that
            // notifications are raised on.
            var changes = scheduler == null
                ? Observable
                    .FromEventPattern<NetworkAvailabilityChangedEventHandler, EventArgs>(
                        eh => NetworkChange.NetworkAvailabilityChanged += eh,
                        eh => NetworkChange.NetworkAvailabilityChanged -= eh)
                : Observable
                    .FromEventPattern<NetworkAvailabilityChangedEventHandler, EventArgs>(
                        eh => NetworkChange.NetworkAvailabilityChanged += eh,
                        eh => NetworkChange.NetworkAvailabilityChanged -= eh, scheduler);

            // Each event is replaced by a fresh availability check. Publish with an initial value
            // gives new subscribers the current value at once, but that initial value is read when
            // this method is called, not at subscription. DistinctUntilChanged then drops repeated
            // values.
            return changes
                .Select(_ => NetworkInterface.GetIsNetworkAvailable())
                .Publish(NetworkInterface.GetIsNetworkAvailable())
                .RefCount()
                .DistinctUntilChanged();
        }

        /// <summary>
        /// Gives one Unit per address change; the event arguments are not needed by callers.
        /// </summary>
        public static IObservable<Unit> NetworkAddress(IScheduler scheduler = null)
        {
            return AddressChanges(scheduler)
                .Select(_ => Unit.Default)
                .Publish()
                .RefCount();
        }

        /// <summary>
        /// The starting interface snapshot is taken when this method is called, and a new array is
        /// taken on each address change.
        /// </summary>
        public static IObservable<NetworkInterface[]> NetworkInterfaces(IScheduler scheduler = null)
        {
            return AddressChanges(scheduler)
                .Select(_ => NetworkInterface.GetAllNetworkInterfaces())
                .Publish(NetworkInterface.GetAllNetworkInterfaces())
                .RefCount();
        }

        private static IObservable<EventPattern<EventArgs>> AddressChanges(IScheduler scheduler)
        {
            return scheduler == null
                ? Observable
                    .FromEventPattern<NetworkAddressChangedEventHandler, EventArgs>(
                        eh => NetworkChange.NetworkAddressChanged += eh,
                        eh => NetworkChange.NetworkAddressChanged -= eh)
                : Observable
                    .FromEventPattern<NetworkAddressChangedEventHandler, EventArgs>(
                        eh => NetworkChange.NetworkAddressChanged += eh,
                        eh => NetworkChange.NetworkAddressChanged -= eh, scheduler);
        }
    }
}
