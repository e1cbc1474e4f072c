using System;
using System.Collections.Generic;
using System.IO;

namespace Quanotra.Swissdec.Transmitter
{
	/// <summary>
	/// An <see cref="OptionSet"/> whose options apply only while their predicate holds (e.g. before the verb);
	/// otherwise the argument goes to the "&lt;&gt;" handler, with the verb's own arguments.
	/// </summary>
	public class VerbOptionSet : OptionSet
	{
		private readonly Dictionary<string, Func<OptionContext, bool>> predicates = new Dictionary<string, Func<OptionContext, bool>> ();


		/// <summary>
		/// Registers the option, then stores the predicate under every one of its names. For
		/// example, "h|help" stores it for both "h" and "help".
		/// </summary>
		public void Add(string prototype, string description, Func<OptionContext, bool> predicate, Action<string> action)
		{
			this.Add (prototype, description, action);

			// The option is looked up by its first name without the '=' or ':' value marker; for
			// example, "cwd=" gives "cwd".
			foreach (var name in this[prototype.Split ('|')[0].TrimEnd ('=', ':')].GetNames ())
			{
				this.predicates[name] = predicate;
			}
		}


		protected override bool Parse(string argument, OptionContext c)
		{
			// Only an argument that starts a new option is checked. If its predicate fails,
			// returning false passes the argument to the "<>" handler.
			if ((c.Option == null)
				&& this.GetOptionParts (argument, out _, out var name, out _, out _)
				&& this.predicates.TryGetValue (name, out var predicate)
				&& !predicate (c))
			{
				return false;
			}

			return base.Parse (argument, c);
		}
	}


	public static class OptionSetExtensions
	{
		/// <summary>
		/// Gets the help text of the options.
		/// </summary>
		public static string GetDescription(this OptionSet optionSet)
		{
			var writer = new StringWriter ();

			optionSet.WriteOptionDescriptions (writer);

			return writer.ToString ();
		}
	}
}
