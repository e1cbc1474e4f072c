using System.Diagnostics.Contracts;
using System.Globalization;

namespace Quanotra
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// 1.5m becomes 1.50m and 1.234m becomes 1.23m; Parse keeps the trailing zero in the scale.
        /// </summary>
        public static decimal Ensure2Decimals(this decimal value)
        {
            // There's no good way to enforce 2 decimals for a decimal value.
            return decimal.Parse(value.ToString("0.00", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}
