using Quanotra.Diagnostics;
using Quanotra.Net;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Quanotra
{
	/// <summary>
	/// Platform discovery, helper methods and utilities.
	/// </summary>
	public static class Platform
	{
		/// <summary>
		/// Static initializers run in textual order. Mono and WinNT must stay above the fields
		/// built from them, or those fields would read false.
		/// </summary>
		public static readonly bool WinNT = Environment.OSVersion.Platform == PlatformID.Win32NT;
		public static readonly bool Unix = Environment.OSVersion.Platform == PlatformID.Unix;
		/// <summary>
		/// Detected by probing a system framework file, because the OS platform value does not tell
		/// macOS apart from other Unix systems.
		/// </summary>
		public static readonly bool MacOSX = !WinNT && File.Exists ("/System/Library/Frameworks/Security.framework/Security");

		public static readonly bool Mono = Type.GetType ("Mono.Runtime") != null;
		public static readonly bool MonoMac = Mono && MacOSX;
		public static readonly bool MonoUnix = Mono && Unix;
		public static readonly bool MonoWinNT = Mono && WinNT;
		/// <summary>
		/// MonoWindows means the process image is mono itself. MonoWine means the process image has
		/// the same name as the first command-line argument.
		/// </summary>
		public static readonly bool MonoWindows = MonoWinNT && HostIsMono ();
		public static readonly bool MonoWine = MonoWinNT && HostIsDotNet ();

		public static readonly bool Vista = WinNT && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 0;
		public static readonly bool VistaAndHigher = WinNT && Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 0;

		public static readonly bool Win7 = WinNT && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1;
		public static readonly bool Win7AndHigher = WinNT && Environment.OSVersion.Version >= new Version (6, 1);

		public static readonly bool Win8 = WinNT && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 2;
		public static readonly bool Win8AndHigher = WinNT && Environment.OSVersion.Version >= new Version (6, 2);

		public static readonly bool Win81 = WinNT && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 3;
		public static readonly bool Win81AndHigher = WinNT && Environment.OSVersion.Version >= new Version (6, 3);

		/// <summary>
		/// On Mono the returned MonoUser applies its checks in its constructor, so this call can
		/// throw. Dispose the result when shutting down.
		/// </summary>
		public static IDisposable Initialize()
		{
			TraceMT.WriteLine
			(
				string.Format
				(
					"#### Hosted by {0} (SSL validation {1})",
					Name,
					WebServiceClientProvider.Default.SslValidation ? "enabled" : "disabled"
				)
			);

			return Mono
				? (IDisposable) new MonoUser ()
				: Disposable.Empty;
		}

		/// <summary>
		/// Get the location of the .Net application. If the process is executed by the Mono
		/// runtime, then the process learns the name of the .Net application used to launch
		/// it thanks to the first command line argument.
		/// </summary>
		public static string GetDotNetApplicationLocation()
		{
			return !MonoWindows
				? Assembly.GetEntryAssembly ().Location
				: Environment.GetCommandLineArgs ()[0];
		}

		/// <summary>
		/// Under MonoWindows the target is launched through the running mono host, with its path,
		/// quoted if it holds whitespace, placed in front of the arguments.
		/// </summary>
		public static ProcessStartInfo CreateDotNetApplicationStartInfo(string fileName, string arguments)
		{
			if (MonoWindows)
			{
				arguments = string.Join (" ", fileName.QuoteIfContainsWhiteSpace (), arguments);
				fileName  = Process.GetCurrentProcess ().MainModule.FileName; // host application (which is not 'bcladmin.exe' but 'mono.exe')
			}

			return new ProcessStartInfo (fileName, arguments)
			{
				UseShellExecute = false
			};
		}

		static string Name
		{
			get
			{
				if (MonoWindows)
				{
					return "mono-windows";
				}
				else if (MonoWine)
				{
					return "mono-wine";
				}
				else if (MonoMac)
				{
					return "mono-mac";
				}
				else if (MonoUnix)
				{
					return "mono-unix";
				}
				else
				{
					return ".net";
				}
			}
		}

		/// <summary>
		/// Matches "mono" or "mono.exe", ignoring case.
		/// </summary>
		static bool HostIsMono()
		{
			var hostFileName = Process.GetCurrentProcess ().MainModule.FileName;
			var result = 0 == string.Compare ("mono", Path.GetFileNameWithoutExtension (hostFileName), StringComparison.OrdinalIgnoreCase);
			return result;
		}

		static bool HostIsDotNet()
		{
			var assemblyFileName = Environment.GetCommandLineArgs ()[0];
			var hostFileName     = Process.GetCurrentProcess ().MainModule.FileName;
			var result           = 0 == string.Compare (Path.GetFileNameWithoutExtension (assemblyFileName), Path.GetFileNameWithoutExtension (hostFileName), StringComparison.OrdinalIgnoreCase);
			return result;
		}

		/// <summary>
		/// owned records whether Dispose must release the mutex. Only the createdNew overloads set
		/// it; the others leave it false, so call ReleaseMutex yourself.
		/// </summary>
		public class Mutex : IDisposable
		{
			private readonly System.Threading.Mutex underlyingMutex;
			private bool owned;
			private readonly FileStream lockFile;

			/// <summary>
			/// Modify and Synchronize are the rights needed to wait on and release the mutex.
			/// </summary>
			public static Mutex OpenExisting(string name)
			{
				return OpenExisting(name, MutexRights.Modify | MutexRights.Synchronize);
			}

			public static Mutex OpenExisting(string name, MutexRights rights)
			{
				return new Mutex(System.Threading.Mutex.OpenExisting(name, rights), false);
			}

			/// <summary>
			/// Only WaitHandleCannotBeOpenedException maps to false. Other failures, such as denied
			/// access, propagate.
			/// </summary>
			public static bool TryOpenExisting(string name, out Mutex result)
			{
				try
				{
					result = OpenExisting(name);
					return true;
				}
				catch (WaitHandleCannotBeOpenedException)
				{
					result = null;
					return false;
				}
			}

			public static bool TryOpenExisting(string name, MutexRights rights, out Mutex result)
			{
				try
				{
					result = OpenExisting(name, rights);
					return true;
				}
				catch (WaitHandleCannotBeOpenedException)
				{
					result = null;
					return false;
				}
			}

			public Mutex()
			{
				underlyingMutex = new System.Threading.Mutex();
			}

			public Mutex(bool initiallyOwned)
			{
				underlyingMutex = new System.Threading.Mutex(initiallyOwned);
			}

			public Mutex(bool initiallyOwned, string name)
			{
				underlyingMutex = new System.Threading.Mutex(initiallyOwned, name);
			}

			public Mutex(bool initiallyOwned, string name, out bool createdNew)
			{
				// In this mode initiallyOwned is ignored and no System.Threading.Mutex exists. The
				// lock is held from construction when createdNew is true. When another process
				// holds it, lockFile is null.
				if (Mono && !WinNT)
				{
					lockFile = LockFile(name, out createdNew);
					return;
				}
				underlyingMutex = new System.Threading.Mutex(initiallyOwned, name, out createdNew);
				// Opening an existing named mutex never acquires it, so ownership needs both the
				// request and a new mutex.
				this.owned = initiallyOwned && createdNew;
			}

			public Mutex(bool initiallyOwned, string name, out bool createdNew, MutexSecurity mutexSecurity)
			{
				underlyingMutex = new System.Threading.Mutex(initiallyOwned, name, out createdNew, mutexSecurity);
				this.owned = initiallyOwned && createdNew;
			}

			public MutexSecurity GetAccessControl()
			{
				return underlyingMutex.GetAccessControl();
			}

			public void SetAccessControl(MutexSecurity mutexSecurity)
			{
				underlyingMutex.SetAccessControl(mutexSecurity);
			}

			public void ReleaseMutex()
			{
				underlyingMutex.ReleaseMutex();
				owned = false;
			}

			public void Dispose()
			{
				// File-lock mode: lockFile is null when the lock belonged to another process,
				// hence the null-conditional calls.
				if (underlyingMutex == null)
				{
					lockFile?.Unlock(0, 1);
					lockFile?.Dispose();
					return;
				}
				// Disposing a System.Threading.Mutex does not release it, so ownership is given up
				// first.
				if (owned)
				{
					underlyingMutex.ReleaseMutex();
				}

				underlyingMutex.Dispose();
			}

			private Mutex(System.Threading.Mutex underlyingMutex, bool owned)
			{
				this.underlyingMutex = underlyingMutex;
				this.owned = owned;
			}

			/// <summary>
			/// Under Mono on Unix a named mutex is private to its process: an exclusive lock on a file
			/// named after the mutex in the temp folder stands in for it.
			/// </summary>
			private static FileStream LockFile(string name, out bool createdNew)
			{
				// Characters invalid in file names become "_". Example: "a/b" gives "a_b.lock" in
				// the temp folder. The file is never deleted.
				var path = Path.Combine(Path.GetTempPath(), string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + ".lock");
				// FileShare.ReadWrite lets other processes open the file, so they fail at Lock
				// with an IOException instead of at open.
				var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				try
				{
					stream.Lock(0, 1);
					createdNew = true;
					return stream;
				}
				catch (IOException)
				{
					stream.Dispose();
					createdNew = false;
					return null;
				}
			}
		}

		/// <summary>
		/// On WinNT it applies the certificate workaround; elsewhere it requires MONO_ENABLE_SHM
		/// and throws otherwise.
		/// </summary>
		private class MonoUser : IDisposable
		{
			public MonoUser()
			{
				if (WinNT)
				{
					FixOsxWineCertificateValidation ();
				}
				else
				{
					CheckSharedMemoryEnabled ();
				}
			}

			public void Dispose()
			{
			}

			/// <summary>
			/// Fixes a wine/osx HTTPS problem affecting X509CertificateCollection.VerifyBase,
			/// ... which hangs for more than 45 secs (in fact it never returns).
			///
			/// This situation happens when SSL/TLS certificate verification fails, which
			/// then forces libgnutls to verify the whole certificate chain by invoking
			/// X509CertificateCollection.VerifyBase.
			///
			/// Note that the certificate provided by the server fails verification,
			/// because of the server simultaneously emitting the certificates of its two
			/// root certificates in the chain, whereas the only chance for a certificate chain
			/// to be valid is to include only the last certificate of the chain, ie the root.
			///
			/// For example, with
			///   SomeCert1, missing or invalid root certificate (see mono source for details)
			///   IntermediateCert1
			///   IntermediateCert2
			/// you will get 3 WARN traces printed by gnutls:
			///   warning: path length constraint has been violated by intermediate certificate #2
			///   warning: issuer is not a CA
			///   warning: issuer is not a CA
			///
			/// The only right way would be to get the order right, by eg sending in the
			/// correct order and withouth IntermediateCert2, which is the real root:
			///   SomeCert1, missing or invalid root certificate
			///   IntermediateCert1
			///
			/// The implication is that this piece of code works around the gnutls bug, which itself
			/// is fixed in gnutls version 2.8.6. The point is that MonoOSX is currently (2013-04-28)
			/// using libgnutls 2.8.5 (see `lib/libgnutls.so.26.21.8`), which seems to be the latest
			/// official release.
			///
			/// Offending code (version 2.8.5):
			///   int ret = gnutls_x509_list_verify (cert_list, cert_list_length, NULL, 0, CRLs, CRLS_NO, flags | GNUTLS_VERIFY_DISABLE_TIME_CHECKS | GNUTLS_VERIFY_DO_NOT_ALLOW_X509_V1_CA_CRT, &output);
			///
			/// Fixed code (version 2.8.6):
			///   int ret = gnutls_x509_list_verify (cert_list, cert_list_length, NULL, 0, CRLs, CRLS_NO, flags | GNUTLS_VERIFY_DO_NOT_ALLOW_X509_V1_CA_CRT, &output);
			///
			/// More details about the processing can be found in mono here:
			/// - mcs/class/System/Mono.Security.Interface/MonoTlsProviderFactory.cs
			///   static class MobileTlsProvider … internal static MonoTlsProvider GetProvider();
			///
			/// - SystemCertificateValidator.cs
			///   class SystemCertificateValidator … static void NewSecProtocol(MonoTlsSettings settings, string host, X509CertificateCollection certs);
			///
			/// - external/referencesource/System/net/System/Net/ServicePointManager.cs
			///   delegate bool ServerCertValidationCallback(Uri uri, X509Certificate cert, ref bool invalid);
			///   ServerCertValidationCallback m_ServerCertValidationCallback …
			/// </summary>
			private static void FixOsxWineCertificateValidation()
			{
				// Lazy: FirstOrDefault stops at the first type that has the field, so later types
				// are never probed or traced. Types missing from the runtime come back as null and
				// are skipped.
				var fields        = CertificateValidatorTypes.NonNull ().Select (type => CertificateValidatorMacOsxField (type));
				var flaggedField  = fields.NonNull ().FirstOrDefault ();

				if (flaggedField != null)
				{
					// make sure the type constructor is done (the field we're about to read is initialized inside);
					// note that we cannot use the X509CertificateCollection type because the static constructor of
					// that type is not defined, at all;

					RuntimeHelpers.RunClassConstructor (flaggedField.DeclaringType.TypeHandle);

					// until the type constructor is done, the value we read is not the final value we want to see;

					if ((bool) flaggedField.GetValue (null))
					{
						TraceMT.WriteLine ("#### Platform.FixOsxWineCertificateValidation -- done");
						flaggedField.SetValue (null, false);
					}
				}
			}

			/// <summary>
			/// Probe order matters, because the first type that declares is_macosx wins.
			/// </summary>
			private static IEnumerable<Type> CertificateValidatorTypes
			{
				get
				{
					yield return typeof (System.Uri).Assembly.GetType ("Mono.Net.Security.SystemCertificateValidator");
					yield return typeof (System.Uri).Assembly.GetType ("Mono.Net.Security.ChainValidationHelper");

					yield return typeof (ServicePointManager)
						.GetNestedTypes (System.Reflection.BindingFlags.NonPublic)
						.Where (t => t.Name == "ChainValidationHelper")
						.SingleOrDefault ();
				}
			}

			private static FieldInfo CertificateValidatorMacOsxField(Type type)
			{
				var info = type.GetField ("is_macosx", BindingFlags.Static | BindingFlags.NonPublic);
				TraceMT.WriteLine (string.Format (">>>> Platform.ChainValidationMacOsxFieldInfo({0}) {1} FOUND", type.Name, info == null ? "NOT " : ""));
				return info;
			}

			/// <summary>
			/// Mono uses `shm_open` in order to create named pipes. This the allows it to run across
			/// different (managed) app domains.
			///
			/// On mono-osx, the implementation works fine out of the box, but on mono-unix, the
			/// `shm_open` call fails because the shared memory is not enabled at build time. The
			/// shared memory capability can be enabled manually by the developper. One way consists
			/// in simply declaring the environment variable given below, prior to launching the
			/// BCL application. If the shared memory capability has been enabled at configure-time,
			/// the environment variable is simply ignored.
			/// </summary>
			private static void CheckSharedMemoryEnabled()
			{
				// Any non-empty value passes.
				if (string.IsNullOrEmpty (Environment.GetEnvironmentVariable ("MONO_ENABLE_SHM")))
				{
					throw new InvalidOperationException ("The environment variable MONO_ENABLE_SHM should be set to one");
				}
			}
		}
	}
}
