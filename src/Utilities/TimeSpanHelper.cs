/*
 * Converts a duration string made of a number and a one-letter unit suffix into a TimeSpan.
 */
using System;
using System.Globalization;

namespace Pelrobex.Connectors.Shopify
{
    internal class TimeSpanHelper
    {
        public static TimeSpan Parse(string input)
        {
            // The last character picks the unit and everything before it is the number, so "90m"
            // splits into "90" and "m" and gives 90 minutes; an empty input makes end -1, so
            // Substring throws.
            int end = input.Length - 1;

            string lastChar = input.Substring(end, 1);
            string value = input.Substring(0, end);

            switch (lastChar)
            {
                case "d":
                {
                    // Suffixes are case-sensitive, and decimals parse with the invariant culture,
                    // so "1.5d" gives 36 hours.
                    return TimeSpan.FromDays(Double.Parse(value, CultureInfo.InvariantCulture));
                }
                case "h":
                {
                    return TimeSpan.FromHours(Double.Parse(value, CultureInfo.InvariantCulture));
                }
                case "m":
                {
                    return TimeSpan.FromMinutes(Double.Parse(value, CultureInfo.InvariantCulture));
                }
                case "s":
                {
                    return TimeSpan.FromSeconds(Double.Parse(value, CultureInfo.InvariantCulture));
                }
                case "f":
                {
                    return TimeSpan.FromMilliseconds(Double.Parse(value, CultureInfo.InvariantCulture));
                }
                case "z":
                {
                    // Ticks must be a whole number, since Int64.Parse rejects a fraction.
                    return TimeSpan.FromTicks(Int64.Parse(value));
                }

                // Any other suffix, an uppercase one included, fails with the whole input in the
                // message.
                default:
                {
                    throw new ArgumentException(string.Format(ShopifyRsrc.EXCEPTION_CANNOT_PARSE_TIMESPAN_STRING, input));
                }
            }

        }
    }
}
