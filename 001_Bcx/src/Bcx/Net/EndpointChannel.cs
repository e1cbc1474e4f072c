/*
 * Tracks whether a remote endpoint is reachable and runs uploads against it. Create picks a
 * polling channel with a timeout on Mono running on Windows NT, and an event-driven channel
 * otherwise. Both variants push into two shared subjects: an online state that starts as null
 * (unknown), and a stream that replays the latest ping result. Each upload builds a fresh client
 * through Observable.Using. A subclass's Execute adds retries, and its error handler treats a
 * "business error" as proof that the endpoint answered, so only other failures mark it offline.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Quanotra.Diagnostics;
using Quanotra.Net.NetworkInformation;
using Quanotra.Win32;

namespace Quanotra.Net
{
    public abstract class EndpointChannel : IEndpointChannel
    {
        protected EndpointChannel(IEndpoint endpoint, Func<IEndpointClient> clientFactory)
        {
            this.Endpoint = endpoint;
            // With no factory given, the default provider's HTTP client is used. The factory is
            // called once for each subscription to an upload.
            this.clientFactory = clientFactory ?? WebServiceClientProvider.Default.CreateHttpClient;
        }

        public static IEndpointChannel Create(IEndpoint endpoint, Func<IEndpointClient> clientFactory = null)
        {
            if (Platform.Mono && Platform.WinNT)
            {
                return new PolledWithTimeout(endpoint, clientFactory);
            }
            else
            {
                return new Notified(endpoint, clientFactory);
            }
        }

        public IEndpoint Endpoint { get; }

        /// <summary>
        /// DistinctUntilChanged means subscribers see only transitions. The initial null stays
        /// until the first upload or ping result.
        /// </summary>
        public IObservable<bool?> OnlineState => onlineSubject.DistinctUntilChanged();

        /// <summary>
        /// Singleton stream that publishes <code>IPingOp</code> as a result of PING messages.
        /// </summary>
        public IObservable<IPingOp> PingStream => pingSubject.AsObservable();

        /// <summary>
        /// The ping object is created inside the request factory, so `ping` is set only when the
        /// upload is subscribed and the request is built. Both success and failure are published to
        /// PingStream. A failure becomes an error ping instead of an error notification, and no
        /// retry is requested.
        /// </summary>
        public IObservable<IPingOp> Ping(ITimeService timeService, IScheduler scheduler)
        {
            scheduler = scheduler ?? TaskPoolScheduler.Default;

            IPingOp ping = null;

            return Upload(() => { ping = Endpoint.CreatePingOp(timeService); return ping.CreateRequestData(); }, false, scheduler)
                .Select(response => OnNext(ping.SetResponse(response)))
                .Catch((Exception e) =>
                {
                    var error = Endpoint.ToBusinessError(e);
                    return Observable.Return(OnNext(ping.SetError(error)));
                });
        }

        public IObservable<string> Upload(Func<string> requestFactory, bool retryOnError, IScheduler scheduler)
        {
            // Uploads default to the immediate scheduler; Ping defaults to the task pool instead.
            scheduler = scheduler ?? Scheduler.Immediate;

            var upload = CreateUploadOperation(requestFactory);
            return Execute(upload, retryOnError, scheduler);
        }

        protected abstract IObservable<string> Execute(IObservable<string> operation, bool retryOnError, IScheduler scheduler);

        protected IObservable<string> CreateUploadOperation(Func<string> requestFactory)
        {
            // Using creates the client on subscription and disposes it when the sequence ends,
            // fails or is unsubscribed. Any resubscription, such as a retry, therefore gets a new
            // client.
            return Observable.Using(clientFactory, client => Upload(client, requestFactory));
        }

        protected virtual IObservable<string> Upload(IEndpointClient client, Func<string> requestFactory)
        {
            return client.Upload(Endpoint.Url, requestFactory);
        }

        protected void SetOnline(bool online)
        {
            onlineSubject.OnNext(online);
        }

        protected IPingOp OnNext(IPingOp value)
        {
            pingSubject.OnNext(value);
            return value;
        }

        public override string ToString()
        {
            return Endpoint.ToString();
        }

        public abstract void Dispose();
        private readonly Func<IEndpointClient> clientFactory;

        /// <summary>
        /// BehaviorSubject, so a new subscriber gets the current state at once; null means nothing
        /// is known yet.
        /// </summary>
        private readonly ISubject<bool?> onlineSubject = new BehaviorSubject<bool?>(null);
        /// <summary>
        /// Keeps only the most recent ping for late subscribers and delivers notifications on the
        /// task pool.
        /// </summary>
        private readonly ISubject<IPingOp> pingSubject = new ReplaySubject<IPingOp>(1, TaskPoolScheduler.Default);

        private class Notified : EndpointChannel
        {
            public Notified(IEndpoint endpoint, Func<IEndpointClient> clientFactory) : base(endpoint, clientFactory)
            {
                TraceMT.WriteLine($"#### EndpointChannel.Notified({endpoint})");

                // Network-address and system-time changes are merged. Throttle collapses a burst
                // into one ping after 200 ms of quiet. StartWith triggers one ping right at
                // construction. Ping turns failures into values, so this subscription has no error
                // path to handle.
                this.disposable.Disposable =
                    Observable.Merge(
                        this.NetworkChanged,
                        this.TimeChanged
                        )
                        .Throttle(TimeSpan.FromMilliseconds(200))
                        .StartWith(Unit.Default)
                        .SelectMany(_ => this.Ping())
                        .Subscribe();
            }

            public override void Dispose()
            {
                this.disposable.Dispose();
            }

            /// <summary>
            /// A value that comes through the Debounce retries marks the endpoint online. Any error
            /// still left after the retries is classified by ProcessError.
            /// </summary>
            protected override IObservable<string> Execute(IObservable<string> operation, bool retryOnError, IScheduler scheduler)
            {
                return operation
                    .Debounce(this.Endpoint, scheduler)
                    .Do(_ => SetOnline(true))
                    .Catch<string, Exception>(e => ProcessError(operation, retryOnError, scheduler, e));
            }

            private IObservable<Unit> NetworkChanged =>
                 ObservableNetworkChange.NetworkAddress(TaskPoolScheduler.Default)
                     .Trace("System.NetworkChanged");

            private IObservable<Unit> TimeChanged =>
                ObservableSystemEvents.TimeChanged(TaskPoolScheduler.Default)
                    .Trace("System.TimeChanged");
            
            /// <summary>
            /// A business error means the server answered, so the channel stays online and the
            /// error is passed on. Any other error marks it offline. With retryOnError, the whole
            /// Execute pipeline is started again once the channel reports online. That restarted
            /// pipeline has the same Catch, so repeated failures keep waiting for the next online
            /// state.
            /// </summary>
            private IObservable<string> ProcessError(IObservable<string> operation, bool retryOnError, IScheduler scheduler, Exception e)
            {
                var businessError = this.Endpoint.ToBusinessError(e);

                if (this.Endpoint.IsBusinessError(businessError))
                {
                    SetOnline(true);
                }
                else
                {
                    SetOnline(false);

                    if (retryOnError)
                    {
                        return this.StartWhenOnline(Execute(operation, retryOnError, scheduler));
                    }
                }

                return Observable.Throw<string>(e);
            }

            /// <summary>
            /// Unlike the public Ping, this one sets the online state itself and passes no time
            /// service to CreatePingOp.
            /// </summary>
            private IObservable<IPingOp> Ping()
            {
                IPingOp ping = null;

                return CreateUploadOperation(() => { ping = this.Endpoint.CreatePingOp(null); return ping.CreateRequestData(); })
                    .Do(_ => SetOnline(true))
                    .Select(response => OnNext(ping.SetResponse(response)))
                    .Catch((Exception e) =>
                    {
                        var error = this.Endpoint.ToBusinessError(e);
                        var isOnline = this.Endpoint.IsBusinessError(error);
                        SetOnline(isOnline);
                        return Observable.Return(OnNext(ping.SetError(error)));
                    });
            }

            /// <summary>
            /// Assigned once in the constructor; disposing it ends the change-driven ping
            /// subscription.
            /// </summary>
            private readonly SingleAssignmentDisposable disposable = new SingleAssignmentDisposable();
        }

        private class PolledWithTimeout : Polled
        {
            public PolledWithTimeout(IEndpoint endpoint, Func<IEndpointClient> clientFactory) : base(endpoint, clientFactory)
            {
                TraceMT.WriteLine($"#### EndpointChannel.PolledWithTimeout({endpoint})");
            }

            protected override IObservable<string> Upload(IEndpointClient client, Func<string> requestFactory)
            {
                // If the upload gives no value within 3 seconds, Timeout raises a
                // TimeoutException. That error then goes through the same ToBusinessError
                // classification as any other failure.
                return base.Upload(client, requestFactory).Timeout(Timeout);
            }

            private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
        }

        private class Polled : EndpointChannel
        {
            public Polled(IEndpoint endpoint, Func<IEndpointClient> clientFactory) : base(endpoint, clientFactory)
            {
                TraceMT.WriteLine($"#### EndpointChannel.Polled({endpoint})");

                // The first ping is subscribed with zero delay, so the state starts being checked
                // as soon as the channel exists.
                this.StartPolling(TimeSpan.Zero);
            }

            public override void Dispose()
            {
                this.pollingSubscription.Dispose();
            }

            protected override IObservable<string> Execute(IObservable<string> operation, bool retryOnError, IScheduler scheduler)
            {
                // When the raw upload returns a response, the current poll loop is cancelled.
                // After the Debounce step succeeds, polling restarts with the online period, so
                // the next ping comes 30 s after that upload.
                return operation
                    .Do(_ => StopPolling())
                    .Debounce(this.Endpoint, scheduler)
                    .Do(_ => SetOnlineAndStartPolling())
                    .Catch<string, Exception>(e => ProcessError(operation, retryOnError, scheduler, e));
            }

            /// <summary>
            /// A business error counts as online and restarts polling at 30 s. Any other error
            /// marks the channel offline. It then either resubscribes the operation through
            /// RetryWithBackoffStrategy with a fixed 1 s period, or, without retry, restarts
            /// polling at the 1 s offline period.
            /// </summary>
            private IObservable<string> ProcessError(IObservable<string> operation, bool retryOnError, IScheduler scheduler, Exception e)
            {
                var businessError = this.Endpoint.ToBusinessError(e);

                if (this.Endpoint.IsBusinessError(businessError))
                {
                    SetOnlineAndStartPolling();
                }
                else
                {
                    SetOnline(false);

                    if (retryOnError)
                    {
                        return operation.RetryWithBackoffStrategy(this.Endpoint.ToBusinessError, this.Endpoint.IsBusinessError, _ => OfflinePollPeriod, scheduler);
                    }
                    else
                    {
                        this.StartPolling(OfflinePollPeriod);
                    }
                }

                return Observable.Throw<string>(e);
            }

            private void SetOnlineAndStartPolling()
            {
                SetOnline(true);
                StartPolling(OnlinePollPeriod);
            }

            private void StartPolling(TimeSpan initialDelay)
            {
                // The Ref is shared by every repetition of this loop, so a ping can change the
                // delay used by the next one.
                var delay = Ref.Create(initialDelay);
                // Defer builds a new Ping on each repeat, so the current delay value is read every
                // time. Repeat resubscribes whenever a ping completes, and Ping's Catch ensures it
                // completes instead of failing. Assigning to the SerialDisposable disposes any
                // previous loop. Example: the first ping runs at 0 s; on success the delay becomes
                // 30 s; after a non-business failure it becomes 1 s.
                this.pollingSubscription.Disposable = Observable.Defer(() => Ping(delay)).Repeat().Subscribe();
            }

            private void StopPolling()
            {
                // Assigning Empty disposes the running loop without starting a new one.
                this.pollingSubscription.Disposable = Disposable.Empty;
            }

            private IObservable<IPingOp> Ping(Ref<TimeSpan> delay)
            {
                IPingOp ping = null;

                return CreateUploadOperation(() => { ping = this.Endpoint.CreatePingOp(null); return ping.CreateRequestData(); })
                    .DelaySubscription(delay.Value, TaskPoolScheduler.Default)
                    .Do(_ =>
                    {
                        SetOnline(true);
                        delay.Value = OnlinePollPeriod;
                    })
                    .Select(response => OnNext(ping.SetResponse(response)))
                    .Catch((Exception e) =>
                    {
                        var error = this.Endpoint.ToBusinessError(e);
                        var isOnline = this.Endpoint.IsBusinessError(error);
                        delay.Value = isOnline ? OnlinePollPeriod : OfflinePollPeriod;
                        SetOnline(isOnline);
                        return Observable.Return(OnNext(ping.SetError(error)));
                    });
            }

            /// <summary>
            /// Interval between pings while the endpoint is reachable.
            /// </summary>
            private static readonly TimeSpan OnlinePollPeriod = TimeSpan.FromSeconds(30);
            /// <summary>
            /// Short interval while offline, so recovery is noticed within about a second.
            /// </summary>
            private static readonly TimeSpan OfflinePollPeriod = TimeSpan.FromSeconds(1);
            /// <summary>
            /// Holds the single active poll loop; replacing its content stops the previous one.
            /// </summary>
            private readonly SerialDisposable pollingSubscription = new SerialDisposable();
        }
    }
}
