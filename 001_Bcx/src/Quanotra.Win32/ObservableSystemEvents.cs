/*
 * Exposes SystemEvents.TimeChanged as an observable of Unit that all subscribers of one returned
 * sequence share.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

using Microsoft.Win32;

namespace Quanotra.Win32
{
    public static class ObservableSystemEvents
    {
        public static IObservable<Unit> TimeChanged(IScheduler scheduler = null)
        {
            // With a scheduler, Rx attaches and detaches the handler on that scheduler.
            var changes = scheduler == null
                ? Observable.FromEventPattern(eh => SystemEvents.TimeChanged += eh, eh => SystemEvents.TimeChanged -= eh)
                : Observable.FromEventPattern(eh => SystemEvents.TimeChanged += eh, eh => SystemEvents.TimeChanged -= eh, scheduler);

            // One handler is attached on the first subscription and detached when the last one
            // ends.
            return changes
                .Select(_ => Unit.Default)
                .Publish()
                .RefCount();
        }
    }
}
