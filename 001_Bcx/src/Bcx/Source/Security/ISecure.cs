/*
 * Exposes a client and a server X.509 certificate as read-only properties.
 */
using System.Security.Cryptography.X509Certificates;

namespace Quanotra.Security
{
	public interface ISecure
	{
		X509Certificate2		ClientCertificate
		{
			get;
		}

		X509Certificate2		ServerCertificate
		{
			get;
		}
	}
}
