/*
 * Trace helpers that put a prefix of app-domain name, process id and managed thread id in front of
 * each message, so output from several threads or processes can be told apart. The Format
 * overloads build that text, and the Write and WriteLine overloads pass it to
 * System.Diagnostics.Trace. Method logs an entry line at once and returns a disposable that logs
 * the matching exit line.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;

namespace Quanotra.Diagnostics
{
    public static class TraceMT
    {
        public static string Format()
        {
            // The process id is padded to at least four digits and the thread id to two. For
            // example, pid 812 on thread 5 gives `[name:0812:05]`.
            return $"[{AppDomain.CurrentDomain.FriendlyName}:{TraceMT.pid:0000}:{Thread.CurrentThread.ManagedThreadId:00}]";
        }

        public static string Format(object arg1)
        {
            return $"[{AppDomain.CurrentDomain.FriendlyName}:{TraceMT.pid:0000}:{Thread.CurrentThread.ManagedThreadId:00}] {ObjectExtensions.ToStringEx(arg1)}";
        }

        public static string Format(string message)
        {
            return $"[{AppDomain.CurrentDomain.FriendlyName}:{TraceMT.pid:0000}:{Thread.CurrentThread.ManagedThreadId:00}] {message}";
        }

        public static string Format(string format, params object[] args)
        {
            // Each argument is converted with ToStringEx before string.Format runs, so the
            // placeholders receive that text and not the objects' own ToString output.
            var text = string.Format(format, args.Select(x => x.ToStringEx()).ToArray());
            return $"[{AppDomain.CurrentDomain.FriendlyName}:{TraceMT.pid:0000}:{Thread.CurrentThread.ManagedThreadId:00}] {text}";
        }

        public static void Write(object arg1)
        {
            Trace.Write(Format(arg1));
        }

        public static void Write(string message)
        {
            Trace.Write(Format(message));
        }

        public static void Write(string format, params object[] args)
        {
            Trace.Write(Format(format, args));
        }

        public static void WriteLine()
        {
            Trace.WriteLine(Format());
        }

        public static void WriteLine(object arg1)
        {
            Trace.WriteLine(Format(arg1));
        }

        public static void WriteLine(string message)
        {
            Trace.WriteLine(Format(message));
        }

        public static void WriteLine(string format, params object[] args)
        {
            Trace.WriteLine(Format(format, args));
        }

        /// <summary>
        /// Each argument is rendered with ToStringInline, and the results are joined with commas
        /// into one signature string. The exit line reuses that string, so both lines match even if
        /// the arguments change in the meantime.
        /// </summary>
        public static IDisposable Method(string className, string methodName, params object[] args)
        {
            var signature = $"{className}.{methodName}({string.Join(",", args.Select(arg => arg.ToStringInline()))})";
            WriteLine($">>>> {signature}");
            return Disposable.Create(() => WriteLine($"<<<< {signature}"));
        }

        /// <summary>
        /// The process id is read once, when the type is initialised, and shared by every call.
        /// </summary>
        private static readonly int pid = Process.GetCurrentProcess().Id;
    }
}
