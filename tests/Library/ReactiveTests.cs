/*
 * Covers the observable RetryWithBackoffStrategy, the Wait helpers, the immutable-dictionary
 * projections, ReactiveQueue, DistributionSubject and the waitable TaskPoolCompletionMonitor. The
 * retry tests wrap their sources in Observable.Defer, so each subscription counts as one attempt,
 * and they pass a delay function that returns zero so no time is spent. The queue tests read the
 * queue's published int states through BlockingStates, which buffers each value so a test can take
 * them one at a time with a timeout. A null from Next means no state arrived in time. Item records
 * whether it was disposed, so the dictionary tests can check ownership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Quanotra.Reactive;
using Quanotra.Reactive.Subjects;
using Xunit;

namespace Quanotra.Tests.Library
{
	public class ReactiveTests
	{
		[Fact]
		public void RetryAccumulateAndWaitThroughObservableExtensions()
		{
			var attempts = 0;
			// Attempts 1 and 2 fail with TimeoutException, and the third yields "ok".
			var flaky = Observable.Defer(() => ++attempts < 3 ? Observable.Throw<string>(new TimeoutException()) : Observable.Return("ok"));

			// Five attempts are allowed and the last argument maps an attempt number to a delay,
			// so the third subscription's "ok" is the only item.
			Assert.Equal(new[] { "ok" }, flaky.RetryWithBackoffStrategy(5, null, null, _ => TimeSpan.Zero).Wait(Support.Patience));
			Assert.Equal(3, attempts);

			var delays = new List<int>();
			// The delay function only records its arguments, so it can show whether any retry was
			// scheduled.
			var retrying = Observable.Return("ok").RetryWithBackoffStrategy(2, null, null, n => { delays.Add(n); return TimeSpan.Zero; });
			retrying.Wait(Support.Patience);
			retrying.Wait(Support.Patience);
			// A source that succeeds never asks for a delay, not even on a second subscription.
			Assert.Empty(delays);

			// One snapshot is emitted per item, keyed by the first character, so "a3" replaces
			// "a1" while "b2" stays.
			var frames = new[] { "a1", "b2", "a3" }.ToObservable(ImmediateScheduler.Instance).ToImmutableDictionary(s => s[0]).Wait(Support.Patience);
			Assert.Equal(new[] { "a1", "a1 b2", "a3 b2" }, frames.Select(f => ReactiveTests.Show(f)));
		}

		[Fact]
		public void RetryGivesUpOnTheLastAttemptOrAtOnceOnABusinessError()
		{
			var attempts = 0;
			var failing = Observable.Defer(() => Observable.Throw<string>(new TimeoutException("attempt " + ++attempts)));

			// With two attempts allowed, the error from the second one surfaces.
			Assert.Equal("attempt 2", Assert.Throws<TimeoutException>(() => failing.RetryWithBackoffStrategy(2, null, null, _ => TimeSpan.Zero).Wait(Support.Patience)).Message);
			// The attempts counter is shared, so the default overload's first subscription is
			// attempt 3, and its error surfaces without another attempt.
			Assert.Equal("attempt 3", Assert.Throws<TimeoutException>(() => failing.RetryWithBackoffStrategy().Wait(Support.Patience)).Message);

			// The translator turns each error into an ArgumentException, and the business
			// predicate matches it, so attempt 4 fails at once despite five being allowed.
			var business = failing.RetryWithBackoffStrategy(5, e => new ArgumentException(e.Message), e => e is ArgumentException, _ => TimeSpan.Zero);
			Assert.Equal("attempt 4", Assert.Throws<ArgumentException>(() => business.Wait(Support.Patience)).Message);
			// A null delay function is refused when the retry is built, before any subscription.
			Assert.Throws<ArgumentNullException>(() => failing.RetryWithBackoffStrategy(3, null, null, null));
		}

		[Fact]
		public void RetryTellsErrorsFromItemsOfAnyType()
		{
			// The business predicate only controls retrying; without a translator, the original
			// TimeoutException passes through unchanged.
			var business = Observable.Throw<int>(new TimeoutException()).RetryWithBackoffStrategy(1, null, e => true, _ => TimeSpan.Zero);

			Assert.Throws<TimeoutException>(() => business.Wait(Support.Patience));
			// A null item is a value like any other and is delivered, not treated as an error.
			Assert.Equal(new string[] { null }, Observable.Return<string>(null).RetryWithBackoffStrategy().Wait(Support.Patience));
		}

		[Fact]
		public void WaitRethrowsStopsOnCancelAndConnectsAStarter()
		{
			var published = Observable.Range(1, 3, ImmediateScheduler.Instance).Publish();

			// The second argument is connected after Wait has subscribed, so none of the three
			// published items is missed.
			Assert.Equal(new[] { 1, 2, 3 }, published.Wait(Support.Patience, published));
			Assert.Equal(3, Observable.Range(1, 3, ImmediateScheduler.Instance).WaitLast(Support.Patience));
			Assert.Equal("boom", Assert.Throws<InvalidOperationException>(() => Observable.Throw<int>(new InvalidOperationException("boom")).Wait(Support.Patience)).Message);
			// Observable.Never with a 50 ms limit ends in TimeoutException.
			Assert.Throws<TimeoutException>(() => Observable.Never<int>().Wait(TimeSpan.FromMilliseconds(50)));

			using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(50)))
			{
				// The token fires after 50 ms, well before Support.Patience, so cancellation ends
				// the wait.
				Assert.ThrowsAny<OperationCanceledException>(() => Observable.Never<int>().Wait(Support.Patience, cancel.Token));
			}
		}

		[Fact]
		public void WaitOnDisposedWaitsForTheRunItStarted()
		{
			var runs = 0;
			var source = Observable.Defer(() => Observable.Return(++runs));

			// The subscription is disposed at once, yet the deferred source has still run exactly
			// once.
			source.SubscribeWaitOnDisposed((int x) => { }).Dispose();

			Assert.Equal(1, runs);
		}

		[Fact]
		public void DictionaryReplacesAndRemovesKeysAndDisposesValues()
		{
			var added = new Subject<Item>();
			var removed = new Subject<string>();
			var frames = new List<string>();
			var a1 = new Item("a1");
			var a2 = new Item("a2");
			var b1 = new Item("b1");

			// Keys are first letters. A second value for a key disposes the one it replaces, a key
			// on the removal stream disposes its value, and ending the subscription disposes
			// whatever is left.
			using (added.ToImmutableDictionary(removed, x => x.Key).Subscribe(d => frames.Add(ReactiveTests.Show(d))))
			{
				added.OnNext(a1);
				added.OnNext(b1);
				added.OnNext(a2);
				Assert.True(a1.Disposed && !a2.Disposed);
				removed.OnNext("b");
				Assert.True(b1.Disposed);
			}

			Assert.True(a2.Disposed);
			Assert.Equal(new[] { "a1", "a1 b1", "a2 b1", "a2" }, frames);
		}

		[Fact]
		public void DictionaryOfBatchesTellsOnlyChanges()
		{
			var batches = new Subject<string[]>();
			var frames = new List<string>();

			// Each array is a batch of items keyed by first character, and the comparer decides
			// whether a value changed. The second batch replaces a1 with a3 and leaves b2 in
			// place. The third batch changes nothing, so it produces no frame.
			using (batches.ToImmutableDictionary<char, string>(s => s[0], (previous, current) => previous != current).Subscribe(d => frames.Add(ReactiveTests.Show(d))))
			{
				batches.OnNext(new[] { "a1", "b2" });
				batches.OnNext(new[] { "a3" });
				batches.OnNext(new[] { "a3", "b2" });
			}

			Assert.Equal(new[] { "a1 b2", "a3 b2" }, frames);
		}

		[Fact]
		public void QueueRunsSelectorsOneAfterAnotherOnItsState()
		{
			// The queue starts with state 10; subscribing does not emit it, and only selector runs
			// publish states.
			var queue = ReactiveQueue.Create(10);
			var states = new BlockingStates(queue);
			var release = new ManualResetEventSlim();

			// The first selector blocks until release, and the second waits behind it, so no state
			// appears for 100 ms.
			queue.SelectAsync<int>((s, ct) => { release.Wait(ct); return s + 1; });
			queue.SelectAsync<int>((s, ct) => s * 2);
			Assert.False(states.Next(TimeSpan.FromMilliseconds(100)).HasValue);

			release.Set();
			Assert.Equal(11, states.Next(Support.Patience));
			Assert.Equal(22, states.Next(Support.Patience));

			// A throwing selector leaves the state as it was, and 22 is published again.
			queue.SelectAsync<int>((s, ct) => throw new InvalidOperationException());
			Assert.Equal(22, states.Next(Support.Patience));
			// The second function folds the result "r22" into the new state as its length, 3.
			queue.SelectAsync<string>((s, ct) => "r" + s, (r, s) => r.Length);
			Assert.Equal(3, states.Next(Support.Patience));
		}

		[Fact]
		public void QueueWaitsForAPulsePerSelector()
		{
			var pulses = new Subject<Unit>();
			// With a pulse stream, each selector waits for one pulse before it runs.
			var queue = ReactiveQueue.Create(1, pulses);
			var states = new BlockingStates(queue);

			queue.SelectAsync<int>((s, ct) => s + 1);
			Assert.False(states.Next(TimeSpan.FromMilliseconds(100)).HasValue);
			pulses.OnNext(Unit.Default);
			Assert.Equal(2, states.Next(Support.Patience));
		}

		[Fact]
		public void QueueActionKeepsTheState()
		{
			var queue = ReactiveQueue.Create(10);
			var states = new BlockingStates(queue);

			// An action without a state publishes the unchanged 10, and the next selector
			// continues from it.
			queue.SelectAsync(ct => { });
			queue.SelectAsync<int>((s, ct) => s + 1);

			Assert.Equal(10, states.Next(Support.Patience));
			Assert.Equal(11, states.Next(Support.Patience));
		}

		[Fact]
		public void QueueResultReachesALateSubscriber()
		{
			var queue = ReactiveQueue.Create(10);
			var states = new BlockingStates(queue);

			var result = queue.SelectAsync<int>((s, ct) => s + 1);
			Assert.Equal(11, states.Next(Support.Patience));

			// The result observable still hands 11 to a subscriber that arrives after the run has
			// finished.
			Assert.Equal(11, result.WaitLast(Support.Patience));
		}

		[Fact]
		public void QueueRunsEachSelectorOnceWhoeverSubscribes()
		{
			var queue = ReactiveQueue.Create(10);
			// This first run moves the state from 10 to 11 before the two listeners subscribe.
			Assert.Equal(11, queue.SelectAsync<int>((s, ct) => s + 1).WaitLast(Support.Patience));

			var first = new BlockingStates(queue);
			var second = new BlockingStates(queue);
			var runs = 0;
			queue.SelectAsync<int>((s, ct) => { Interlocked.Increment(ref runs); return s * 2; });

			Assert.Equal(22, first.Next(Support.Patience));
			Assert.Equal(22, second.Next(Support.Patience));
			// Two subscribers see the doubled state, but the selector ran once and published
			// nothing more.
			Assert.False(first.Next(TimeSpan.FromMilliseconds(100)).HasValue);
			Assert.Equal(1, runs);
		}

		[Fact]
		public void DistributionGivesEachItemToOneSubscriberAndKeepsTheRest()
		{
			// Each item goes to a single subscriber, which is then completed. Subscribers are
			// served in subscription order, the disposed B is skipped, and item 3 waits until D
			// subscribes.
			var subject = new DistributionSubject<int>();
			var seen = new List<string>();
			subject.Subscribe((int x) => seen.Add("A" + x), () => seen.Add("A."));
			subject.Subscribe((int x) => seen.Add("B" + x), () => seen.Add("B.")).Dispose();
			subject.Subscribe((int x) => seen.Add("C" + x), () => seen.Add("C."));

			subject.OnNext(1);
			subject.OnNext(2);
			subject.OnNext(3);
			subject.Subscribe((int x) => seen.Add("D" + x), () => seen.Add("D."));

			Assert.Equal(new[] { "A1", "A.", "C2", "C.", "D3", "D." }, seen);
		}

		[Fact]
		public void DistributionServesEveryItemOnceWhileSubscribersAndItemsRace()
		{
			const int count = 50000;
			var subject = new DistributionSubject<int>();
			var received = new System.Collections.Concurrent.ConcurrentQueue<int>();

			// Subscribers and items from two threads race. Sorting what was received must give
			// every number from 0 to count - 1, each exactly once.
			var subscribing = Task.Run(() => { for (var i = 0; i < count; i++) subject.Subscribe((int x) => received.Enqueue(x)); });
			var evens = Task.Run(() => { for (var i = 0; i < count; i += 2) subject.OnNext(i); });
			var odds = Task.Run(() => { for (var i = 1; i < count; i += 2) subject.OnNext(i); });

			Assert.True(Task.WaitAll(new[] { subscribing, evens, odds }, Support.Patience));
			Assert.Equal(Enumerable.Range(0, count), received.OrderBy(x => x));
		}

		[Fact]
		public void DistributionCompletesSubscribersBehindOperators()
		{
			var subject = new DistributionSubject<int>();
			var completed = false;
			// Completion still reaches a subscriber that sits behind a Select operator.
			subject.Select(x => x).Subscribe((int x) => { }, () => completed = true);

			subject.OnCompleted();

			Assert.True(completed);
		}

		[Fact]
		public void WaitableMonitorPassesErrorsOnAndCompletesAfterDisposeOnceItsTasksEnd()
		{
			var monitor = TaskPoolCompletionMonitor.Create(TaskPoolCompletionMonitorKind.Waitable);
			// An exception thrown inside a started task comes back through the observable that
			// StartAsync returns.
			Assert.Throws<InvalidOperationException>(() => monitor.StartAsync(async ct => { await Task.Yield(); throw new InvalidOperationException(); }).Wait(Support.Patience));

			var cancelled = new ManualResetEventSlim();
			var completed = new ManualResetEventSlim();
			// This task waits until its token is cancelled, so while it runs the monitor must not
			// complete, as checked over 50 ms.
			monitor.StartAsync(async ct =>
			{
				try
				{
					await Task.Delay(Timeout.Infinite, ct);
				}
				finally
				{
					cancelled.Set();
				}
			});
			monitor.Subscribe((Unit _) => { }, () => completed.Set());
			Assert.False(completed.Wait(TimeSpan.FromMilliseconds(50)));

			// Dispose cancels the running task, and the monitor completes once that task has
			// ended.
			monitor.Dispose();

			Assert.True(cancelled.Wait(Support.Patience) && completed.Wait(Support.Patience));
			// A task started after Dispose produces an empty sequence rather than its result.
			Assert.Empty(monitor.StartAsync(ct => Task.FromResult(1)).Wait(Support.Patience));
		}

		static string Show<TKey, T>(IEnumerable<KeyValuePair<TKey, T>> dictionary)
		{
			// Sorting by key keeps the frame strings stable whatever the dictionary's own order.
			return string.Join(" ", dictionary.OrderBy(kv => kv.Key).Select(kv => kv.Value.ToString()));
		}

		sealed class Item : IDisposable
		{
			public Item(string name)
			{
				this.name = name;
			}

			public string Key => this.name.Substring(0, 1);

			public bool Disposed { get; private set; }

			public void Dispose()
			{
				this.Disposed = true;
			}

			public override string ToString()
			{
				return this.name;
			}

			private readonly string name;
		}

		sealed class BlockingStates
		{
			public BlockingStates(IObservable<int> queue)
			{
				// Each published state is buffered; the subscription is never disposed.
				queue.Subscribe((int x) => this.states.Add(x));
			}

			public int? Next(TimeSpan timeout)
			{
				return this.states.TryTake(out var state, timeout) ? state : (int?) null;
			}

			private readonly System.Collections.Concurrent.BlockingCollection<int> states = new System.Collections.Concurrent.BlockingCollection<int>();
		}
	}
}
