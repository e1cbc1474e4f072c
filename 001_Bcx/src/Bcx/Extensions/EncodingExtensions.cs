/*
 * Returns an encoding that writes no byte order mark, rebuilding UTF-8, UTF-16 and UTF-32
 * encodings without one.
 */
using System.Text;
namespace Quanotra
{
	public static class EncodingExtensions
	{
		public static Encoding
		NoBom(this Encoding source)
		{
			if (source.GetPreamble().Length == 0)
			{
				return source;
			}

			// Pages 1200 and 12000 are little-endian and 1201 and 12001 big-endian; any other
			// encoding is returned with its preamble.
			switch (source.CodePage)
			{
				case 65001:	return new UTF8Encoding(false);
				case 1200:	return new UnicodeEncoding(false, false);
				case 1201:	return new UnicodeEncoding(true, false);
				case 12000:	return new UTF32Encoding(false, false);
				case 12001:	return new UTF32Encoding(true, false);
				default:	return source;
			}
		}
	}
}
