using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;

namespace Quanotra
{
	public static class ObservableExtensions
	{
		public static IObservable<T> RetryWithBackoffStrategy<T>(this IObservable<T> self, Func<Exception, Exception> toBusinessError = null, Func<Exception, bool> isBusinessError = null, Func<int, TimeSpan> retryStrategy = null, IScheduler scheduler = null)
		{
			return self.RetryWithBackoffStrategy(retryCount: null, toBusinessError: toBusinessError, isBusinessError: isBusinessError, retryStrategy: retryStrategy, scheduler: scheduler);
		}

		public static IObservable<T> RetryWithBackoffStrategy<T>(this IObservable<T> self, int? retryCount, Func<Exception, Exception> toBusinessError = null, Func<Exception, bool> isBusinessError = null, Func<int, TimeSpan> retryStrategy = null, IScheduler scheduler = null)
		{
			toBusinessError = toBusinessError ?? (a => a);
			isBusinessError = isBusinessError ?? (_ => false);
			scheduler = scheduler ?? Scheduler.Immediate;

			if (retryCount.HasValue && retryCount.Value > 0 && retryStrategy == null) {
				throw new ArgumentNullException("retryStrategy", "Retry strategy should not be null if retry count is specified and not zero");
			}

			return Observable.Defer(() =>
			{
				var attempt = 0;

				IObservable<Tuple<T, Exception>> observable = Observable.Defer(
					() =>
					{
						var currentAttempt = attempt++;

						return (currentAttempt == 0 ? self : self.DelaySubscription(retryStrategy(attempt), scheduler))
							.Select(item => Tuple.Create(item, (Exception)null))
							.Catch((Exception e) =>
							{
								e = toBusinessError(e);

								if (isBusinessError(e) == false)
								{
									return Observable.Throw<Tuple<T, Exception>>(e, scheduler);
								}
								else
								{
									return Observable.Return(Tuple.Create(default(T), e), scheduler);
								}
							});
					});

				if (retryStrategy != null)
				{
					observable = (retryCount != null) ?
						observable.Retry(retryCount.Value) :
						observable.Retry();
				}

				return observable
					.SelectMany(t =>
					{
						return (t.Item2 != null)
							? Observable.Throw<T>(t.Item2, scheduler)
							: Observable.Return(t.Item1, scheduler);
					});
			});
		}

		/// <summary>
		/// Accumulates the elements of an observable sequence into an immutable dictionary.
		/// </summary>
		/// <typeparam name="TKey">The type of the key.</typeparam>
		/// <typeparam name="TValue">The type of the value.</typeparam>
		/// <param name="self">The self.</param>
		/// <param name="keySelector">The key selector.</param>
		/// <returns>An observable sequence of the successive dictionaries.</returns>
		public static IObservable<ImmutableDictionary<TKey, TValue>> ToImmutableDictionary<TKey, TValue>(this IObservable<TValue> self, Func<TValue, TKey> keySelector, IEqualityComparer<TKey> keyComparer = null)
		{
			return self.ToImmutableDictionary(keySelector, x => x, keyComparer);
		}

		public static IObservable<ImmutableDictionary<TKey, TResult>> ToImmutableDictionary<TKey, TValue, TResult>(this IObservable<TValue> self, Func<TValue, TKey> keySelector, Func<TValue, TResult> resultSelector, IEqualityComparer<TKey> keyComparer = null)
		{
			return Observable.Create(
				(IObserver<ImmutableDictionary<TKey, TResult>> observer) =>
				{
					var currentDictionary = ImmutableDictionary.Create<TKey, TResult>(keyComparer);

					return self.Subscribe(
						value =>
						{
							try
							{
								currentDictionary = currentDictionary.SetItem(keySelector(value), resultSelector(value));
							}
							catch (Exception e)
							{
								observer.OnError(e);
								return;
							}

							observer.OnNext(currentDictionary);
						},
						observer.OnError,
						observer.OnCompleted);
				});
		}


		public static IObservable<ImmutableDictionary<TKey, TValue>> ToImmutableDictionary<TKey, TValue>(this IObservable<TValue> self, IObservable<TKey> removedKeys, Func<TValue, TKey> keySelector, IEqualityComparer<TKey> keyComparer = null)
		{
			return self.ToImmutableDictionary<TKey, TValue, TValue>(removedKeys, keySelector, (x, previous) => x, keyComparer);
		}

		public static IObservable<ImmutableDictionary<TKey, TResult>> ToImmutableDictionary<TKey, TValue, TResult>(this IObservable<TValue> self, IObservable<TKey> removedKeys, Func<TValue, TKey> keySelector, Func<TValue, TResult, TResult> resultSelector, IEqualityComparer<TKey> keyComparer = null)
		{
			return Observable.Create(
				(IObserver<ImmutableDictionary<TKey, TResult>> observer) =>
				{
					ImmutableDictionary<TKey, TResult> resultsDictionary = ImmutableDictionary.Create<TKey, TResult>(keyComparer);
					Dictionary<TKey, SerialDisposable> disposableDictionary = null;

					var removedKeyStream = removedKeys
						.Select(key => new { Add = false, Key = key, Result = default(TResult) });

					var addKeyStream = self
						.Select(x =>
						{
							var key = keySelector(x);

							TResult previousValue;
							resultsDictionary.TryGetValue(key, out previousValue);

							var value = resultSelector(x, previousValue);

							if (ReferenceEquals(value, previousValue))
							{
								return null;
							}

							return new { Add = true, Key = key, Result = value };
						})
						.NonNull();

					var subscription = removedKeyStream.Merge(addKeyStream).Subscribe(
						element =>
						{
							try
							{
								if (element.Add)
								{
									resultsDictionary = resultsDictionary.SetItem(element.Key, element.Result);
								}
								else
								{
									resultsDictionary = resultsDictionary.Remove(element.Key);
								}
							}
							catch (Exception e)
							{
								observer.OnError(e);
								return;
							}

							observer.OnNext(resultsDictionary);

							try
							{
								if (element.Add)
								{
									// Manage disposable
									if (element.Result is IDisposable)
									{
										if (disposableDictionary == null)
										{
											disposableDictionary = new Dictionary<TKey, SerialDisposable>();
										}

										var disposable = disposableDictionary.GetOrAdd(element.Key, k => new SerialDisposable());
										disposable.Disposable = element.Result as IDisposable;
									}
								}
								else
								{
									// Dispose and remove the SerialDisposable 
									SerialDisposable disposable;
									if (disposableDictionary != null && disposableDictionary.TryGetValue(element.Key, out disposable))
									{
										disposable.Dispose();
										disposableDictionary.Remove(element.Key);
									}
								}
							}
							catch (Exception e)
							{
								observer.OnError(e);
							}
						},
						observer.OnError,
						observer.OnCompleted
					);

					return new CompositeDisposable(
						subscription,
						Disposable.Create(
							() =>
							{
								if (disposableDictionary != null)
								{
									disposableDictionary.Values.ForEach(x => x.Dispose());
									disposableDictionary.Clear();
								}
							}
						)
					);
				});
		}

		public static IObservable<ImmutableDictionary<TKey, TValue>> ToImmutableDictionary<TKey, TValue>(
			this IObservable<IEnumerable<TValue>> self, Func<TValue, TKey> keySelector,
			IEqualityComparer<TKey> keyComparer = null)
		{
			return self.ToImmutableDictionary(
				keySelector,
				x => x,
				(previous, current) => true,
				keyComparer: keyComparer
			);
		}

		public static IObservable<ImmutableDictionary<TKey, TValue>> ToImmutableDictionary<TKey, TValue>(
			this IObservable<IEnumerable<TValue>> self, Func<TValue, TKey> keySelector, Func<TValue, TValue, bool> valuePredicate,
			IEqualityComparer<TKey> keyComparer = null)
		{
			return self.ToImmutableDictionary(
				keySelector,
				x => x,
				valuePredicate,
				keyComparer: keyComparer
			);
		}

		public static IObservable<ImmutableDictionary<TKey, TResult>> ToImmutableDictionary<TKey, TValue, TResult>(
			this IObservable<IEnumerable<TValue>> self, Func<TValue, TKey> keySelector, Func<TValue, TResult> resultSelector, Func<TResult, TResult, bool> resultPredicate,
			IEqualityComparer<TKey> keyComparer = null)
		{
			// resultPredicate : a is old element, b is new element

			return Observable.Create(
				(IObserver<ImmutableDictionary<TKey, TResult>> observer) =>
				{
					ImmutableDictionary<TKey, TResult> currentDictionary = null;

					return self.Subscribe(values =>
					{
						try
						{
							// Initialize the dictionary
							if (currentDictionary == null)
							{
								var pairs = values.ToKeyValuePair(keySelector, resultSelector);
								var initialItems = pairs.Where(item => resultPredicate(default(TResult), item.Value));
								currentDictionary = ImmutableDictionary.CreateRange(keyComparer, initialItems);

								observer.OnNext(currentDictionary);
							}
							else
							{
								var newItems = values.ToKeyValuePair(keySelector, resultSelector)
									.Where(item => resultPredicate(currentDictionary.TryGetValue(item.Key), item.Value));

								var dictionary = currentDictionary.SetItems(newItems);

								// Did the new items change the dictionary ?
								if (ReferenceEquals(dictionary, currentDictionary) == false)
								{
									observer.OnNext(currentDictionary = dictionary);
								}
							}
						}
						catch (Exception e)
						{
							observer.OnError(e);
						}
					},
					observer.OnError,
					observer.OnCompleted);
				});
		}


		public static IObservable<ImmutableDictionary<TKey, TValue>> ToImmutableDictionary<TKey, TValue>(this IObservable<IEnumerable<TValue>> self, IObservable<IEnumerable<TKey>> removedKeys, Func<TValue, TKey> keySelector, IEqualityComparer<TKey> keyComparer = null)
		{
			return self.ToImmutableDictionary<TKey, TValue, TValue>(removedKeys, keySelector, (x, previous) => x, keyComparer);
		}

		public static IObservable<ImmutableDictionary<TKey, TResult>> ToImmutableDictionary<TKey, TValue, TResult>(
			this IObservable<IEnumerable<TValue>> self, IObservable<IEnumerable<TKey>> removedKeys, Func<TValue, TKey> keySelector, Func<TValue, TResult, TResult> resultSelector,
			IEqualityComparer<TKey> keyComparer = null)
		{
			keyComparer = keyComparer ?? EqualityComparer<TKey>.Default;

			return Observable.Create(
				(IObserver<ImmutableDictionary<TKey, TResult>> observer) =>
				{
					ImmutableDictionary<TKey, TResult> resultsDictionary = ImmutableDictionary.Create<TKey, TResult>(keyComparer);
					Dictionary<TKey, SerialDisposable> disposableDictionary = null;

					var removedKeyStream = removedKeys
						.Select(keys => { return new { Add = false, Keys = keys.ToArraySlim(), Items = (KeyValuePair<TKey, TResult>[])null }; })
						.Where(element => element.Keys.Length > 0);

					var addKeyStream = self
						.Select(values =>
						{
							var items = values.ToKeyValuePair
							(
								keySelector,
								value => resultSelector(value, DictionaryExtensions.TryGetValue(resultsDictionary, keySelector(value)))
							)
							.Where(kv => !object.Equals(kv.Value, default(TResult)))
							.ToArraySlim();

							return new { Add = true, Keys = (TKey[])null, Items = items };
						})
						.Where(element => element.Items.Length > 0 || resultsDictionary.Count == 0);

					var subscription = removedKeyStream.Merge(addKeyStream).Subscribe(
						element =>
						{
							try
							{
								if (element.Add)
								{
									resultsDictionary = resultsDictionary.SetItems(element.Items);
								}
								else
								{
									resultsDictionary = resultsDictionary.RemoveRange(element.Keys);
								}
							}
							catch (Exception e)
							{
								observer.OnError(e);
								return;
							}

							observer.OnNext(resultsDictionary);

							try
							{
								if (element.Add)
								{
									// Manage disposable
									element.Items.ForEach(item =>
									{
										if (item.Value is IDisposable)
										{
											if (disposableDictionary == null)
											{
												disposableDictionary = new Dictionary<TKey, SerialDisposable>();
											}

											var serialDisposable = disposableDictionary.GetOrAdd(item.Key, k => new SerialDisposable());
											if (!ReferenceEquals(serialDisposable.Disposable, item.Value))
											{
												serialDisposable.Disposable = item.Value as IDisposable;
											}
										}
									});
								}
								else
								{
									// Dispose and remove the SerialDisposable 
									element.Keys.ForEach(key =>
									{
										SerialDisposable disposable;
										if (disposableDictionary != null && disposableDictionary.TryGetValue(key, out disposable))
										{
											disposable.Dispose();
											disposableDictionary.Remove(key);
										}
									});
								}
							}
							catch (Exception e)
							{
								observer.OnError(e);
							}
						},
						observer.OnError,
						observer.OnCompleted
					);

					return new CompositeDisposable(
						subscription,
						Disposable.Create(
							() =>
							{
								if (disposableDictionary != null)
								{
									disposableDictionary.Values.ToArray().ForEach(x => x.Dispose());
									disposableDictionary.Clear();
								}
							}
						)
					);
				});
		}

		public static IObservable<ImmutableDictionary<TKey, TValue>> ToImmutableDictionary<TKey, TValue>(this IEnumerable<IObservable<TValue>> self, Func<TValue, TKey> keySelector, IEqualityComparer<TKey> keyComparer = null)
		{
			return self.ToImmutableDictionary(keySelector, x => x, keyComparer);
		}

		public static IObservable<ImmutableDictionary<TKey, TResult>> ToImmutableDictionary<TKey, TValue, TResult>(this IEnumerable<IObservable<TValue>> self, Func<TValue, TKey> keySelector, Func<TValue, TResult> resultSelector, IEqualityComparer<TKey> keyComparer = null)
		{
			return self.Merge().ToImmutableDictionary(keySelector, resultSelector, keyComparer);
		}



		public static IObservable<IEnumerable<TValue>> ToFrames<TKey, TValue>(this IObservable<ImmutableDictionary<TKey, TValue>> self, Func<TValue, bool> valuePredicate = null)
		{
			valuePredicate = valuePredicate ?? (_ => true);
			return self.Select(cid => cid.Values.Where(valuePredicate));
		}

		public static IObservable<T> DebugThrow<T>(this IObservable<T> self, Func<T, bool> predicate = null)
		{
#if DEBUG
			return self;
#else
			return self;
#endif
		}

		public static IObservable<T> DebugThrow<T>(this IObservable<T> self, string message, Func<T, bool> predicate = null)
		{
#if DEBUG
			return self;
#else
			return self;
#endif
		}
		public static IObservable<T> OnError<T>(this IObservable<T> self, Action<Exception> onError)
		{
			return Observable.Create<T>
			(
				o =>
				{
					return self.Subscribe
					(
						o.OnNext,
						e =>
						{
							try
							{
								onError(e);
								o.OnError(e);
							}
							catch (Exception fe)
							{
								o.OnError(new AggregateException(e, fe));
							}
						},
						o.OnCompleted
					);
				}
			);
		}

		#region WhenDone Methods

		public static IObservable<T> WhenCompleted<T>(this IObservable<T> self, Action onCompleted)
		{
			return Observable.Create<T>
			(
				o =>
				{
					return self.Subscribe
					(
						o.OnNext,
						o.OnError,
						() =>
						{
							try
							{
								onCompleted();
							}
							catch (Exception fe)
							{
								o.OnError(fe);
								return;
							}

							o.OnCompleted();
						}
					);
				}
			);
		}

		public static IObservable<T> WhenDone<T>(this IObservable<T> self, Action<Exception> onError, Action onCompleted)
		{
			return Observable.Create<T>
			(
				o =>
				{
					return self.Subscribe
					(
						o.OnNext,
						e =>
						{
							try
							{
								onError(e);
								o.OnError(e);
							}
							catch (Exception fe)
							{
								o.OnError(new AggregateException(e, fe));
							}
						},
						() =>
						{
							try
							{
								onCompleted();
							}
							catch (Exception fe)
							{
								o.OnError(fe);
								return;
							}

							o.OnCompleted();
						}
					);
				}
			);
		}

		public static IObservable<T> WhenDone<T, U>(this IObservable<T> self, IObserver<U> doneObserver)
		{
			return self.WhenDone(doneObserver.OnError, doneObserver.OnCompleted);
		}

		#endregion

		public static IObservable<T> WithoutCompletion<T>(this IObservable<T> self)
		{
			return Observable.Create<T>
			(
				o =>
				{
					return self.Subscribe
					(
						o.OnNext,
						o.OnError,
						Actions.Nop
					);
				}

			);
		}

		public static IObservable<T> WithoutData<T>(this IObservable<T> self)
		{
			return Observable.Create<T>
			(
				o =>
				{
					return self.Subscribe
					(
						o.OnError,
						o.OnCompleted
					);
				}
			);
		}

		public static IObservable<T> CompletesWhen<T, U>(this IObservable<T> self, IObservable<U> terminationSequence)
		{
			return Observable.Create<T>
			(
				o =>
				{
					var sub1 = self.Subscribe(o);
					var sub2 = terminationSequence.Subscribe
					(
						Actions.Nop<U>,
						o.OnError,
						o.OnCompleted
					);

					return new CompositeDisposable(sub1, sub2);
				}

			);
		}

		public static IObservable<T> CompletesWhen<T>(this IObservable<T> self, Func<T, bool> predicate)
		{
			return Observable.Create<T>
			(
				o =>
				{
					return self.Do
					(
						x =>
						{
							if (predicate(x))
							{
								o.OnNext(x);
								o.OnCompleted();
							}
						}
					).Subscribe(o);
				}
			);
		}

		public static IObservable<T> NonNull<T>(this IObservable<T> self)
		{
			return self.Where(x => x != null);
		}

		public static IObservable<Unit> ToVoid<T>(this IObservable<T> self)
		{
			return self.Select(_ => Unit.Default);
		}

		public static IObservable<T> Flatten<T>(this IObservable<IEnumerable<T>> self)
		{
			return self.SelectMany(a => a);
		}

		public static IObservable<IEnumerable<T>> Flatten<T>(this IObservable<IEnumerable<IEnumerable<T>>> self)
		{
			return self.SelectMany(a => a);
		}

		public static IObservable<T> Flatten<T>(this IObservable<IObservable<T>> self)
		{
			return self.SelectMany(a => a);
		}

		public static IObservable<T> RunWhen<T>(this IObservable<T> source, IObservable<Boolean> condition)
		{
			return Observable.Create<T>(observer =>
			{
				var sourceSubscription = new SerialDisposable();
				var conditionSubscription = condition.Subscribe(value =>
				{
					if (value)
					{
						sourceSubscription.Disposable = source.Subscribe(observer);
					}
					else
					{
						sourceSubscription.Disposable = Disposable.Empty;
					}
				}, observer.OnError, observer.OnCompleted);

				return new CompositeDisposable(sourceSubscription, conditionSubscription);
			});
		}

		public static IObservable<T> Window<T>(this IObservable<T> self, IObservable<Boolean> on)
		{
			var whenOn = on.Where(x => x);
			var whenOff = on.Where(x => !x);

			return self.Window(whenOn, _ => whenOff).Merge();
		}


		#region Subscribe Methods

		public static IDisposable Subscribe<T>(this IObservable<T> self, Action<Exception> onError, Action onCompleted)
		{
			return self.Subscribe(Actions.Nop<T>, onError, onCompleted);
		}


		public static IDisposable Subscribe<T>(this IObservable<T> self, Action onCompleted)
		{
			return self.Subscribe(Actions.Nop<T>, onCompleted);
		}

		public static IDisposable SubscribeNoCompletion<T>(this IObservable<T> self, IObserver<T> observer)
		{
			return self.Subscribe(observer.OnNext, observer.OnError);
		}

		#endregion

		#region With Wait On Dispose Methods

		public static IDisposable SubscribeWaitOnDisposed<T>(this IObservable<T> self)
		{
			return self.SubscribeWaitOnDisposed(Observer.Create<T>(Actions.Nop));
		}

		public static IDisposable SubscribeWaitOnDisposed<T>(this IObservable<T> self, IObserver<T> observer)
		{
			var shared = self.Replay(1).AutoConnect();
			return shared.CreateWaitingDisposable(shared.Subscribe(observer));
		}

		public static IDisposable SubscribeWaitOnDisposed<T>(this IObservable<T> self, Action<T> onNext)
		{
			return self.SubscribeWaitOnDisposed(Observer.Create(onNext));
		}

		public static IDisposable SubscribeWaitOnDisposed<T>(this IObservable<T> self, Action<T> onNext, Action onCompleted)
		{
			return self.SubscribeWaitOnDisposed(Observer.Create(onNext, onCompleted));
		}

		public static IDisposable SubscribeWaitOnDisposed<T>(this IObservable<T> self, Action<T> onNext, Action<Exception> onError)
		{
			return self.SubscribeWaitOnDisposed(Observer.Create(onNext, onError));
		}

		public static IDisposable SubscribeWaitOnDisposed<T>(this IObservable<T> self, Action<T> onNext, Action<Exception> onError, Action onCompleted)
		{
			return self.SubscribeWaitOnDisposed(Observer.Create(onNext, onError, onCompleted));
		}

		public static IDisposable CreateWaitingDisposable<T>(this IObservable<T> self, IDisposable subscription)
		{
			return Disposable.Create(() =>
			{
				subscription.Dispose();
				self.WaitLast();
			});
		}


		#endregion


		/// <summary>
		/// Wait the completion of the observable.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T>(this IObservable<T> self, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait(Timeout.Infinite, cancellationToken);
		}

		/// <summary>
		/// Waits the completion of the observable.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T>(this IObservable<T> self, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait((ev, to, ct) => ev.Wait(to, ct), timeout, null, cancellationToken);
		}

		/// <summary>
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T>(this IObservable<T> self, int millisecondsTimeout, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait((completed, timeout, token) => completed.Wait(timeout, token), millisecondsTimeout, null, cancellationToken);
		}

		/// <summary>
		/// Wait the completion of the observable.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T, U>(this IObservable<T> self, IConnectableObservable<U> starter, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait(Timeout.Infinite, starter, cancellationToken);
		}

		/// <summary>
		/// Waits the completion of the observable.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T, U>(this IObservable<T> self, TimeSpan timeout, IConnectableObservable<U> starter, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait((ev, to, ct) => ev.Wait(to, ct), timeout, starter, cancellationToken);
		}

		/// <summary>
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T, U>(this IObservable<T> self, int millisecondsTimeout, IConnectableObservable<U> starter, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait((completed, timeout, token) => completed.Wait(timeout, token), millisecondsTimeout, starter, cancellationToken);
		}

		/// <summary>
		/// Wait the completion of the observable.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T>(this IObservable<T> self, Func<IDisposable> beforeWait, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait(Timeout.Infinite, beforeWait, cancellationToken);
		}

		/// <summary>
		/// Waits the completion of the observable.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T>(this IObservable<T> self, TimeSpan timeout, Func<IDisposable> beforeWait, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait((ev, to, ct) => ev.Wait(to, ct), timeout, beforeWait, cancellationToken);
		}

		/// <summary>
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static IList<T> Wait<T>(this IObservable<T> self, int millisecondsTimeout, Func<IDisposable> beforeWait, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.Wait((completed, timeout, token) => completed.Wait(timeout, token), millisecondsTimeout, beforeWait, cancellationToken);
		}






		/// <summary>
		/// Wait the completion of the observable and returns the last item if there is any.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T>(this IObservable<T> self, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast(Timeout.Infinite, cancellationToken);
		}

		/// <summary>
		/// Wait the completion of the observable and returns the last item if there is any.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T>(this IObservable<T> self, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast((ev, to, ct) => ev.Wait(to, ct), timeout, null, cancellationToken);
		}

		/// <summary>
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T>(this IObservable<T> self, int millisecondsTimeout, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast((completed, timeout, token) => completed.Wait(timeout, token), millisecondsTimeout, null, cancellationToken);
		}

		/// <summary>
		/// Wait the completion of the observable and returns the last item if there is any.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T, U>(this IObservable<T> self, IConnectableObservable<U> starter, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast(Timeout.Infinite, starter, cancellationToken);
		}

		/// <summary>
		/// Wait the completion of the observable and returns the last item if there is any.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T, U>(this IObservable<T> self, TimeSpan timeout, IConnectableObservable<U> starter, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast((ev, to, ct) => ev.Wait(to, ct), timeout, starter, cancellationToken);
		}

		/// <summary>
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T, U>(this IObservable<T> self, int millisecondsTimeout, IConnectableObservable<U> starter, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast((completed, timeout, token) => completed.Wait(timeout, token), millisecondsTimeout, starter, cancellationToken);
		}

		/// <summary>
		/// Wait the completion of the observable and returns the last item if there is any.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T>(this IObservable<T> self, Func<IDisposable> beforeWait, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast(Timeout.Infinite, beforeWait, cancellationToken);
		}

		/// <summary>
		/// Wait the completion of the observable and returns the last item if there is any.
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T>(this IObservable<T> self, TimeSpan timeout, Func<IDisposable> beforeWait, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast((ev, to, ct) => ev.Wait(to, ct), timeout, beforeWait, cancellationToken);
		}

		/// <summary>
		/// 
		/// !!! SHOULD NOT BE USED TO WAIT ON UI THREAD !!! <br/>
		/// </summary>
		public static T WaitLast<T>(this IObservable<T> self, int millisecondsTimeout, Func<IDisposable> beforeWait, CancellationToken cancellationToken = default(CancellationToken))
		{
			return self.WaitLast((completed, timeout, token) => completed.Wait(timeout, token), millisecondsTimeout, beforeWait, cancellationToken);
		}






		#region Private Wait methods...

		private static IList<T> Wait<T, U, TO>(this IObservable<T> self, Func<ManualResetEventSlim, TO, CancellationToken, bool> wait, TO timeout, IConnectableObservable<U> starter, CancellationToken cancellationToken)
		{
			return self.Wait(wait, timeout, starter.GetConnectFunction(), cancellationToken);
		}

		private static IList<T> Wait<T, TO>(this IObservable<T> self, Func<ManualResetEventSlim, TO, CancellationToken, bool> wait, TO timeout, Func<IDisposable> beforeWait, CancellationToken cancellationToken)
		{
			Exception exception = null;			
			var items = new List<T>();

			using (self.DoWait(wait, timeout, beforeWait, cancellationToken).Subscribe(
				x => items.Add(x),
				(Exception error) => exception = error))
			{
				exception.ThrowIfNotNull();

				return items;
			}
		}

		private static T WaitLast<T, U, TO>(this IObservable<T> self, Func<ManualResetEventSlim, TO, CancellationToken, bool> wait, TO timeout, IConnectableObservable<U> starter, CancellationToken cancellationToken)
		{
			return self.WaitLast(wait, timeout, starter.GetConnectFunction(), cancellationToken);
		}

		private static T WaitLast<T, TO>(this IObservable<T> self, Func<ManualResetEventSlim, TO, CancellationToken, bool> wait, TO timeout, Func<IDisposable> beforeWait, CancellationToken cancellationToken)
		{
			Exception exception = null;
			var last = default(T); // contains last item

			using (self.DoWait(wait, timeout, beforeWait, cancellationToken).Subscribe(
				x => last = x,
				(Exception error) => exception = error))
			{
				exception.ThrowIfNotNull();

				return last;
			}
		}

		private static IObservable<T> DoWait<T, TO>(this IObservable<T> self, Func<ManualResetEventSlim, TO, CancellationToken, bool> wait, TO timeout, Func<IDisposable> beforeWait, CancellationToken cancellationToken)
		{
			return Observable.Create<T>(observer => // => basically a Do operation with inner handling
			{
				using (var completed = new ManualResetEventSlim(false)) // event to wait
				{
					var innerDisposable = self.Subscribe(x => observer.OnNext(x),
												(Exception error) =>
												{
													try { observer.OnError(error); }
													finally { completed.Set(); }
												},
												() =>
												{
													try { observer.OnCompleted(); }
													finally { completed.Set(); }
												});

					var disposable = new CompositeDisposable(innerDisposable);

					try
					{
						if (beforeWait != null)
						{
							disposable.Add(beforeWait());
						}

						if (!wait(completed, timeout, cancellationToken))
						{
							throw new TimeoutException();
						}
					}
					catch (Exception error)
					{
						observer.OnError(error);
						return disposable;
					}

					observer.OnCompleted();

					return disposable; // return all disposable
				}
			});
		}


		private static Func<IDisposable> GetConnectFunction<U>(this IConnectableObservable<U> self)
        {
			if (self != null)
			{
				return () => self.Connect();
			}
			else
			{
				return null;
			}
		}


		#endregion
	}
}
