/*
 * Reads a WebResponse body into a string and writes a string into a WebRequest body. The reader or
 * writer is disposed together with the stream, which flushes the written data before the stream
 * closes.
 */
using System.IO;
using System.Net;

namespace Quanotra
{
	public static class WebMixins
	{
		public static string GetContent(this WebResponse source)
		{
			using (Stream webStream = source.GetResponseStream ())
			using (StreamReader responseReader = new StreamReader (webStream))
			{
				return responseReader.ReadToEnd ();
			}
		}

		public static void SetContent(this WebRequest source, string data)
		{
			using (Stream webStream = source.GetRequestStream ())
			using (StreamWriter requestWriter = new StreamWriter (webStream))
			{
				requestWriter.Write (data);
			}
		}
	}
}
