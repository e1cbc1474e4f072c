/*
 * Wraps Rx observables and enumerables so that every subscribe, value, error, completion and
 * unsubscribe is written through TraceMT as a one-line trace, then passes the notification on
 * unchanged. The observable Trace is the core: TraceNested, TraceSubscription and Dump build on it
 * or mirror its log format. Each subscription counts its own values, and that count appears in the
 * value, error and completion lines. The optional hooks add text to those lines, and an exception
 * thrown by a hook is handled per notification kind instead of escaping.
 */
#define TRACE

using Quanotra.Diagnostics;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;

namespace Quanotra
{
    using static Indent;
    using static ObjectExtensions;

    public static class TraceExtensions
    {
        #region Constants and Fields
        /// <summary>
        /// Default character limit passed to ToStringInline when an element is printed without a
        /// custom printSelector.
        /// </summary>
        const int MaxPrintLength = 360;
        #endregion // Constants and Fields

        #region Trace Extensions
        /// <summary>
        /// Passes each notification through unchanged and writes a trace line for it first. The
        /// hooks receive the downstream observer and return extra text that is appended after " --
        /// ".
        /// </summary>
        public static IObservable<T> Trace<T>                                           (
            this IObservable<T>                     source,
            string                                  sourceName                = null,
            string                                  observerName              = null,
            int                                     maxPrintLength            = MaxPrintLength,
            Func<T, object>                         printSelector             = null,
            Func<IObserver<T>, string>              onSubscribe               = null,
            Func<IObserver<T>, T, string>           onNext                    = null,
            Func<IObserver<T>, Exception, string>   onError                   = null,
            Func<IObserver<T>, string>              onComplete                = null,
            Func<IObserver<T>, string>              onUnsubscribe             = null)
        {
            return Observable.Create<T>(observer =>
            {
                // These assignments overwrite the captured parameters, so from the first
                // subscription on, later subscriptions see the already filled values.
                sourceName = sourceName ?? typeof(T).Name;
                var subscriberName = observerName ?? observer.GetType().Name;

                printSelector = printSelector ?? (x => x.SurrogateNull().ToStringInline(maxPrintLength));

                // Counter owned by this subscription alone, formatted with at least two digits,
                // e.g. 0 prints as 00 and 12 as 12.
                int index = 0;

                // If the subscribe hook throws, the observer gets the error and the source is
                // never subscribed.
                try
                {
                    if (onSubscribe == null)
                    {
                        TraceMT.WriteLine("{0} >> {1}", sourceName, subscriberName);
                    }
                    else
                    {
                        TraceMT.WriteLine("{0} >> {1} -- {2}", sourceName, subscriberName, onSubscribe(observer));
                    }
                }
                catch (Exception e)
                {
                    observer.OnError(e);
                    return Disposable.Empty;
                }

                // A null source yields a subscription that never emits, but subscribe and
                // unsubscribe are still traced.
                var sourceSubscription = source == null
                    ? Disposable.Empty
                    : source.Subscribe(x =>
                {
                    try
                    {
                        if (onNext == null)
                        {
                            // Arguments are evaluated left to right, so index is already
                            // incremented before printSelector runs; if the first value makes
                            // printSelector throw, the error line shows 01.
                            TraceMT.WriteLine("{0} -[{1:00}]-> {2}", sourceName, index++, printSelector(x));
                        }
                        else
                        {
                            TraceMT.WriteLine("{0} -[{1:00}]-> {2} -- {3}", sourceName, index++, printSelector(x), onNext(observer, x));
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing print or hook sends the exception downstream in place of the
                        // value, which is then not forwarded.
                        TraceMT.WriteLine("{0} -({1:00})-X\n{2}", sourceName, index, e.FormatTree(Zero.Increment()));
                        observer.OnError(e);
                        return;
                    }
                    observer.OnNext(x);
                }, ex =>
                {
                    try
                    {
                        if (onError == null)
                        {
                            TraceMT.WriteLine("{0} -({1:00})-X\n{2}", sourceName, index, ex.FormatTree(Zero.Increment()));
                        }
                        else
                        {
                            TraceMT.WriteLine("{0} -({1:00})-X\n{2} -- {3}", sourceName, index, ex.FormatTree(Zero.Increment()), onError(observer, ex));
                        }
                    }
                    catch (Exception e)
                    {
                        // If the error hook itself throws, downstream receives both the source
                        // error and the hook error together.
                        observer.OnError(new AggregateException(ex, e));
                        return;
                    }
                    observer.OnError(ex);
                }, () =>
                {
                    try
                    {
                        if (onComplete == null)
                        {
                            TraceMT.WriteLine("{0} -({1:00})-|", sourceName, index);
                        }
                        else
                        {
                            TraceMT.WriteLine("{0} -({1:00})-| -- {2}", sourceName, index, onComplete(observer));
                        }
                    }
                    catch (Exception e)
                    {
                        // A throwing completion hook turns the completion into an error.
                        observer.OnError(e);
                        return;
                    }
                    observer.OnCompleted();
                });

                // CompositeDisposable disposes in the order given, so the source is released
                // before the unsubscribe line is written.
                return new CompositeDisposable(
                    sourceSubscription,
                    Disposable.Create(() =>
                    {
                        try
                        {
                            if (onUnsubscribe == null)
                            {
                                TraceMT.WriteLine("{0} << {1}", sourceName, subscriberName);
                            }
                            else
                            {
                                TraceMT.WriteLine("{0} << {1} -- {2}", sourceName, subscriberName, onUnsubscribe(observer));
                            }
                        }
                        catch (Exception e)
                        {
                            // An unsubscribe hook failure is only logged, because the observer can
                            // no longer receive notifications.
                            TraceMT.WriteLine("{0} << {1} -- {2}", sourceName, subscriberName, e);
                        }
                    }));
            });
        }

        /// <summary>
        /// Traces the outer sequence and also each inner observable under its own short name. The
        /// inner trace is a separate subscription made here, so a cold inner sequence runs once for
        /// the trace and again for whoever subscribes to the forwarded value.
        /// </summary>
        public static IObservable<IObservable<T>> TraceNested<T>(
            this IObservable<IObservable<T>>        source,
            string                                  sourceName                = null,
            string                                  nestedPrefix              = null,
            Func<T, object>                         printSelector             = null,
            string                                  observerName              = null)
        {
            return Observable.Create<IObservable<T>>(o =>
            {
                sourceName = sourceName ?? typeof(T).Name;
                var subscriberName = observerName ?? o.GetType().Name;
                // The prefix is at most the first three characters of the source name, e.g.
                // "String" gives inner names "  Str0", "  Str1".
                nestedPrefix = nestedPrefix ?? sourceName.Substring(0, Math.Min(3, sourceName.Length));
                // Identity default here, so Trace does not substitute its own null-safe
                // ToStringInline printing for inner elements.
                printSelector = printSelector ?? (x => x);

                int index = 0;
                int nestedIndex = 0;

                // Assigning a new inner trace disposes the previous one, so only the latest inner
                // sequence stays traced.
                var nestedSubscription = new SerialDisposable();

                TraceMT.WriteLine("{0} >> {1}", sourceName, subscriberName);

                var sourceSubscription = source.Subscribe(nested =>
                {
                    TraceMT.WriteLine("{0} -[{1:00}]-> {2}", sourceName, index++, nested.GetType().Name);

                    var n = nestedIndex++;
                    var nestedName = $"  {nestedPrefix}{n}";
                    nestedSubscription.Disposable = nested
                        .Trace(nestedName, printSelector: printSelector)
                        .Subscribe();

                    o.OnNext(nested);
                }, e =>
                {
                    TraceMT.WriteLine("{0} -({1:00})-X  {2}: {3}", sourceName, index, e.GetType().Name, e.FormatTree(null));
                    o.OnError(e);
                }, () =>
                {
                    TraceMT.WriteLine("{0} -({1:00})-|", sourceName, index);
                    o.OnCompleted();
                });

                // Disposal ends the outer subscription, then the current inner trace, then writes
                // the unsubscribe line.
                return new CompositeDisposable(sourceSubscription, nestedSubscription, Disposable.Create(() => TraceMT.WriteLine("{0} << {1}", sourceName, subscriberName)));
            });
        }

        /// <summary>
        /// Logs only subscribe and unsubscribe; values, errors and completion are forwarded without
        /// tracing.
        /// </summary>
        public static IObservable<T> TraceSubscription<T>(
            this IObservable<T>                     source,
            string                                  sourceName                = null,
            string                                  observerName              = null)
        {
            return Observable.Create<T>(o =>
            {
                sourceName = sourceName ?? typeof(T).Name;
                var subscriberName = observerName ?? o.GetType().Name;

                TraceMT.WriteLine("{0} >> {1}", sourceName, subscriberName);

                var sourceSubscription = source.Subscribe(o.OnNext, o.OnError, o.OnCompleted);

                return new CompositeDisposable(sourceSubscription, Disposable.Create(() => TraceMT.WriteLine("{0} << {1}", sourceName, subscriberName)));
            });
        }

        /// <summary>
        /// Subscribes at once with empty handlers, only to print the sequence; the returned
        /// disposable is the only way to stop it early.
        /// </summary>
        public static IDisposable Dump<T>(
            this IObservable<T>                     source, 
            string                                  sourceName                = null,
            Func<T, object>                         printSelector             = null)
        {
            return source
                .Trace(sourceName,
                    maxPrintLength: MaxPrintLength, 
                    printSelector: printSelector)
                .Subscribe();
        }
        #endregion // Trace Extensions

        #region Enumerable Extensions
        /// <summary>
        /// Printed as "&lt;null&gt;" so null elements show up visibly in trace lines instead of
        /// being passed to ToStringInline as null.
        /// </summary>
        private class NullSurrogate
        {
            public override string ToString() => "<null>";
        }
        private static object SurrogateNull(this object self)
        {
            if (self != null)
            {
                return self;
            }
            else
            {
                return new NullSurrogate();
            }
        }

        /// <summary>
        /// Lazy: nothing is logged until the result is enumerated, and each element is logged as it
        /// is pulled.
        /// </summary>
        public static IEnumerable<T> Trace<T>(
            this IEnumerable<T>                     source, 
            string                                  sourceName                = null,
            int                                     maxPrintLength            = MaxPrintLength,
            Func<T, object>                         printSelector             = null)
        {
            printSelector = printSelector ?? (x => x.SurrogateNull());
            sourceName = sourceName ?? typeof(T).Name;
            // Declared once outside the query, so enumerating the result a second time continues
            // the numbering rather than restarting at 00.
            int index = 0;
            return source
                .Do(x => { TraceMT.WriteLine("{0} -[{1:00}]-> {2}", sourceName, index++, printSelector(x)); })
                .Catch<T, Exception>(ex => {
                    TraceMT.WriteLine("{0} -({1:00})-X\n{2}", sourceName, index, ex.FormatTree(Zero.Increment()));
                    // The exception is logged and then thrown again, so callers still see the
                    // failure.
                    return EnumerableEx.Throw<T>(ex);
                });
        }
        #endregion // Enumerable Extensions
    }
}
