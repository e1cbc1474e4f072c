/*
 * Helpers to rethrow, walk and format exceptions. InnerExceptions gives the direct children: every
 * child of an AggregateException, otherwise the single InnerException. Exceptions and FormatTree
 * recurse over these children. FlattenEx expands only AggregateException nesting, and
 * FormatMessages and FormatFlat use it. Each public Format method starts a new StringBuilder and
 * uses Indent.Zero when no indent is given.
 */
using Quanotra.Diagnostics;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.Remoting;

namespace Quanotra
{
	public static class ExceptionExtensions
	{
		public static void ThrowIfNotNull(this Exception self)
		{
			if (self != null)
			{
				self.Rethrow ();
			}
		}

		public static void Rethrow(this Exception self)
		{
			if (Platform.Mono)
			{
				throw self;
			}

			// ExceptionDispatchInfo keeps the original stack trace when rethrowing. Under Mono a
			// plain throw is used, which restarts the trace here.
			ExceptionDispatchInfo.Capture (self).Throw ();
		}

		public static IEnumerable<Exception> Exceptions(this Exception self)
		{
			var exceptions = new[] { self };

			// Walks in pre-order, so Aggregate{A(inner B), C} yields Aggregate, A, B, C.
			return exceptions.Concat (self.InnerExceptions ().SelectMany (ie => ie.Exceptions ()));
		}

		public static IEnumerable<Exception> InnerExceptions(this Exception self)
		{
			if (self is AggregateException)
			{
				return (self as AggregateException).InnerExceptions;
			}
			else if (self.InnerException != null)
			{
				return new[] { self.InnerException };
			}

			return Enumerable.Empty<Exception> ();
		}

		public static IEnumerable<Exception> FlattenEx(this Exception self)
		{
			if (self is AggregateException)
			{
				// Only AggregateException is expanded, and the aggregate itself is dropped. A
				// leaf's InnerException is not followed, so Aggregate{A(inner B)} yields just A.
				return (self as AggregateException).InnerExceptions.SelectMany (e => e.FlattenEx ());
			}
			else
			{
				return new[] { self };
			}
		}

		/// <summary>
		/// Returns true if the given exception was caused by remoting failures.
		/// </summary>
		/// <remarks>
		/// The exception types used here are prone to changes, as this version of the .Net
		/// runtime exposes remoting internals through the general exception types such as
		/// <c>RemotingException</c> and <c>SocketException</c>.
		/// </remarks>
		public static bool IsRemotingException(this Exception self)
		{
			// When dealing with NamedPipeException on Mono, we can't access the type directly,
			// as the NamedPipeException is defined within NamedPipeEndPoint located within
			// System.Runtime.Remoting.dll so we have to rely on two methods:
			//  1) if .Net, then NamedPipeException becomes NamedPipeSocketException;
			//     catch RemotingException
			//  2) if Mono 3, then the type is not NamedPipeSocketException anymore, but:
			//     catch type with name NamedPipeException

			bool isKnown = ((self is RemotingException ||
							 self is SocketException ||
							 self is AppDomainUnloadedException));

			return Platform.Mono
				? isKnown || self.GetType ().Name == "NamedPipeException"
				: isKnown;
		}

		public static bool Trace(this Exception self, string message = null, bool result = false)
		{
			// Writes message, or "ERROR: " plus the exception message when message is null or
			// empty.
			TraceMT.WriteLine (string.IsNullOrEmpty (message)
				? string.Format ("ERROR: {0}", self.Message)
				: message);
			// Returns result unchanged, so the call can stand as a boolean expression.
			return result;
		}

		public static bool Do(this Exception self, Action action, bool handleException = false)
		{
			// The exception is not passed to action, and handleException comes back as given.
			action();
			return handleException;
		}

		public static string FormatMessage(this Exception self, string format = null, IIndent indent = null)
		{
			return self
				.Format (new System.Text.StringBuilder (), format, indent ?? Indent.Zero, messageOnly: true)
				.ToString ();
		}

		public static IEnumerable<string> FormatMessages(this Exception self, string itemFormat = null, IIndent itemIndent = null)
		{
			return self
				.FlattenEx ()
				.Select (inner => inner.FormatMessage (itemFormat, itemIndent));
		}

		public static string FormatMessageFlat(this Exception self, string lineFormat = null, IIndent lineIndent = null)
		{
			return self
				.FormatFlat (new System.Text.StringBuilder (), lineFormat, lineIndent ?? Indent.Zero, messageOnly: true)
				.ToString ();
		}

		public static string FormatMessageTree(this Exception self, IIndent rootIndent = null)
		{
			return self
				.FormatTree (new System.Text.StringBuilder (), rootIndent ?? Indent.Zero, messageOnly: true)
				.ToString ();
		}

		public static string FormatFlat(this Exception self, string lineFormat = null, IIndent lineIndent = null)
		{
			return self
				.FormatFlat (new System.Text.StringBuilder (), lineFormat, lineIndent ?? Indent.Zero, messageOnly: false)
				.ToString ();
		}

		public static string FormatTree(this Exception self, IIndent rootIndent = null)
		{
			return self
				.FormatTree (new System.Text.StringBuilder (), rootIndent ?? Indent.Zero, messageOnly: false)
				.ToString ();
		}

		private static System.Text.StringBuilder FormatFlat(this Exception self, System.Text.StringBuilder sb, string format, IIndent indent, bool messageOnly)
		{
			self
				.FlattenEx ()
				.ForEach (inner => inner.Format (sb, format, indent, messageOnly));

			return sb;
		}

		private static System.Text.StringBuilder FormatTree(this Exception self, System.Text.StringBuilder sb, IIndent indent, bool messageOnly)
		{
			// Writes this exception at indent, then each child one level deeper, depth-first. No
			// format string is applied in tree form.
			self
				.Format (sb, null, indent, messageOnly);
			self
				.InnerExceptions ()
				.ForEach (inner => inner.FormatTree (sb, indent.Increment (), messageOnly));

			return sb;
		}

		private static System.Text.StringBuilder Format(this Exception self, System.Text.StringBuilder sb, string format, IIndent indent, bool messageOnly)
		{
			// A line break goes before every entry but the first, so the output has no leading or
			// trailing blank line.
			if (sb.Length > 0)
			{
				sb.AppendLine ();
			}

			// messageOnly gives "FullTypeName: Message". Otherwise ToString, which includes inner
			// exceptions and the stack trace, is indented line by line.
			var text = messageOnly
				? string.Format ("{0}: {1}", self.GetType ().FullName, self.Message).Indent (indent)
				: self.ToString ().Indent (indent);

			// With a format, the text fills its {0}. For example, "- {0}" gives "-
			// System.Exception: boom".
			return string.IsNullOrEmpty (format)
				? sb.Append (text)
				: sb.AppendFormat (format, text);
		}
	}
}
