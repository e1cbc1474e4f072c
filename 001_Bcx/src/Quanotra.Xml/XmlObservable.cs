/*
 * Builds an XmlSchemaSet from a stream of XSD texts. Each text is parsed and added as it arrives,
 * and the set is compiled once the source completes. The set is then sent as the single value
 * before completion. The array and enumerable overloads turn their input into an observable first.
 * Errors from the source, parsing or compiling go to OnError.
 */
using Quanotra.Xml.Schema;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Quanotra.Xml
{
    public static class XmlObservable
    {
        public static IObservable<XmlSchemaSet> CreateSchemaSet(
             params string[] xsdContents)
        {
            return CreateSchemaSet(xsdContents.AsEnumerable());
        }


        public static IObservable<XmlSchemaSet> CreateSchemaSet(
             IEnumerable<string> xsdContents)
        {
            return CreateSchemaSet(xsdContents.ToObservable());
        }


        public static IObservable<XmlSchemaSet> CreateSchemaSet(
             IObservable<string> xsdContents)
        {
            return Observable.Create<XmlSchemaSet>(
                o =>
                {
                    // A new set is made for each subscription, so each subscriber builds and
                    // compiles its own set.
                    var schemaSet = new XmlSchemaSet();

                    var subscription = xsdContents.Subscribe(
                        x =>
                        {
                            try
                            {
                                // Parse or add failures go to OnError instead of being thrown back
                                // into the source.
                                schemaSet.Add(XmlSchemas.CreateSchema(x));
                            }
                            catch (System.Exception ex)
                            {
                                o.OnError(ex);
                            }
                        },
                        o.OnError,
                        () =>
                        {
                            try
                            {
                                // Compiling happens only on completion; an empty source compiles
                                // and emits an empty set.
                                schemaSet.Compile();
                            }
                            catch (System.Exception ex)
                            {
                                o.OnError(ex);
                                // The return keeps a set that failed to compile from being
                                // emitted.
                                return;
                            }
                            o.OnNext(schemaSet);
                            o.OnCompleted();
                        });
                    // Disposing the result unsubscribes from the XSD source.
                    return subscription;
                });
        }
    }
}
