/*
 * Sends one request over WIPC and yields the first response that belongs to it. Each subscription
 * listens to the shared response window first and then sends the UTF-8 request on a pool thread.
 * Responses are converted and filtered by the caller's predicate, and the first match is emitted
 * as a bundle. Only that match completes the sequence; a failed send ends it with an error.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Quanotra.Runtime.Remoting.Channels.Wipc
{
    public static class WipcChannel
    {
        public static IObservable<WipcBundle<TIn, TOut>> SendUtf8<TIn, TOut>(TIn self, IntPtr targetWnd, WipcListener responseListener, Func<TIn, string> inputSelector, Func<string, TOut> outputSelector, Func<TIn, TOut, bool> bundlePredicate, TimeSpan? timeout = null)
        {
            return Observable.Create<WipcBundle<TIn, TOut>>
            (
                (observer) =>
                {
                    // Every message reaching the listener is converted, including replies meant
                    // for other requests. The predicate alone decides which one answers this
                    // request.
                    var responses   = from wipcResponseMessage in responseListener
                                      let output                = outputSelector(wipcResponseMessage.Data)
                                      where bundlePredicate(self, output)
                                      select WipcBundle.Create(self, output);

                    // FromAsync defers the send until subscription and passes a token that cancels
                    // a send not yet started when the subscription is disposed.
                    var sendEmitter         = Observable.FromAsync
                    (
                        ct => Task.Run(() =>
                        {
                            return WipcNative.SendUtf8(targetWnd, responseListener.Handle, inputSelector(self), timeout);
                        }, ct)
                    );

                    return new CompositeDisposable
                    (
                        responses.Take(1).Subscribe(observer),
                        sendEmitter.Subscribe(_ => { }, observer.OnError)
                    );
                }
            );
        }
    }
}
