/*
 * Reads assembly-level data through reflection: the bytes of an embedded manifest resource, the
 * assembly's own custom attributes of a given type, and the file path and directory it was loaded
 * from. The directory lookup builds on the path lookup, then applies GetDirectoryName and
 * Normalize.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reflection;

namespace Quanotra
{
    public static class AssemblyExtensions
    {
        public static byte[] GetResourceData(this Assembly assembly, string resourceName)
        {
            Contract.Requires(assembly != null);
            Contract.Requires(!string.IsNullOrEmpty(resourceName));
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                // The buffer is sized from the stream length, so the whole resource is requested
                // in a single Read call.
                var data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                return data;
            }
        }

        public static IEnumerable<T> GetCustomAttributes<T>(this Assembly assembly)
        {
            Contract.Requires(assembly != null);
            return assembly.GetCustomAttributes(typeof(T), false).Cast<T>();
        }

        public static T GetCustomAttribute<T>(this Assembly assembly)
        {
            Contract.Requires(assembly != null);
            // First throws InvalidOperationException when the assembly carries no attribute of
            // type T.
            return assembly.GetCustomAttributes(typeof(T), false).Cast<T>().First();
        }

        public static string GetLocalPath(this Assembly assembly)
        {
            Contract.Requires(assembly != null);
            // https://stackoverflow.com/questions/835557/what-is-the-difference-between-assemblycodebase-and-assemblyloaction
            return new System.Uri(assembly.CodeBase).LocalPath;
        }

        // https://stackoverflow.com/questions/1295397/net-how-to-get-the-current-assemblys-path
        public static string GetLocalDirectory(this Assembly assembly)
        {
            Contract.Requires(assembly != null);
            return Quanotra.IO.DirectoryName.Normalize(System.IO.Path.GetDirectoryName(GetLocalPath(assembly)), true);
        }
    }
}
