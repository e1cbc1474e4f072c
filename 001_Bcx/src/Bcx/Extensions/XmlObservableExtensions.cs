/*
 * Reactive wrappers that apply XmlDocument operations to each element of a stream: validation,
 * SOAP wrapping, signing, encryption, decryption and conversion to XDocument. The per-document
 * work is done by XmlDocument extension methods. Select and Zip run lazily for each document on
 * subscription, and an exception thrown for one document ends the stream with OnError.
 */
using System;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Quanotra
{
	public static class
	XmlObservableExtensions
	{
		public static IObservable<XmlDocument>
		Validate(this IObservable<XmlDocument> source, IObservable<XmlSchemaSet> observableSchemas, ValidationEventHandler validationHandler = null)
		{
			// Pairs documents and schema sets by position. The output stops at whichever sequence
			// completes first.
			return source.Zip(observableSchemas, (document, schemas) => document.Validate(schemas, validationHandler));
		}

		public static IObservable<XmlDocument>
		Validate(this IObservable<XmlDocument> source, XmlSchemaSet schemas, ValidationEventHandler validationHandler = null)
		{
			return source.Select(x => x.Validate(schemas, validationHandler));
		}

		public static IObservable<XmlDocument>
		ToSoap(this IObservable<XmlDocument> source)
		{
			return source.Select(x => x.ToSoap());
		}

		public static IObservable<XmlDocument>
		ToSoapMutable(this IObservable<XmlDocument> source)
		{
			return source.Select(x => x.ToSoapMutable());
		}

		public static IObservable<XmlDocument>
		Sign(this IObservable<XmlDocument> source, X509Certificate2 certificate, DateTimeOffset currentTime, TimeSpan? expirationDelay = null)
		{
			// With no certificate the stream passes through unchanged, so signing is optional for
			// callers. The Encrypt and Decrypt wrappers below treat a null certificate the same
			// way.
			if (certificate == null)
			{
				return source;
			}
			else
			{
				// currentTime is captured once when the pipeline is built, so every document in
				// the stream is signed with that same time.
				return source.Select(x => x.Sign(certificate, currentTime, expirationDelay));
			}
		}

		public static IObservable<XmlDocument>
		SignMutable(this IObservable<XmlDocument> source, X509Certificate2 certificate, DateTimeOffset currentTime, TimeSpan? expirationDelay = null)
		{
			if (certificate == null)
			{
				return source;
			}
			else
			{
				return source.Select(x => x.SignMutable(certificate, currentTime, expirationDelay));
			}
		}

		public static IObservable<XmlDocument>
		Encrypt(this IObservable<XmlDocument> source, X509Certificate2 certificate)
		{
			if (certificate == null)
			{
				return source;
			}
			else
			{
				return source.Select(x => x.Encrypt(certificate));
			}
		}

		public static IObservable<XmlDocument>
		EncryptMutable(this IObservable<XmlDocument> source, X509Certificate2 certificate)
		{
			if (certificate == null)
			{
				return source;
			}
			else
			{
				return source.Select(x => x.EncryptMutable(certificate));
			}
		}

		public static IObservable<XmlDocument>
		Decrypt(this IObservable<XmlDocument> source, X509Certificate2 certificate, bool throwIfNotEncrypted)
		{
			if (certificate == null)
			{
				return source;
			}
			else
			{
				// throwIfNotEncrypted is passed straight to the per-document Decrypt, which
				// decides what to do with input that is not encrypted.
				return source.Select(x => x.Decrypt(certificate, throwIfNotEncrypted));
			}
		}

		public static IObservable<XmlDocument>
		DecryptMutable(this IObservable<XmlDocument> source, X509Certificate2 certificate, bool throwIfNotEncrypted)
		{
			if (certificate == null)
			{
				return source;
			}
			else
			{
				return source.Select(x => x.DecryptMutable(certificate, throwIfNotEncrypted));
			}
		}

		public static IObservable<XDocument>
		ToXDocument(this IObservable<XmlDocument> source, XDeclaration defaultDeclaration = null, LoadOptions options = LoadOptions.PreserveWhitespace)
		{
			return source.Select(x => x.ToXDocument(defaultDeclaration, options));
		}
	}
}
