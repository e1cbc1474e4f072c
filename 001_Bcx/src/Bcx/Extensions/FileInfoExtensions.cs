/*
 * Extension methods for FileInfo and DirectoryInfo that either work out a renamed, re-parented or
 * moved path, or actually create, delete, move or copy on disk when asked to commit. Every disk
 * action goes through Helpers.Retry, which hands a single attempt from Helpers to
 * FunctionalExtensions.RetryWithBackoffStrategy. Paths are compared with a case-insensitive
 * invariant comparer throughout. The Helpers methods act on clones and return fresh FileInfo
 * objects, so callers should keep the returned instances, since the ones they passed in may hold
 * stale cached state.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace Quanotra
{
	public static class FileInfoExtensions
	{
		public static DirectoryInfo
		Parent(this FileInfo source)
		{
			return new DirectoryInfo(Path.GetDirectoryName(source.FullName));
		}
		
		public static string
		ParentPath(this FileInfo source)
		{
			return Path.GetDirectoryName(source.FullName);
		}
		
		/// <summary>
		/// Builds the sibling path in the same directory, for example C:\d\a.txt with "b.txt" gives
		/// C:\d\b.txt. Without commit, nothing touches the disk. A name that differs from the
		/// current one only by case counts as the same name, so the original instance comes back.
		/// </summary>
		public static FileInfo
		WithName(this FileInfo source, string value, bool commit = false)
		{
			var modified		= Path.Combine(source.ParentPath(), value);

			if (commit)
			{
				return source.MoveSafe(modified, true);
			}
			else if (!Helpers.NameComparer.Equals(source.FullName, modified))
			{
				return new FileInfo(modified);
			}
			else
			{
				return source;
			}
		}
		
		/// <summary>
		/// Same as WithName, except that value is taken as a complete path and is not combined with
		/// the current directory.
		/// </summary>
		public static FileInfo
		WithFullName(this FileInfo source, string value, bool commit = false)
		{
			if (commit)
			{
				return source.MoveSafe(value, true);
			}
			else if (!Helpers.NameComparer.Equals(source.FullName, value))
			{
				return new FileInfo(value);
			}
			else
			{
				return source;
			}
		}
		
		public static FileInfo
		WithParent(this FileInfo source, DirectoryInfo value, bool commit = false)
		{
			// The modified path is only used when commit is false. The commit branch moves into
			// the directory by way of the DirectoryInfo overload, which rebuilds the same path
			// itself.
			var modified		= Path.Combine(value.FullName, source.Name);

			if (commit)
			{
				return source.MoveSafe(value, true);
			}
			else if (!Helpers.NameComparer.Equals(source.FullName, modified))
			{
				return new FileInfo(modified);
			}
			else
			{
				return source;
			}
		}
		
		public static FileInfo
		Actual(this FileInfo source)
		{
			return new FileInfo(source.FullName);
		}
		
		public static FileInfo
		EnsureExists(this FileInfo source)
		{
			return source.CreateSafe();
		}
		
		public static DirectoryInfo
		EnsureExists(this DirectoryInfo source)
		{
			// Directory.CreateDirectory succeeds when the directory already exists, so repeated
			// calls are harmless.
			return Helpers.Retry(() => Directory.CreateDirectory(source.FullName));
		}
		
		public static string
		GetSubpath(this DirectoryInfo source, string name)
		{
			return Path.Combine(source.FullName, name);
		}
		
		public static FileInfo
		CreateSafe(this FileInfo source)
		{
			return Helpers.Retry(() => Helpers.Create(source));
		}
		
		public static FileInfo
		DeleteSafe(this FileInfo source)
		{
			return Helpers.Retry(() => Helpers.Delete(source));
		}
		
		public static FileInfo
		MoveSafe(this FileInfo source, DirectoryInfo destinationDirectory, bool overwrite)
		{
			return source.MoveSafe(destinationDirectory.GetSubpath(source.Name), overwrite);
		}
		
		/// <summary>
		/// Returns the destination, while the out-parameter overload below returns the refreshed
		/// source.
		/// </summary>
		public static FileInfo
		MoveSafe(this FileInfo source, string destinationPath, bool overwrite)
		{
			FileInfo destination;

			source.MoveSafe(out destination, destinationPath, overwrite);

			return destination;
		}
		
		public static FileInfo
		MoveSafe(this FileInfo source, out FileInfo destination, DirectoryInfo destinationDirectory, bool overwrite)
		{
			return source.MoveSafe(out destination, destinationDirectory.GetSubpath(source.Name), overwrite);
		}
		
		public static FileInfo
		MoveSafe(this FileInfo source, out FileInfo destination, string destinationPath, bool overwrite)
		{
			// The lambda captures the source parameter, so each retry works from the caller's
			// original instance. The parameter is only reassigned after Retry has returned.
			var result				= Helpers.Retry(() => Helpers.MoveTo(source, destinationPath, overwrite));

			source					= result.Item1;
			destination				= result.Item2;

			return source;
		}

		public static FileInfo
		CopySafe(this FileInfo source, DirectoryInfo destinationDirectory, bool overwrite)
		{
			return source.CopySafe(destinationDirectory.GetSubpath(source.Name), overwrite);
		}
		
		public static FileInfo
		CopySafe(this FileInfo source, string destinationPath, bool overwrite)
		{
			FileInfo destination;

			source.CopySafe(out destination, destinationPath, overwrite);

			return destination;
		}
		
		public static FileInfo
		CopySafe(this FileInfo source, out FileInfo destination, DirectoryInfo destinationDirectory, bool overwrite)
		{
			return source.CopySafe(out destination, destinationDirectory.GetSubpath(source.Name), overwrite);
		}

		public static FileInfo
		CopySafe(this FileInfo source, out FileInfo destination, string destinationPath, bool overwrite)
		{
			// The destination directory is created first, so copying into a folder that does not
			// exist yet does not fail. This step is retried on its own, separately from the copy.
			new DirectoryInfo(Path.GetDirectoryName(destinationPath)).EnsureExists();

			var result				= Helpers.Retry(() => Helpers.CopyTo(source, destinationPath, overwrite));

			source					= result.Item1;
			destination				= result.Item2;

			return source;
		}
		
		private static FileInfo
		Clone(this FileInfo source)
		{
			return new FileInfo(source.FullName);
		}

		private static class
		Helpers
		{
			/// <summary>
			/// InvariantCultureIgnoreCase makes paths that differ only by case, such as C:\A.txt
			/// and c:\a.TXT, count as equal, so no move or copy happens between them.
			/// </summary>
			public static IEqualityComparer<string>
			NameComparer
			{
				get
				{
					return StringComparer.InvariantCultureIgnoreCase;
				}
			}

			public static FileInfo
			Create(FileInfo source)
			{
				if (!source.Exists)
				{
					// Create returns an open FileStream, which has to be disposed so the new file
					// is not left locked. The FileInfo returned afterwards is a fresh one, so its
					// Exists value is read again.
					source.Clone().Create().Dispose();
					return new FileInfo(source.FullName);
				}
				else
				{
					return source;
				}
			}

			public static FileInfo
			Delete(FileInfo source)
			{
				if (source.Exists)
				{
					source.Clone().Delete();
					return new FileInfo(source.FullName);
				}
				else
				{
					return source;
				}
			}

			public static Tuple<FileInfo, FileInfo>
			MoveTo(FileInfo source, string destinationPath, bool overwrite)
			{
				FileInfo destination;

				// Moving a file onto its own path, ignoring case, does nothing and returns the
				// source as its own destination.
				if (NameComparer.Equals(source.FullName, destinationPath))
				{
					destination		= source;
				}
				else
				{
					// An existing destination is deleted only when overwrite is set and the source
					// exists, so a missing source never removes the target. The whole method is
					// retried as a unit, so this deletion can run again on a later attempt.
					if (overwrite && source.Exists)
					{
						if (File.Exists(destinationPath))
						{
							File.Delete(destinationPath);
						}
					}

					if (source.Exists)
					{
						destination	= source.Clone();
						// FileInfo.MoveTo repoints the instance it is called on to the new path.
						// That is why it is called on a clone, which becomes the destination,
						// while source is cloned again to refresh its cached state.
						destination.MoveTo(destinationPath);
						source		= source.Clone();
					}
					else
					{
						// When the source is missing, nothing is moved and only a FileInfo for the
						// destination path is returned.
						destination	= new FileInfo(destinationPath);
					}
				}

				return Tuple.Create(source, destination);
			}

			public static Tuple<FileInfo, FileInfo>
			CopyTo(FileInfo source, string destinationPath, bool overwrite)
			{
				FileInfo destination;

				if (NameComparer.Equals(source.FullName, destinationPath))
				{
					destination		= source;
				}
				else
				{
					if (source.Exists)
					{
						destination	= source.Clone();
						destination.CopyTo(destinationPath, overwrite);
					}

					// Whether or not a copy took place, the destination returned is always a new
					// FileInfo for destinationPath, so its state is read fresh.
					destination		= new FileInfo(destinationPath);
				}

				return Tuple.Create(source, destination);
			}
			
			public static T
			Retry<T>(Func<T> func)
			{
				// Passes the operation, the values 10 and 10 ms, null, and a filter that matches
				// only IOException and UnauthorizedAccessException.
				return FunctionalExtensions.RetryWithBackoffStrategy
				(
					func,
					10,
					TimeSpan.FromMilliseconds(10),
					null,
					e => e is IOException || e is UnauthorizedAccessException
				);
			}
			
		}
	}
}
