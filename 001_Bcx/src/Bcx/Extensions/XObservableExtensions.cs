/*
 * Reactive wrappers that validate each XDocument in a stream or convert it to XmlDocument. The
 * work is delegated per element to XDocument extensions defined elsewhere.
 */
using System;
using System.Reactive.Linq;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Quanotra
{
	public static class
	XObservableExtensions
	{
		public static IObservable<XDocument>
		Validate(this IObservable<XDocument> source, IObservable<XmlSchemaSet> observableSchemas, ValidationEventHandler validationHandler = null)
		{
			// Zip pairs the nth document with the nth schema set and buffers whichever side is
			// ahead. The result ends when either sequence completes.
			return source.Zip(observableSchemas, (document, schemas) => document.ValidateEx(schemas, validationHandler));
		}

		public static IObservable<XDocument>
		Validate(this IObservable<XDocument> source, XmlSchemaSet schemas, ValidationEventHandler validationHandler = null)
		{
			return source.Select(x => x.ValidateEx(schemas, validationHandler));
		}

		public static IObservable<System.Xml.XmlDocument>
		ToXmlDocument(this IObservable<XDocument> source, bool removeFormatting = false)
		{
			return source.Select(x => x.ToXmlDocument(removeFormatting));
		}
	}
}
