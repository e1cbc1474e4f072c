/*
 * Runs queued operations one at a time against a single shared state value, each on the task pool,
 * and republishes every new state as a hot stream. Each SelectAsync call pushes a selector into a
 * subject. The constructor zips selectors with a gate that holds one token at start and gains
 * another each time a run emits its state. So a selector starts only after the previous one has
 * produced a value. Runs read and replace the state through the shared Ref, and each operation
 * reports its own outcome through an AsyncSubject handed back to the caller.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Quanotra.Reactive
{
    public sealed class ReactiveQueue<TSource> : IObservable<TSource>
    {
        public ReactiveQueue(TSource originalSource, IObservable<Unit> pulses = null, ITaskPoolCompletionMonitor monitor = null)
        {
            this.sourceRef = Ref.Create(originalSource);
            monitor = monitor ?? TaskPoolCompletionMonitor.Create();

            var feed = this.feedback.StartWith(Unit.Default);
            // With pulses, a run also needs one pulse. Zip buffers either side, so pulses arriving
            // while the queue is idle each let one later operation start at once.
            var gate = pulses == null ? feed : pulses.Zip(feed, (pulse, _) => pulse);
            var selectedSource = this.selectors
                .Zip(gate, (selector, _) => selector.Run(this.sourceRef, monitor))
                .Flatten();

            // Publish plus Connect makes the pipeline run even with no subscribers; subscribers
            // see only states produced after they subscribe. The Do step feeds the gate, releasing
            // the next selector.
            var stream = selectedSource.Do(_ => this.feedback.OnNext(Unit.Default)).Publish();
            stream.Connect();
            this.stream = stream;
        }

        public IObservable<Unit> SelectAsync(Action<CancellationToken> action)
        {
            var selector = new Selector(ToRunFunc(action));
            this.selectors.OnNext(selector);
            return selector.ToVoid();

            Func<TSource, CancellationToken, TSource> ToRunFunc(Action<CancellationToken> a)
            {
                // Runs the action for its side effect and keeps the state unchanged.
                return (s, ct) =>
                {
                    a(ct);
                    return s;
                };
            }
        }

        public IObservable<TSource> SelectAsync<TResult>(Func<CancellationToken, TSource> func)
        {
            var selector = new Selector(ToRunFunc(func));
            this.selectors.OnNext(selector);
            return selector;

            Func<TSource, CancellationToken, TSource> ToRunFunc(Func<CancellationToken, TSource> f)
            {
                // Ignores the current state; the function's result becomes the new state.
                return (_, ct) => f(ct);
            }
        }

        public IObservable<TSource> SelectAsync<TResult>(Func<TSource, CancellationToken, TSource> sourceSelector)
        {
            var selector = new Selector(sourceSelector);
            this.selectors.OnNext(selector);
            return selector;
        }

        public IObservable<Tuple<TResult, TSource>> SelectAsync<TResult>(Func<TSource, CancellationToken, TResult> resultSelector,
            Func<TResult, TSource, TSource> sourceSelector)
        {
            var selector = new Selector<TResult>(resultSelector, sourceSelector);
            this.selectors.OnNext(selector);
            return selector;
        }

        public IDisposable Subscribe(IObserver<TSource> observer)
        {
            return this.stream.Subscribe(observer);
        }


        private class Selector : ISelector, IObservable<TSource>
        {
            public Selector(Func<TSource, CancellationToken, TSource> selector)
            {
                this.selector = selector;
            }


            public IObservable<TSource> Run(Ref<TSource> sourceRef, ITaskPoolCompletionMonitor monitor)
            {
                // Operation cancellation becomes an empty sequence, so no state is emitted for
                // that run.
                return monitor
                    .StartAsync(ct => Task.Run(() => this.Run(sourceRef, ct), ct))
                    .Catch<TSource, OperationCanceledException>(_ => Observable.Empty<TSource>());
            }

            public IDisposable Subscribe(IObserver<TSource> observer)
            {
                return this.result.Subscribe(observer);
            }

            /// <summary>
            /// Exceptions from the selector reach only this operation's result subject. The method
            /// still returns the current state, so the queue stream emits it and the next operation
            /// can proceed.
            /// </summary>
            private TSource Run(Ref<TSource> sourceRef, CancellationToken ct)
            {
                try
                {
                    sourceRef.Value = this.selector(sourceRef.Value, ct);
                    this.result.OnNext(sourceRef.Value);
                    this.result.OnCompleted();
                }
                catch (Exception e)
                {
                    this.result.OnError(e);
                }

                return sourceRef.Value;
            }


            private readonly Func<TSource, CancellationToken, TSource> selector;
            /// <summary>
            /// AsyncSubject emits only the final value on completion and replays it to late
            /// subscribers, so callers may subscribe after the run has finished.
            /// </summary>
            private readonly AsyncSubject<TSource> result = new AsyncSubject<TSource>();
        }

        private class Selector<TResult> : ISelector, IObservable<Tuple<TResult, TSource>>
        {
            public Selector(Func<TSource, CancellationToken, TResult> resultSelector,
                Func<TResult, TSource, TSource> sourceSelector)
            {
                this.resultSelector = resultSelector;
                this.sourceSelector = sourceSelector;
            }


            public IObservable<TSource> Run(Ref<TSource> sourceRef, ITaskPoolCompletionMonitor monitor)
            {
                return monitor
                    .StartAsync(ct => Task.Run(() => this.Run(sourceRef, ct), ct))
                    .Catch<TSource, OperationCanceledException>(_ => Observable.Empty<TSource>());
            }

            public IDisposable Subscribe(IObserver<Tuple<TResult, TSource>> observer)
            {
                return this.result.Subscribe(observer);
            }

            /// <summary>
            /// Computes a result from the current state, then derives the new state from that
            /// result and the old state. Both go out as a tuple, and errors are handled as in the
            /// plain Selector.
            /// </summary>
            private TSource Run(Ref<TSource> sourceRef, CancellationToken ct)
            {
                var result = default(TResult);
                try
                {
                    result = this.resultSelector(sourceRef.Value, ct);
                    sourceRef.Value = this.sourceSelector(result, sourceRef.Value);
                    this.result.OnNext(Tuple.Create(result, sourceRef.Value));
                    this.result.OnCompleted();
                }
                catch (Exception e)
                {
                    this.result.OnError(e);
                }

                return sourceRef.Value;
            }


            private readonly Func<TSource, CancellationToken, TResult> resultSelector;
            private readonly Func<TResult, TSource, TSource> sourceSelector;
            private readonly AsyncSubject<Tuple<TResult, TSource>> result = new AsyncSubject<Tuple<TResult, TSource>>();
        }

        private interface ISelector
        {
            IObservable<TSource> Run(Ref<TSource> sourceRef, ITaskPoolCompletionMonitor monitor);
        }


        private readonly IObservable<TSource> stream;
        private readonly Ref<TSource> sourceRef;
        /// <summary>
        /// Pending operations; this subject and feedback are the two inputs zipped in the
        /// constructor.
        /// </summary>
        private readonly ISubject<ISelector> selectors = new Subject<ISelector>();
        private readonly ISubject<Unit> feedback = new Subject<Unit>();
    }

    public static class ReactiveQueue
    {
        /// <summary>
        /// Uses the default completion monitor, since no monitor is passed on.
        /// </summary>
        public static ReactiveQueue<TSource> Create<TSource>(TSource originalSource, IObservable<Unit> pulses = null)
        {
            return new ReactiveQueue<TSource>(originalSource, pulses);
        }
    }
}
