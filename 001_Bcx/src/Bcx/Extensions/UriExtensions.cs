using System;
using System.Collections.Generic;
namespace Quanotra
{
	public static class UriExtensions
	{
		public static Uri
		AppendParametersToQueryString(this Uri uri, IDictionary<string, string> parametersToAppend)
		{
			// GetLeftPart drops the fragment, which is added back at the end. A trailing bare "?"
			// is removed so that the first new pair does not produce "??".
			var s = uri.GetLeftPart(UriPartial.Query);
			if (s.EndsWith("?"))
			{
				s = s.Substring(0, s.Length - 1);
			}

			bool first = s.IndexOf('?') == -1;

			string add = "";
			foreach (var pair in parametersToAppend)
			{
				var pref	= first ? "?" : "&";
				var k		= Uri.EscapeDataString(pair.Key);
				var v		= Uri.EscapeDataString(pair.Value);
				add			= add + pref + k + "=" + v;
				first		= false;
			}

			return new Uri(s + add + uri.Fragment);
		}
	}
}
