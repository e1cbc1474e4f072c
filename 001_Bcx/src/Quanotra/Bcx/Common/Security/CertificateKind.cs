/*
 * Distinguishes client certificates from server certificates.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Quanotra.Security
{
	public enum CertificateKind
	{
		Client,
		Server,
	}
}
