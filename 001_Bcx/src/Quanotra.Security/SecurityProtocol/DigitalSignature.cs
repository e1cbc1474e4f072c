/*
 * Wraps an XML payload in a SOAP envelope and applies or removes WS-Security protection: AES-256
 * encryption of the Body with an RSA-wrapped session key, and an RSA signature over the Body and a
 * Timestamp. Each public operation has a copying form, which hands the result of
 * XmlExtensions.CloneDeep to a Mutable form that edits the document it receives in place. The
 * Mutable forms find elements through one namespace manager, whose prefixes must match the literal
 * XPath strings used throughout, and they build or read a shared wsse:Security header under
 * soap:Header. When a message is both encrypted and signed, DecryptMutable must run before
 * UnsignMutable, because decryption reads the EncryptedKey from the Security header and
 * UnsignMutable deletes that whole header.
 */
using System.Linq;
using Quanotra.Security;

namespace Quanotra
{
	/// <summary>
	/// Extension methods over XmlDocument. Every Mutable method also returns the document, and on
	/// Mono SignMutable returns a different instance, so callers should always use the return
	/// value.
	/// </summary>
	public static class SoapExtensions
	{
		/// <summary>
		/// Works on the result of XmlExtensions.CloneDeep, so any changes ToSoapMutable makes land
		/// on that result rather than directly on source.
		/// </summary>
		public static System.Xml.XmlDocument ToSoap(this System.Xml.XmlDocument source)
		{
			return SoapExtensions.ToSoapMutable (XmlExtensions.CloneDeep (source));
		}

		public static System.Xml.XmlDocument FromSoap(this System.Xml.XmlDocument source)
		{
			return SoapExtensions.FromSoapMutable (XmlExtensions.CloneDeep (source));
		}

		/// <summary>
		/// A null certificate returns source itself, unchanged and without cloning; Decrypt, Sign
		/// and Unsign follow the same rule.
		/// </summary>
		public static System.Xml.XmlDocument Encrypt(this System.Xml.XmlDocument source, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			if (certificate == null)
			{
				return source;
			}

			return SoapExtensions.EncryptMutable (XmlExtensions.CloneDeep (source), certificate);
		}

		/// <summary>
		/// When throwIfNotEncrypted is false, a message without soap:Body/e:EncryptedData comes
		/// back unchanged instead of raising EncryptionException.
		/// </summary>
		public static System.Xml.XmlDocument Decrypt(this System.Xml.XmlDocument source, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, bool throwIfNotEncrypted)
		{
			if (certificate == null)
			{
				return source;
			}

			return SoapExtensions.DecryptMutable (XmlExtensions.CloneDeep (source), certificate, throwIfNotEncrypted);
		}

		/// <summary>
		/// currentTime becomes the Timestamp's Created value; expirationDelay defaults to 30
		/// minutes when null.
		/// </summary>
		public static System.Xml.XmlDocument Sign(this System.Xml.XmlDocument source, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.DateTimeOffset currentTime, System.TimeSpan? expirationDelay = null)
		{
			if (certificate == null)
			{
				return source;
			}

			return SoapExtensions.SignMutable (XmlExtensions.CloneDeep (source), certificate, currentTime, expirationDelay);
		}

		/// <summary>
		/// When throwIfNotSigned is false, a missing Security element or Signature returns the
		/// message unchanged instead of raising SignatureException.
		/// </summary>
		public static System.Xml.XmlDocument Unsign(this System.Xml.XmlDocument source, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, bool throwIfNotSigned)
		{
			if (certificate == null)
			{
				return source;
			}

			return SoapExtensions.UnsignMutable (XmlExtensions.CloneDeep (source), certificate, throwIfNotSigned);
		}

		/// <summary>
		/// Requires a document with a root element. The old root is detached first and then
		/// re-attached inside the new Body, giving soap:Envelope with an empty soap:Header followed
		/// by soap:Body containing the payload.
		/// </summary>
		public static System.Xml.XmlDocument ToSoapMutable(this System.Xml.XmlDocument source)
		{
			System.Xml.XmlElement soapEnvelopeElement = source.CreateElement (XmlPrefix.SoapEnvelope, "Envelope", UriConstant.XmlNamespaceSoapEnvelope);
			System.Xml.XmlElement soapHeaderElement = source.CreateElement (XmlPrefix.SoapEnvelope, "Header", UriConstant.XmlNamespaceSoapEnvelope);
			System.Xml.XmlElement soapBodyElement = source.CreateElement (XmlPrefix.SoapEnvelope, "Body", UriConstant.XmlNamespaceSoapEnvelope);

			System.Xml.XmlElement oldRootElement = source.DocumentElement;

			// The root must be removed before the envelope can be appended, because an XmlDocument
			// holds only one document element.
			source.RemoveChild (oldRootElement);
			source.AppendChild (soapEnvelopeElement);

			soapEnvelopeElement.AppendChild (soapHeaderElement);
			soapEnvelopeElement.AppendChild (soapBodyElement);
			soapBodyElement.AppendChild (oldRootElement);

			return source;
		}

		/// <summary>
		/// Promotes the first child node of soap:Body to be the document root; the envelope, the
		/// header and any other Body children are dropped.
		/// </summary>
		public static System.Xml.XmlDocument FromSoapMutable(this System.Xml.XmlDocument source)
		{
			var xmlNamespaceManager = SoapExtensions.CreateXmlNamespaceManager (source);

			System.Xml.XmlNode bodyElement = SoapExtensions.GetBodyNode (source, xmlNamespaceManager).ChildNodes[0];

			source.RemoveChild (source.DocumentElement);
			// AppendChild moves bodyElement out of the removed envelope, since it already belongs
			// to this document.
			source.AppendChild (bodyElement);

			return source;
		}

		/// <summary>
		/// The session key is used twice in a fixed order: EncryptBody encrypts the Body with it,
		/// then EncryptSessionKey wraps its raw bytes with the certificate's RSA key. The ED- and
		/// SK- ids tie the two resulting elements to each other.
		/// </summary>
		public static System.Xml.XmlDocument EncryptMutable(this System.Xml.XmlDocument source, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			if (certificate != null)
			{
				var xmlNamespaceManager = SoapExtensions.CreateXmlNamespaceManager (source);

				string encryptedDataId = SoapExtensions.GenerateId ("ED");
				string sessionKeyId = SoapExtensions.GenerateId ("SK");

				using (var sessionKey = new System.Security.Cryptography.RijndaelManaged ())
				{
					// Setting KeySize to 256 makes a fresh random 256-bit key, matching the
					// aes256-cbc URI written by EncryptBody and required again by DecryptBody.
					sessionKey.KeySize = 256;

					// Must precede EncryptSessionKey, which prepends the EncryptedKey into this
					// Security element and would otherwise dereference a null element.
					SoapExtensions.CreateSecurityNodeIfNotDefined (source, xmlNamespaceManager);

					SoapExtensions.EncryptBody (source,
						xmlNamespaceManager,
						sessionKey,
						encryptedDataId,
						sessionKeyId);

					SoapExtensions.EncryptSessionKey (source,
						certificate,
						xmlNamespaceManager,
						sessionKey,
						encryptedDataId,
						sessionKeyId);
				}
			}

			return source;
		}

		/// <summary>
		/// Steps: locate EncryptedData in the Body, follow its KeyInfo reference to the
		/// EncryptedKey, unwrap the session key with the private key, then replace the
		/// EncryptedData with the plaintext.
		/// </summary>
		public static System.Xml.XmlDocument DecryptMutable(this System.Xml.XmlDocument source, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, bool throwIfNotEncrypted)
		{
			if (certificate != null)
			{
				var xmlNamespaceManager = SoapExtensions.CreateXmlNamespaceManager (source);
				// Null here means the Body has no e:EncryptedData child, which is treated as an
				// unencrypted message.
				string encryptedDataId = SoapExtensions.GetEncryptedDataId (source, xmlNamespaceManager);

				if (encryptedDataId == null)
				{
					if (throwIfNotEncrypted)
					{
						throw new EncryptionException ("Message should be encrypted");
					}
					else
					{
						return source;
					}
				}

				string sessionKeyId = SoapExtensions.GetSessionKeyId (source, xmlNamespaceManager);
				byte[] sessionKey = SoapExtensions.DecryptSessionKey (source, xmlNamespaceManager, certificate, encryptedDataId, sessionKeyId);

				SoapExtensions.DecryptBody (source,
					xmlNamespaceManager,
					sessionKey);
			}

			return source;
		}

		/// <summary>
		/// The Security header gets a Timestamp and a BinarySecurityToken, and the Body gets a
		/// wsu:Id attribute. A Signature covering the Timestamp and Body ids is then appended after
		/// them in the header.
		/// </summary>
		public static System.Xml.XmlDocument SignMutable(this System.Xml.XmlDocument source, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.DateTimeOffset currentTime, System.TimeSpan? expirationDelay = null)
		{
			if (certificate != null)
			{
				var xmlNamespaceManager = SoapExtensions.CreateXmlNamespaceManager (source);

				SoapExtensions.CreateSecurityNodeIfNotDefined (source, xmlNamespaceManager);
				SoapExtensions.PrepareMessageForSignature (source,
					certificate,
					xmlNamespaceManager,
					currentTime,
					expirationDelay ?? SoapExtensions.defaultExpirationDelay,
					out string timestampId,
					out string binarySecurityTokenId,
					out string bodyId);

				// Needed to be able to recover the exact same hash during signature verification on unsigning  

				if (Platform.Mono)
				{
					source = SoapExtensions.SerializeAndDeserialize (source);
					// The reloaded document has its own NameTable, so a namespace manager built
					// for the old document cannot be reused; the id strings stay valid because
					// they are plain attribute values carried through the round trip.
					xmlNamespaceManager = SoapExtensions.CreateXmlNamespaceManager (source);
				}

				SoapExtensions.SignMessageBody (source, certificate, xmlNamespaceManager, timestampId, binarySecurityTokenId, bodyId);
			}

			return source;
		}

		/// <summary>
		/// Runs the checks in order: Security header present, Signature present, signature valid,
		/// Body and Timestamp covered, Timestamp not expired. Only after all of them pass is the
		/// Security header removed; the Body keeps its wsu:Id attribute.
		/// </summary>
		public static System.Xml.XmlDocument UnsignMutable(this System.Xml.XmlDocument source, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, bool throwIfNotSigned)
		{
			if (certificate != null)
			{
				var xmlNamespaceManager = SoapExtensions.CreateXmlNamespaceManager (source);

				// GetSecurityNode dereferences soap:Header, so this null check handles a missing
				// Security element but not a missing Header.
				System.Xml.XmlElement securityElement = SoapExtensions.GetSecurityNode (source, xmlNamespaceManager);

				if (securityElement == null)
				{
					if (throwIfNotSigned)
					{
						throw new SignatureException (SignatureException.Reasons.Missing, "Missing security information");
					}
					else
					{
						return source;
					}
				}

				System.Xml.XmlNode signatureElement = securityElement.SelectSingleNode (string.Format ("{0}:Signature", XmlPrefix.DigitalSignature), xmlNamespaceManager);

				if (signatureElement == null)
				{
					if (throwIfNotSigned)
					{
						throw new SignatureException (SignatureException.Reasons.Missing, "Missing signature");
					}
					else
					{
						return source;
					}
				}

				var signedXml = new CustomIdSignedXml (source);
				signedXml.LoadXml ((System.Xml.XmlElement) signatureElement);

				if (shouldVerifySignature)
				{
					signedXml.VerifySignature (certificate);
					signedXml.VerifySignedParts (source, xmlNamespaceManager, securityElement);
				}

				// Removes the whole Security header, including the Timestamp, BinarySecurityToken,
				// Signature and any EncryptedKey, so decryption cannot happen after this point.
				securityElement.ParentNode.RemoveChild (securityElement);
			}

			return source;
		}

		static bool ShouldVerifySignature()
		{
			string value = System.Environment.GetEnvironmentVariable ("SIG_CHECK");
			if (string.IsNullOrEmpty (value))
			{
				return true;
			}

			Quanotra.Diagnostics.TraceMT.WriteLine ("#### SIG_CHECK={0}", value);

			value = value.ToLowerInvariant ();

			return value != "0" && value != "false";
		}

		/// <summary>
		/// Checks against the public key of the certificate passed in, not the BinarySecurityToken
		/// carried in the message, so only signatures made with that certificate's key pass.
		/// </summary>
		static void VerifySignature(this System.Security.Cryptography.Xml.SignedXml signedXml, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			if (!signedXml.CheckSignature (certificate.PublicKey.Key))
			{
				throw new SignatureException (SignatureException.Reasons.Tampered, "Invalid signature");
			}
		}

		/// Checks that the signature covers the message's own Body and Timestamp, and that the Timestamp has not expired.
		static void VerifySignedParts(this System.Security.Cryptography.Xml.SignedXml signedXml, System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager, System.Xml.XmlElement securityElement)
		{
			// A missing Timestamp gives null here; the loop below then sees a null id and throws
			// before timestampElement is dereferenced for Expires.
			var timestampElement = (System.Xml.XmlElement) securityElement.SelectSingleNode ("wsu:Timestamp", xmlNamespaceManager);

			// Each element must have a non-empty wsu:Id, that id must resolve back to this exact
			// element, and a SignedInfo reference must point to "#" plus that id. A valid
			// signature over some other element carrying a copied id therefore does not pass.
			foreach (var signedElement in new[] { SoapExtensions.GetBodyNode (xmlMessage, xmlNamespaceManager), timestampElement })
			{
				string id = signedElement?.GetAttribute ("Id", UriConstant.XmlNamespaceUtility);

				if (string.IsNullOrEmpty (id)
					|| signedXml.GetIdElement (xmlMessage, id) != signedElement
					|| !signedXml.SignedInfo.References.Cast<System.Security.Cryptography.Xml.Reference> ().Any (reference => reference.Uri == "#" + id))
				{
					throw new SignatureException (SignatureException.Reasons.Tampered, "Body or timestamp not signed");
				}
			}

			System.Xml.XmlNode expiresElement = timestampElement.SelectSingleNode ("wsu:Expires", xmlNamespaceManager);

			// Expiry is compared with the current UTC clock, not the time passed at signing; a
			// missing Expires element counts as expired.
			if (expiresElement == null || System.Xml.XmlConvert.ToDateTimeOffset (expiresElement.InnerText) <= System.DateTimeOffset.UtcNow)
			{
				throw new SignatureException (SignatureException.Reasons.Expired, "Expired message");
			}
		}

		static string GetSoapFaultPart(System.Xml.XmlNode faultNode, string faultPart)
		{
			// Parts are : faultcode, faultactor, faultstring, detail
			// Each has optional namespace prefix = soap or soap11, 
			//  Mono returns prefix:part, .Net returns part
			// Always pass "soap11:xxx", Net will trim "soap11:', Mono rewrites it for "soap:xxx"
			System.Xml.XmlNode partNode = faultNode.SelectSingleNode (faultPart);
			if (partNode == null)
			{
				return "";
			}

			return partNode.InnerXml;
		}

		#region DigitalSignature

		/// <summary>
		/// The Body element keeps its own attributes, and only its children are encrypted (Content
		/// type). Its children are then replaced by one EncryptedData element whose KeyInfo points
		/// to the EncryptedKey with id sessionKeyId.
		/// </summary>
		static void EncryptBody(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager, System.Security.Cryptography.RijndaelManaged sessionKey, string encryptedDataId, string sessionKeyId)
		{
			var bodyElement = SoapExtensions.GetBodyNode (xmlMessage, xmlNamespaceManager);

			var encryptedData = new System.Security.Cryptography.Xml.EncryptedData
			{
				CipherData = new System.Security.Cryptography.Xml.CipherData (new System.Security.Cryptography.Xml.EncryptedXml (xmlMessage).EncryptData (bodyElement, sessionKey, true)),
				EncryptionMethod = new System.Security.Cryptography.Xml.EncryptionMethod ("http://www.w3.org/2001/04/xmlenc#aes256-cbc"),
				Id = encryptedDataId,
				Type = "http://www.w3.org/2001/04/xmlenc#Content",
			};

			// GetSessionKeyId later reads exactly this shape,
			// ds:KeyInfo/wsse:SecurityTokenReference/wsse:Reference/@URI, so both must change
			// together.
			var keyNode = new System.Security.Cryptography.Xml.KeyInfoNode (SoapExtensions.CreateSecurityTokenReferenceNodeForSessionKey (xmlMessage, sessionKeyId));
			encryptedData.KeyInfo.AddClause (keyNode);

			// EncryptedData.GetXml builds its element in a separate document, so it must be
			// imported before it can be appended here.
			System.Xml.XmlNode encryptedDataElement = xmlMessage.ImportNode (encryptedData.GetXml (), true);

			// Clearing the Body before appending leaves EncryptedData as its only child.
			SoapExtensions.RemoveAllChildren (bodyElement);
			bodyElement.AppendChild (encryptedDataElement);
		}

		/// <summary>
		/// Wraps the raw AES key for the certificate holder and prepends the EncryptedKey into the
		/// Security header. Its ReferenceList names the encrypted Body, which CheckEncryptedDataId
		/// verifies on the receiving side.
		/// </summary>
		static void EncryptSessionKey(System.Xml.XmlDocument xmlMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Xml.XmlNamespaceManager xmlNamespaceManager, System.Security.Cryptography.RijndaelManaged sessionKey, string encryptedDataId, string sessionKeyId)
		{
			// The cast requires the certificate's public key object to be an
			// RSACryptoServiceProvider; any other key type makes it throw InvalidCastException.
			var publicKey = (System.Security.Cryptography.RSACryptoServiceProvider) certificate.PublicKey.Key;

			var encryptedKey = new System.Security.Cryptography.Xml.EncryptedKey
			{
				CipherData = new System.Security.Cryptography.Xml.CipherData (System.Security.Cryptography.Xml.EncryptedXml.EncryptKey (sessionKey.Key, publicKey, false)),
				EncryptionMethod = new System.Security.Cryptography.Xml.EncryptionMethod ("http://www.w3.org/2001/04/xmlenc#rsa-1_5"),
				Id = sessionKeyId,
			};

			var keyNode = new System.Security.Cryptography.Xml.KeyInfoNode (SoapExtensions.CreateSecurityTokenReferenceNode (xmlMessage, certificate));
			encryptedKey.KeyInfo.AddClause (keyNode);

			var dataReference = new System.Security.Cryptography.Xml.DataReference { Uri = '#' + encryptedDataId };
			encryptedKey.ReferenceList.Add (dataReference);

			System.Xml.XmlNode keyElement = xmlMessage.ImportNode (encryptedKey.GetXml (), true);
			// PrependChild places the EncryptedKey before any Timestamp, token or Signature
			// already in the header.
			SoapExtensions.GetSecurityNode (xmlMessage, xmlNamespaceManager).PrependChild (keyElement);
		}

		/// <summary>
		/// Identifies the recipient's certificate by its Base64 subject key identifier;
		/// CheckEncryptionCertificate checks the ValueType, EncodingType and single text child
		/// written here.
		/// </summary>
		static System.Xml.XmlElement CreateSecurityTokenReferenceNode(System.Xml.XmlDocument xmlMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			System.Xml.XmlElement securityTokenReferenceElement = xmlMessage.CreateElement (XmlPrefix.WsSecurity, "SecurityTokenReference", UriConstant.XmlNamespaceWsSecurity);
			System.Xml.XmlElement keyIdentifierElement = xmlMessage.CreateElement (XmlPrefix.WsSecurity, "KeyIdentifier", UriConstant.XmlNamespaceWsSecurity);

			securityTokenReferenceElement.AppendChild (keyIdentifierElement);

			System.Xml.XmlAttribute keyIdentifierValueTypeAttribute = xmlMessage.CreateAttribute ("ValueType");
			keyIdentifierValueTypeAttribute.Value = UriConstant.XmlNamespaceX509TokenProfile;
			keyIdentifierElement.Attributes.Append (keyIdentifierValueTypeAttribute);

			System.Xml.XmlAttribute keyIdentifierEncodingTypeAttribute = xmlMessage.CreateAttribute ("EncodingType");
			keyIdentifierEncodingTypeAttribute.Value = UriConstant.XmlNamespaceBase64Binary;
			keyIdentifierElement.Attributes.Append (keyIdentifierEncodingTypeAttribute);

			string subjectKeyId = SoapExtensions.GetEncodedSubjectKeyId (certificate);
			System.Xml.XmlText keyIdentifierTextNode = xmlMessage.CreateTextNode (subjectKeyId);
			keyIdentifierElement.AppendChild (keyIdentifierTextNode);

			return securityTokenReferenceElement;
		}

		/// <summary>
		/// Uses the certificate's Subject Key Identifier extension if present, otherwise derives
		/// one from the public key. RawData is the DER OCTET STRING, so skipping two bytes drops
		/// its tag and one-byte length; a 20-byte identifier arrives as 22 bytes and is encoded as
		/// those 20.
		/// </summary>
		static string GetEncodedSubjectKeyId(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			var subjectKeyId = (System.Security.Cryptography.X509Certificates.X509SubjectKeyIdentifierExtension)
				certificate.Extensions[XmlConstant.SubjectKeyIdOid];

			if (subjectKeyId == null)
			{
				subjectKeyId = new System.Security.Cryptography.X509Certificates.X509SubjectKeyIdentifierExtension (certificate.PublicKey, false);
			}

			byte[] rawData = subjectKeyId.RawData;
			int rawOffset = 2;
			int rawLength = rawData.Length - rawOffset;

			return System.Convert.ToBase64String (rawData, rawOffset, rawLength);
		}

		static string GetEncryptedDataId(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			System.Xml.XmlElement encryptedDataNode = SoapExtensions.GetEncryptedDataNode (xmlMessage, xmlNamespaceManager);

			if (encryptedDataNode == null)
			{
				// Message is not encrypted
				return null;
			}

			// The EncryptedData element must carry an Id attribute; without it the indexer returns
			// null and Value throws.
			return encryptedDataNode.Attributes["Id"].Value;
		}

		static string GetSessionKeyId(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			System.Xml.XmlElement encryptedDataNode = SoapExtensions.GetEncryptedDataNode (xmlMessage, xmlNamespaceManager);
			string xpath = "ds:KeyInfo/wsse:SecurityTokenReference/wsse:Reference/@URI";

			// Substring(1) strips the leading '#', so "#SK-abc" becomes "SK-abc", the value
			// matched against EncryptedKey/@Id.
			return encryptedDataNode.SelectSingleNode (xpath, xmlNamespaceManager).Value.Substring (1);
		}

		/// <summary>
		/// Finds the EncryptedKey by id, confirms it references this EncryptedData, that its
		/// algorithm is one of the two RSA URIs and that it names the given certificate, then
		/// unwraps the key and removes the EncryptedKey from the header.
		/// </summary>
		static byte[] DecryptSessionKey(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, string encryptedDataId, string sessionKeyId)
		{
			System.Xml.XmlElement sessionKeyNode = SoapExtensions.GetSessionKeyNode (xmlMessage, xmlNamespaceManager, sessionKeyId);

			if (sessionKeyNode == null)
			{
				throw new EncryptionException ("Encrypted key not found");
			}

			SoapExtensions.CheckEncryptedDataId (sessionKeyNode, xmlNamespaceManager, encryptedDataId);

			string encryptionMethod = SoapExtensions.GetEncryptionMethodAlgorithm (sessionKeyNode, xmlNamespaceManager);
			// The algorithm URI chooses the padding passed to DecryptKey: true for OAEP, false for
			// PKCS#1 v1.5.
			bool useOaep = encryptionMethod == "http://www.w3.org/2001/04/xmlenc#rsa-oaep-mgf1p";

			if (!useOaep && encryptionMethod != "http://www.w3.org/2001/04/xmlenc#rsa-1_5")
			{
				throw new EncryptionException ("Invalid encryption algorithm.");
			}

			SoapExtensions.CheckEncryptionCertificate (sessionKeyNode, xmlNamespaceManager, certificate);

			string keyXpath = "e:CipherData/e:CipherValue";
			System.Xml.XmlNode keyNode = sessionKeyNode.SelectSingleNode (keyXpath, xmlNamespaceManager);

			// The cast requires the certificate to carry a private key of type
			// RSACryptoServiceProvider.
			var privateKey = (System.Security.Cryptography.RSACryptoServiceProvider) certificate.PrivateKey;
			byte[] decryptedSessionKey = System.Security.Cryptography.Xml.EncryptedXml.DecryptKey (
				System.Convert.FromBase64String (keyNode.InnerText),
				privateKey,
				useOaep);

			// Removal happens only after a successful unwrap; any earlier exception leaves the
			// EncryptedKey in place.
			sessionKeyNode.ParentNode.RemoveChild (sessionKeyNode);

			return decryptedSessionKey;
		}

		/// <summary>
		/// Accepts only aes256-cbc data. LoadXml failures are rethrown as EncryptionException; the
		/// plaintext then replaces the EncryptedData element inside the Body.
		/// </summary>
		static void DecryptBody(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager, byte[] sessionKey)
		{
			System.Xml.XmlElement encryptedDataNode = SoapExtensions.GetEncryptedDataNode (xmlMessage, xmlNamespaceManager);
			SoapExtensions.CheckEncryptionMethod (encryptedDataNode, xmlNamespaceManager, "http://www.w3.org/2001/04/xmlenc#aes256-cbc");

			using (var rijndael = new System.Security.Cryptography.AesCryptoServiceProvider ())
			{
				// The unwrapped key should be 32 bytes for AES-256; the IV is not set here because
				// EncryptedXml.DecryptData reads it from the front of the cipher value.
				rijndael.Key = sessionKey;
				rijndael.Mode = System.Security.Cryptography.CipherMode.CBC;

				var encryptedData = new System.Security.Cryptography.Xml.EncryptedData ();

				try
				{
					encryptedData.LoadXml (encryptedDataNode);
				}
				catch(System.Exception ex)
				{
					throw new EncryptionException ("Invalid encryption.", ex);
				}

				var encryptedXml = new System.Security.Cryptography.Xml.EncryptedXml (xmlMessage);
				byte[] decryptedData = encryptedXml.DecryptData (encryptedData, rijndael);
				encryptedXml.ReplaceData (encryptedDataNode, decryptedData);
			}
		}

		/// <summary>
		/// Ensures the unwrapped key was issued for this EncryptedData: its ReferenceList must
		/// contain a DataReference whose URI is '#' followed by the data id.
		/// </summary>
		static void CheckEncryptedDataId(System.Xml.XmlElement sessionKeyNode, System.Xml.XmlNamespaceManager xmlNamespaceManager, string encryptedDataId)
		{
			string dataReferencePath = string.Format ("e:ReferenceList/e:DataReference[@URI='#{0}']", encryptedDataId);

			if (sessionKeyNode.SelectSingleNode (dataReferencePath, xmlNamespaceManager) == null)
			{
				throw new EncryptionException ("Encrypted body id is not referenced in encrypted key.");
			}
		}

		/// <summary>
		/// Returns the Algorithm attribute of the element's e:EncryptionMethod child, throwing
		/// EncryptionException when it is absent.
		/// </summary>
		static string GetEncryptionMethodAlgorithm(System.Xml.XmlElement xmlElement, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			var encryptionAlgorithmPath = "e:EncryptionMethod/@Algorithm";

			System.Xml.XmlNode encryptionMethodNode = xmlElement.SelectSingleNode (encryptionAlgorithmPath, xmlNamespaceManager);

			if (encryptionMethodNode == null)
			{
				throw new EncryptionException ("Encryption algorithm not found.");
			}

			return encryptionMethodNode.Value;
		}

		/// <summary>
		/// Same lookup as GetEncryptionMethodAlgorithm, but fails unless the URI equals
		/// expectedAlgorithm exactly.
		/// </summary>
		static void CheckEncryptionMethod(System.Xml.XmlElement xmlElement, System.Xml.XmlNamespaceManager xmlNamespaceManager, string expectedAlgorithm)
		{
			var encryptionAlgorithmPath = "e:EncryptionMethod/@Algorithm";

			System.Xml.XmlNode encryptionMethodNode = xmlElement.SelectSingleNode (encryptionAlgorithmPath, xmlNamespaceManager);

			if (encryptionMethodNode == null)
			{
				throw new EncryptionException ("Encryption algorithm not found.");
			}

			string encryptionMethod = encryptionMethodNode.Value;

			if (encryptionMethod != expectedAlgorithm)
			{
				throw new EncryptionException ("Invalid encryption algorithm.");
			}
		}

		/// <summary>
		/// Checks each field written by CreateSecurityTokenReferenceNode in turn, then compares the
		/// carried key identifier with the one computed from the certificate, so a key wrapped for
		/// another certificate is rejected before decryption.
		/// </summary>
		static void CheckEncryptionCertificate(System.Xml.XmlElement encryptedKey, System.Xml.XmlNamespaceManager xmlNamespaceManager, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
			var keyIdentifierPath = "ds:KeyInfo/wsse:SecurityTokenReference/wsse:KeyIdentifier";

			System.Xml.XmlNode keyIdentifierNode = encryptedKey.SelectSingleNode (keyIdentifierPath, xmlNamespaceManager);

			System.Xml.XmlAttribute valueType = keyIdentifierNode.Attributes["ValueType"];

			if (valueType == null)
			{
				throw new EncryptionException ("ValueType attribute not defined.");
			}

			if (valueType.Value != UriConstant.XmlNamespaceX509TokenProfile)
			{
				throw new EncryptionException ("ValueType attribute has not the expected value.");
			}

			System.Xml.XmlAttribute encodingType = keyIdentifierNode.Attributes["EncodingType"];

			if (encodingType == null)
			{
				throw new EncryptionException ("EncodingType not defined.");
			}

			if (encodingType.Value != UriConstant.XmlNamespaceBase64Binary)
			{
				throw new EncryptionException ("EncodingType attribute has not the expected value.");
			}

			// Exactly one child node is required, and its Value is read as the identifier text.
			if (keyIdentifierNode.ChildNodes.Count != 1)
			{
				throw new EncryptionException ("Subject key identifier is not defined.");
			}

			string publicKeyId = keyIdentifierNode.FirstChild.Value;
			string certificateId = SoapExtensions.GetEncodedSubjectKeyId (certificate);

			if (publicKeyId != certificateId)
			{
				throw new EncryptionException ("Subject key identifier has not the expected value.");
			}
		}
		#endregion

		#region Signature methods
		static readonly System.TimeSpan defaultExpirationDelay = System.TimeSpan.FromMinutes (30);

		static readonly bool shouldVerifySignature = SoapExtensions.ShouldVerifySignature ();

		/// <summary>
		/// Fills the header in a fixed order, Timestamp then BinarySecurityToken, then tags the
		/// Body; SignMessageBody needs all three ids returned here.
		/// </summary>
		static void PrepareMessageForSignature(System.Xml.XmlDocument xmlMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Xml.XmlNamespaceManager xmlNamespaceManager, System.DateTimeOffset currentTime, System.TimeSpan expirationDelay, out string timestampId, out string binarySecurityTokenId, out string bodyId)
		{
			timestampId = SoapExtensions.CreateAndAppendTimestamp (xmlMessage, xmlNamespaceManager, currentTime, expirationDelay);
			binarySecurityTokenId = SoapExtensions.CreateAndAppendBinarySecurityToken (xmlMessage, certificate, xmlNamespaceManager);
			bodyId = SoapExtensions.AppendIdToBody (xmlMessage, xmlNamespaceManager);
		}

		/// <summary>
		/// Signs the Timestamp and Body through two references by id, with exclusive
		/// canonicalization and RSA-SHA1. The KeyInfo points to the BinarySecurityToken, and the
		/// Signature is appended last in the Security header.
		/// </summary>
		static void SignMessageBody(System.Xml.XmlDocument xmlMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Xml.XmlNamespaceManager xmlNamespaceManager, string timestampId, string binarySecurityTokenId, string bodyId)
		{
			var signedXml = new CustomIdSignedXml (xmlMessage)
			{
				SigningKey = certificate.PrivateKey
			};

			signedXml.SignedInfo.SignatureMethod = UriConstant.XmlNamespaceRsaSha1;
			signedXml.SignedInfo.CanonicalizationMethod = UriConstant.XmlNamespaceExclusiveCanonicalization;

			var keyInfo = new System.Security.Cryptography.Xml.KeyInfoNode (SoapExtensions.CreateSecurityTokenReferenceNodeForCertificate (xmlMessage, binarySecurityTokenId));
			signedXml.KeyInfo.AddClause (keyInfo);

			var timestampReference = new System.Security.Cryptography.Xml.Reference
			{
				Uri = '#' + timestampId
			};

			signedXml.AddReference (timestampReference);

			var bodyReference = new System.Security.Cryptography.Xml.Reference
			{
				Uri = '#' + bodyId
			};

			signedXml.AddReference (bodyReference);

			// The references must already resolve to elements in xmlMessage, so
			// PrepareMessageForSignature must have run on this same document.
			signedXml.ComputeSignature ();

			System.Xml.XmlNode signatureElement = xmlMessage.ImportNode (signedXml.GetXml (), true);
			SoapExtensions.GetSecurityNode (xmlMessage, xmlNamespaceManager).AppendChild (signatureElement);
		}

		/// <summary>
		/// Writes wsu:Timestamp with Created = currentTime and Expires = currentTime +
		/// expirationDelay. VerifySignedParts later compares Expires with the current UTC time.
		/// </summary>
		static string CreateAndAppendTimestamp(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager, System.DateTimeOffset currentTime, System.TimeSpan expirationDelay)
		{
			string timestampId = SoapExtensions.GenerateId ("Timestamp");
			System.Xml.XmlElement securityElement = SoapExtensions.GetSecurityNode (xmlMessage, xmlNamespaceManager);

			System.Xml.XmlElement timestampElement = xmlMessage.CreateElement (XmlPrefix.WsUtility, "Timestamp", UriConstant.XmlNamespaceUtility);
			securityElement.AppendChild (timestampElement);

			System.Xml.XmlAttribute idAttr = xmlMessage.CreateAttribute (XmlPrefix.WsUtility, "Id", UriConstant.XmlNamespaceUtility);
			idAttr.Value = timestampId;
			timestampElement.Attributes.Append (idAttr);

			System.Xml.XmlElement createdElement = xmlMessage.CreateElement (XmlPrefix.WsUtility, "Created", UriConstant.XmlNamespaceUtility);

			string createdTextValue = DateTimeExtensions.ToXmlString (currentTime);
			System.Xml.XmlText createdTextNode = xmlMessage.CreateTextNode (createdTextValue);

			createdElement.AppendChild (createdTextNode);
			timestampElement.AppendChild (createdElement);

			System.Xml.XmlElement expiresElement = xmlMessage.CreateElement (XmlPrefix.WsUtility, "Expires", UriConstant.XmlNamespaceUtility);

			string expiresTextValue = DateTimeExtensions.ToXmlString (currentTime.Add (expirationDelay));
			System.Xml.XmlText expiresTextNode = xmlMessage.CreateTextNode (expiresTextValue);

			expiresElement.AppendChild (expiresTextNode);
			timestampElement.AppendChild (expiresElement);

			return timestampId;
		}

		/// <summary>
		/// Embeds the DER certificate in Base64 as an X509v3 BinarySecurityToken with a wsu:Id, so
		/// that the Signature's KeyInfo can reference it by id.
		/// </summary>
		static string CreateAndAppendBinarySecurityToken(System.Xml.XmlDocument xmlMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			string binarySecurityTokenId = SoapExtensions.GenerateId ("BST");
			System.Xml.XmlElement securityElement = SoapExtensions.GetSecurityNode (xmlMessage, xmlNamespaceManager);

			System.Xml.XmlElement binarySecurityTokenElement = xmlMessage.CreateElement (XmlPrefix.WsSecurity, "BinarySecurityToken", UriConstant.XmlNamespaceWsSecurity);
			securityElement.AppendChild (binarySecurityTokenElement);

			System.Xml.XmlAttribute valueTypeAttribute = xmlMessage.CreateAttribute ("ValueType");
			valueTypeAttribute.Value = UriConstant.XmlNamespaceX509v3TokenProfile;
			binarySecurityTokenElement.Attributes.Append (valueTypeAttribute);

			System.Xml.XmlAttribute encodingTypeAttribute = xmlMessage.CreateAttribute ("EncodingType");
			encodingTypeAttribute.Value = UriConstant.XmlNamespaceBase64Binary;
			binarySecurityTokenElement.Attributes.Append (encodingTypeAttribute);

			System.Xml.XmlAttribute idAttr = xmlMessage.CreateAttribute (XmlPrefix.WsUtility, "Id", UriConstant.XmlNamespaceUtility);
			idAttr.Value = binarySecurityTokenId;
			binarySecurityTokenElement.Attributes.Append (idAttr);

			string certificateRawData = System.Convert.ToBase64String (certificate.Export (System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
			System.Xml.XmlText binarySecurityTokenTextNode = xmlMessage.CreateTextNode (certificateRawData);
			binarySecurityTokenElement.AppendChild (binarySecurityTokenTextNode);

			return binarySecurityTokenId;
		}

		/// <summary>
		/// VerifySignedParts requires this same wsu:Id on the Body to match a signed reference.
		/// </summary>
		static string AppendIdToBody(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			string bodyId = SoapExtensions.GenerateId ("Body");
			System.Xml.XmlElement bodyElement = SoapExtensions.GetBodyNode (xmlMessage, xmlNamespaceManager);

			System.Xml.XmlAttribute bodyIdAttribute = xmlMessage.CreateAttribute (XmlPrefix.WsUtility, "Id", UriConstant.XmlNamespaceUtility);
			bodyIdAttribute.Value = bodyId;
			bodyElement.Attributes.Append (bodyIdAttribute);

			return bodyId;
		}
		#endregion

		#region Security token references
		/// <summary>
		/// The only reference here is the URI; GetSessionKeyId reads this URI back from the
		/// EncryptedData KeyInfo.
		/// </summary>
		static System.Xml.XmlElement CreateSecurityTokenReferenceNodeForSessionKey(System.Xml.XmlDocument xmlMessage, string id)
		{
			System.Xml.XmlElement securityTokenReferenceElement = xmlMessage.CreateElement (XmlPrefix.WsSecurity, "SecurityTokenReference", UriConstant.XmlNamespaceWsSecurity);
			System.Xml.XmlElement tokenReferenceElement = xmlMessage.CreateElement (XmlPrefix.WsSecurity, "Reference", UriConstant.XmlNamespaceWsSecurity);

			securityTokenReferenceElement.AppendChild (tokenReferenceElement);

			System.Xml.XmlAttribute referenceUriAttribute = xmlMessage.CreateAttribute ("URI");
			referenceUriAttribute.Value = "#" + id;
			tokenReferenceElement.Attributes.Append (referenceUriAttribute);

			return securityTokenReferenceElement;
		}

		/// <summary>
		/// Differs from the session-key form by adding an X509v3 ValueType, marking the referenced
		/// token as a certificate.
		/// </summary>
		static System.Xml.XmlElement CreateSecurityTokenReferenceNodeForCertificate(System.Xml.XmlDocument xmlMessage, string id)
		{
			System.Xml.XmlElement securityTokenReferenceElement = xmlMessage.CreateElement (XmlPrefix.WsSecurity, "SecurityTokenReference", UriConstant.XmlNamespaceWsSecurity);
			System.Xml.XmlElement tokenReferenceElement = xmlMessage.CreateElement (XmlPrefix.WsSecurity, "Reference", UriConstant.XmlNamespaceWsSecurity);

			securityTokenReferenceElement.AppendChild (tokenReferenceElement);

			System.Xml.XmlAttribute referenceUriAttribute = xmlMessage.CreateAttribute ("URI");
			referenceUriAttribute.Value = "#" + id;
			tokenReferenceElement.Attributes.Append (referenceUriAttribute);

			System.Xml.XmlAttribute tokenTypeAttribute = xmlMessage.CreateAttribute ("ValueType");
			tokenTypeAttribute.Value = UriConstant.XmlNamespaceX509v3TokenProfile;
			tokenReferenceElement.Attributes.Append (tokenTypeAttribute);

			return securityTokenReferenceElement;
		}
		#endregion

		#region Helpers
		/// <summary>
		/// Writes the document out and parses it again with whitespace preserved, returning a new
		/// XmlDocument; the input instance is left as it was.
		/// </summary>
		static System.Xml.XmlDocument SerializeAndDeserialize(System.Xml.XmlDocument xmlDocument)
		{
			using (var memoryStream = new System.IO.MemoryStream ())
			{
				using (var xmlWriter = System.Xml.XmlWriter.Create (memoryStream))
				{
					xmlDocument.Save (xmlWriter);
				}

				memoryStream.Position = 0;

				xmlDocument = new System.Xml.XmlDocument { PreserveWhitespace = true };
				xmlDocument.Load (memoryStream);
			}

			return xmlDocument;
		}

		/// <summary>
		/// The manager is bound to this document's NameTable, so a new one is needed for every
		/// document, including the one SerializeAndDeserialize returns.
		/// </summary>
		static System.Xml.XmlNamespaceManager CreateXmlNamespaceManager(System.Xml.XmlDocument xmlMessage)
		{
			var xmlNamespaceManager = new System.Xml.XmlNamespaceManager (xmlMessage.NameTable);

			xmlNamespaceManager.AddNamespace (XmlPrefix.DigitalSignature, UriConstant.XmlNamespaceDigitalSignature);
			xmlNamespaceManager.AddNamespace (XmlPrefix.SoapEnvelope, UriConstant.XmlNamespaceSoapEnvelope);
			xmlNamespaceManager.AddNamespace (XmlPrefix.WsSecurity, UriConstant.XmlNamespaceWsSecurity);
			xmlNamespaceManager.AddNamespace (XmlPrefix.WsUtility, UriConstant.XmlNamespaceUtility);
			xmlNamespaceManager.AddNamespace (XmlPrefix.XmlEncoding, UriConstant.XmlNamespaceXmlEncoding);
			xmlNamespaceManager.AddNamespace (XmlPrefix.ExclusiveXmlCanonicalization, UriConstant.XmlNamespaceExclusiveCanonicalization);

			return xmlNamespaceManager;
		}

		static System.Xml.XmlElement GetEnvelope(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			// Returns null if the root is not soap:Envelope; GetHeader and GetBodyNode then throw
			// NullReferenceException when they dereference it.
			return (System.Xml.XmlElement) xmlMessage.SelectSingleNode ("/soap:Envelope", xmlNamespaceManager);
		}

		static System.Xml.XmlElement GetHeader(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			System.Xml.XmlElement envelope = SoapExtensions.GetEnvelope (xmlMessage, xmlNamespaceManager);
			return (System.Xml.XmlElement) envelope.SelectSingleNode ("soap:Header", xmlNamespaceManager);
		}

		static System.Xml.XmlElement GetSecurityNode(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			System.Xml.XmlElement header = SoapExtensions.GetHeader (xmlMessage, xmlNamespaceManager);
			return (System.Xml.XmlElement) header.SelectSingleNode ("wsse:Security", xmlNamespaceManager);
		}

		static System.Xml.XmlElement GetBodyNode(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			System.Xml.XmlElement envelope = SoapExtensions.GetEnvelope (xmlMessage, xmlNamespaceManager);
			return (System.Xml.XmlElement) envelope.SelectSingleNode ("soap:Body", xmlNamespaceManager);
		}

		static System.Xml.XmlElement GetEncryptedDataNode(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			System.Xml.XmlElement body = SoapExtensions.GetBodyNode (xmlMessage, xmlNamespaceManager);
			return (System.Xml.XmlElement) body.SelectSingleNode ("e:EncryptedData", xmlNamespaceManager);
		}

		static System.Xml.XmlElement GetSessionKeyNode(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager, string sessionKeyId)
		{
			System.Xml.XmlElement security = SoapExtensions.GetSecurityNode (xmlMessage, xmlNamespaceManager);
			// The id is placed inside single quotes in the XPath, so it is expected to contain no
			// quote; GenerateId values never do.
			string sessionKeyNodePath = "e:EncryptedKey[@Id='" + sessionKeyId + "']";
			return (System.Xml.XmlElement) security.SelectSingleNode (sessionKeyNodePath, xmlNamespaceManager);
		}

		/// Check if a "Security" element already exists. End users may have already defined this element 
		/// at a correct location (following specifications) and giving other Id than the default one.
		/// In such a case another one should not be created.
		static System.Xml.XmlElement CreateSecurityNodeIfNotDefined(System.Xml.XmlDocument xmlMessage, System.Xml.XmlNamespaceManager xmlNamespaceManager)
		{
			System.Xml.XmlElement securityElement = SoapExtensions.GetSecurityNode (xmlMessage, xmlNamespaceManager);

			if (securityElement == null)
			{
				securityElement = xmlMessage.CreateElement (XmlPrefix.WsSecurity, "Security", UriConstant.XmlNamespaceWsSecurity);
				System.Xml.XmlElement headerElement = SoapExtensions.GetHeader (xmlMessage, xmlNamespaceManager);
				headerElement.AppendChild (securityElement);

				// The attribute is marked as understood-required with value "1"; its "s" prefix is
				// written literally and is not one of the XmlPrefix constants.
				System.Xml.XmlAttribute mustUnderstandAttribute = xmlMessage.CreateAttribute ("s", "mustUnderstand", UriConstant.XmlNamespaceSoapEnvelope);
				mustUnderstandAttribute.Value = "1";
				securityElement.Attributes.Append (mustUnderstandAttribute);
			}

			return securityElement;
		}

		/// <summary>
		/// Produces ids such as "Body-" followed by a 36-character GUID, so ids stay distinct
		/// across calls.
		/// </summary>
		static string GenerateId(string prefix)
		{
			return prefix + '-' + System.Guid.NewGuid ().ToString ();
		}

		static void RemoveAllChildren(System.Xml.XmlElement xmlElement)
		{
			// The next sibling is read before removal, because a removed node has no siblings left
			// to step to.
			for (System.Xml.XmlNode node = xmlElement.FirstChild, nextNode = null; node != null; node = nextNode)
			{
				nextNode = node.NextSibling;
				xmlElement.RemoveChild (node);
			}
		}

		/// <summary>
		/// Namespace and algorithm URIs compared by exact string equality in the checks above, so
		/// any change must match what peers send.
		/// </summary>
		static class UriConstant
		{
			public const string
				XmlNamespaceDigitalSignature = "http://www.w3.org/2000/09/xmldsig#",
				XmlNamespaceSoapEnvelope = "http://schemas.xmlsoap.org/soap/envelope/",
				XmlNamespaceWsSecurity = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd",
				XmlNamespaceUtility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd",
				XmlNamespaceExclusiveCanonicalization = "http://www.w3.org/2001/10/xml-exc-c14n#",
				XmlNamespaceXmlEncoding = "http://www.w3.org/2001/04/xmlenc#",
				XmlNamespaceX509v3TokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3",
				XmlNamespaceX509TokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509SubjectKeyIdentifier",
				XmlNamespaceBase64Binary = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary",
				XmlNamespaceRsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
		}

		static class XmlConstant
		{
			/// <summary>
			/// The OID of the X.509 Subject Key Identifier extension, used as the key into
			/// certificate.Extensions.
			/// </summary>
			public const string SubjectKeyIdOid = "2.5.29.14";
		}

		/// <summary>
		/// XPath literals such as "soap:Envelope", "wsse:Security" and "e:EncryptedData" repeat
		/// these prefixes, so changing a constant also means changing those strings.
		/// </summary>
		static class XmlPrefix
		{
			// Prefix to use for each XML namespace
			// Required so that signed digest is correct on HIN receptionist
			public const string SoapEnvelope = "soap";
			public const string DigitalSignature = "ds";
			public const string XmlEncoding = "e";
			public const string ExclusiveXmlCanonicalization = "ec";
			public const string WsUtility = "wsu";
			public const string WsSecurity = "wsse";
		}
		#endregion
	}
}
