/*
 * Round-trips a message through ToSoap, Sign and Encrypt and back through Decrypt, Unsign and
 * FromSoap. It also checks the signature timestamps, required versus optional checks, passthrough
 * when the certificate is null, and refusal of a foreign key identifier. SignatureCheckTests sets
 * SIG_CHECK before creating a new domain, runs Checker there, and restores the previous value
 * after the domain is unloaded.
 */
using System;
using System.Xml;
using Quanotra.Security;
using Quanotra.Xml;
using Xunit;

namespace Quanotra.Tests.Library
{
	public class SoapSecurityTests
	{
		internal const string Message = "<m:Msg xmlns:m='urn:m'><m:Value>42</m:Value></m:Msg>";

		/// <summary>
		/// 04:04:05 at +01:00 is 03:04:05 UTC, which the timestamp test expects as Created.
		/// </summary>
		static readonly DateTimeOffset Created = new DateTimeOffset(2025, 1, 2, 4, 4, 5, TimeSpan.FromHours(1));

		[Fact]
		public void SignedAndEncryptedBodyComesBackIntact()
		{
			var certificate = Support.Certificate();
			var message = XmlDocumentEx.Parse(SoapSecurityTests.Message);

			// Signing and encrypting leave the source message untouched, and the encrypted copy no
			// longer exposes the Value element.
			var sent = message.ToSoap().Sign(certificate, DateTimeOffset.UtcNow).Encrypt(certificate);
			Assert.Equal("Msg", message.DocumentElement.LocalName);
			Assert.Empty(sent.GetElementsByTagName("Value", "urn:m"));

			// Decryption comes before Unsign, the reverse of the sending order.
			var received = sent.Decrypt(certificate, true).Unsign(certificate, true).FromSoap();
			Assert.Equal(message.DocumentElement.OuterXml, received.DocumentElement.OuterXml);
		}

		[Theory]
		[InlineData(null, "2025-01-02T03:34:05.000Z")]
		[InlineData(5, "2025-01-02T03:09:05.000Z")]
		public void SignatureTimestampIsUtcAndExpiresAfterTheDelay(int? minutes, string expires)
		{
			// Without a delay, Expires falls 30 minutes after Created (03:34:05); with 5 minutes
			// it falls at 03:09:05.
			var delay = minutes.HasValue ? TimeSpan.FromMinutes(minutes.Value) : (TimeSpan?) null;
			var signed = XmlDocumentEx.Parse(SoapSecurityTests.Message).ToSoap().Sign(Support.Certificate(), SoapSecurityTests.Created, delay);
			const string utility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

			Assert.Equal("2025-01-02T03:04:05.000Z", signed.GetElementsByTagName("Created", utility)[0].InnerText);
			Assert.Equal(expires, signed.GetElementsByTagName("Expires", utility)[0].InnerText);
		}

		[Fact]
		public void UnsignedOrPlainMessagesAreRefusedOnlyWhenRequired()
		{
			var certificate = Support.Certificate();
			var soap = XmlDocumentEx.Parse(SoapSecurityTests.Message).ToSoap();

			// With required true, a plain message is refused with reason Missing, or with an
			// EncryptionException. With required false, the content comes back unchanged.
			Assert.Equal(SignatureException.Reasons.Missing, Assert.Throws<SignatureException>(() => soap.Unsign(certificate, true)).Reason);
			Assert.Throws<EncryptionException>(() => soap.Decrypt(certificate, true));
			Assert.Equal(soap.OuterXml, soap.Unsign(certificate, false).OuterXml);
			Assert.Equal(soap.OuterXml, soap.Decrypt(certificate, false).OuterXml);
		}

		[Fact]
		public void WithoutCertificateMessagesPassUnchanged()
		{
			var soap = XmlDocumentEx.Parse(SoapSecurityTests.Message).ToSoap();

			// A null certificate makes every step return the very same document.
			Assert.Same(soap, soap.Sign(null, SoapSecurityTests.Created));
			Assert.Same(soap, soap.Encrypt(null));
			Assert.Same(soap, soap.Decrypt(null, true));
			Assert.Same(soap, soap.Unsign(null, true));
		}

		[Fact]
		public void KeyForAnotherCertificateIsRefused()
		{
			var certificate = Support.Certificate();
			var encrypted = XmlDocumentEx.Parse(SoapSecurityTests.Message).ToSoap().Encrypt(certificate);
			// The key identifier is overwritten so that it no longer matches the certificate.
			encrypted.GetElementsByTagName("KeyIdentifier", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")[0].InnerText = "AAAA";

			Assert.Throws<EncryptionException>(() => encrypted.Decrypt(certificate, true));
		}
	}

	[Collection(Isolated.Name)]
	public class SignatureCheckTests
	{
		[Theory]
		[InlineData("true")]
		[InlineData(null)]
		public void ATamperedBodyOrAnExpiredMessageIsRefused(string sigCheck)
		{
			// The previous value is saved here and restored in the finally block, so other tests
			// see the variable unchanged.
			var previous = Environment.GetEnvironmentVariable("SIG_CHECK");
			Environment.SetEnvironmentVariable("SIG_CHECK", sigCheck);
			var domain = Support.NewDomain("sig-check");
			try
			{
				// With SIG_CHECK either "true" or unset, the tampered and expired messages are
				// refused with the matching reasons.
				Assert.Equal("intact accepted, tampered Tampered, expired Expired", Support.CreateIn<Checker>(domain).Run());
			}
			finally
			{
				AppDomain.Unload(domain);
				Environment.SetEnvironmentVariable("SIG_CHECK", previous);
			}
		}

		/// <summary>
		/// Runs in a new AppDomain: SoapExtensions reads SIG_CHECK once, when its type is initialised.
		/// </summary>
		public class Checker : MarshalByRefObject
		{
			public string Run()
			{
				var certificate = Support.Certificate();
				var signed = XmlDocumentEx.Parse(SoapSecurityTests.Message).ToSoap().Sign(certificate, DateTimeOffset.UtcNow);
				// The intact message must pass the required check without throwing.
				signed.Unsign(certificate, true);

				// The clone keeps the tampering from touching the signed original.
				var tampered = signed.CloneDeep();
				tampered.GetElementsByTagName("Value", "urn:m")[0].InnerText = "43";
				// Signed an hour in the past, this message is beyond its expiry by the time it is
				// checked.
				var expired = XmlDocumentEx.Parse(SoapSecurityTests.Message).ToSoap().Sign(certificate, DateTimeOffset.UtcNow.AddHours(-1));

				return "intact accepted, tampered " + Checker.Refusal(tampered, certificate) + ", expired " + Checker.Refusal(expired, certificate);
			}

			/// <summary>
			/// Returns "accepted" when Unsign passes, and otherwise the name of the
			/// SignatureException reason.
			/// </summary>
			static string Refusal(XmlDocument message, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
			{
				try
				{
					message.Unsign(certificate, true);
					return "accepted";
				}
				catch (SignatureException e)
				{
					return e.Reason.ToString();
				}
			}
		}
	}
}
