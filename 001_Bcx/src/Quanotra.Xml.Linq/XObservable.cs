/*
 * Wraps XDocument.Load in observables: the single-uri form runs the load through Observable.Start,
 * and the stream form loads each uri in turn inside Select.
 */
using System;
using System.Reactive.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Quanotra.Xml.Linq
{
    public static class XObservable
    {
        public static IObservable<XDocument> LoadDocument(string uri)
        {
            return Observable.Start<XDocument>(() => XDocument.Load(uri));
        }


        public static IObservable<XDocument> LoadDocument(IObservable<string> uris)
        {
            return uris.Select(uri => XDocument.Load(uri));
        }
    }
}
