namespace Quanotra
{
	using System;
	using System.Globalization;

	public static class DateTimeExtensions
	{
		/// <summary>
		/// Formats the value as an xs:dateTime in UTC, e.g. <c>2025-10-31T12:34:56.789Z</c>.
		/// </summary>
		public static string ToXmlString(this DateTimeOffset value)
		{
			return value.UtcDateTime.ToString ("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'", CultureInfo.InvariantCulture);
		}
	}
}
