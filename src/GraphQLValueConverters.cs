using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Pelrobex.Utils;

namespace Pelrobex.Connectors.Shopify
{
	/**
	 * The value converters a field can pipe its value through before it is written to a GraphQL document:
	 *
	 *   gid | join
	 *
	 * A chain runs from left to right. Each converter takes the value the one before it produced and
	 * returns the value the next one receives. A converter may take an argument after a colon, as in
	 * nullif:NONE or map:A=1,B=2.
	 */
	static class GraphQLValueConverters
	{
		public const string GID = "gid";
		public const string ENUM_LOWER = "enumlower";
		public const string NULL_IF = "nullif";
		public const string LOCAL_TIME = "localtime";
		public const string JOIN = "join";
		public const string MAP = "map";
		public const string NUM = "num";

		const char CHAIN_SEPARATOR = '|';
		const char ARGUMENT_SEPARATOR = ':';
		const string GID_PREFIX = "gid://";
		const string REST_LIST_SEPARATOR = ", ";
		// An empty chain shares one empty array rather than allocating one per field.
		static readonly Func<object, object>[] NO_CONVERSION = new Func<object, object>[0];
		static readonly string[] KNOWN_CONVERTERS = new[] { GID, ENUM_LOWER, NULL_IF, LOCAL_TIME, JOIN, MAP, NUM };

		/** The shop's time zone arrives as a delegate and is only asked for when a localtime conversion runs. */
		public static Func<object, object>[] Parse(string fieldName, string converter, ShopifyTimestamps timestamps, Func<TimeZoneInfo> shopTimeZone)
		{
			if (String.IsNullOrWhiteSpace(converter))
			{
				return NO_CONVERSION;
			}
			// Blank segments are dropped, so "gid||join" compiles to two conversions.
			return converter.Split(CHAIN_SEPARATOR)
				.Select(entry => entry.Trim())
				.Where(entry => entry.Length > 0)
				.Select(entry => Compile(fieldName, entry, timestamps, shopTimeZone))
				.ToArray();
		}

		public static object Apply(Func<object, object>[] conversions, object value)
		{
			for (var f = 0; f < conversions.Length; f++)
			{
				value = conversions[f](value);
			}
			return value;
		}

		/**
		 * The plain identifier out of a gid:// value: the part after its last `/`, with any query string
		 * or fragment cut off first. A value that is not a gid:// one, or that ends in `/`, is returned as it is.
		 */
		public static object Gid(object value)
		{
			var gid = value as string;
			if (String.IsNullOrEmpty(gid) || !gid.StartsWith(GID_PREFIX, StringComparison.Ordinal))
			{
				return value;
			}
			var end = gid.IndexOfAny(new[] { '?', '#' });
			var resourceId = end < 0 ? gid : gid.Substring(0, end);
			var lastSeparator = resourceId.LastIndexOf('/');
			return lastSeparator < 0 || lastSeparator == resourceId.Length - 1 ? value : resourceId.Substring(lastSeparator + 1);
		}

		/**
		 * A text value in lower case; anything that is not text is returned unchanged.
		 */
		public static object EnumLower(object value)
		{
			var text = value as string;
			return text == null ? value : text.ToLowerInvariant();
		}

		/**
		 * Null in place of a value that equals the sentinel, compared without regard for case.
		 */
		public static object NullIf(object value, string sentinel)
		{
			// A boolean is compared by its text.
			var text = value is bool ? value.ToString() : value as string;
			// Null and values that are neither text nor boolean never match. Example: true with
			// sentinel "TRUE" gives null.
			return text != null && String.Equals(text, sentinel, StringComparison.OrdinalIgnoreCase) ? null : value;
		}

		/**
		 * A timestamp rendered in a time zone, or in the machine's local time when no zone is given.
		 * A date-time of unspecified kind and text without an offset are taken as UTC.
		 */
		public static object LocalTime(object value, TimeZoneInfo timeZone)
		{
			DateTimeOffset timestamp;
			if (value is DateTime)
			{
				var dateTime = (DateTime)value;
				timestamp = dateTime.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(dateTime, TimeSpan.Zero) : new DateTimeOffset(dateTime);
			}
			else if (value is DateTimeOffset)
			{
				timestamp = (DateTimeOffset)value;
			}
			else
			{
				var text = value as string;
				if (text == null || text.Length == 0)
				{
					return value;
				}
				if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out timestamp))
				{
					throw new ShopifyException(String.Format(ShopifyRsrc.GQL_CONVERTER_NOT_A_TIMESTAMP, text, LOCAL_TIME));
				}
			}
			// The offset is dropped, and the result is a DateTime in the target zone.
			return timeZone == null ? timestamp.LocalDateTime : TimeZoneInfo.ConvertTime(timestamp, timeZone).DateTime;
		}

		/**
		 * A list held in one text value, split at the list separator and joined with a comma and a space.
		 */
		public static object Join(object value)
		{
			var list = value as string;
			if (String.IsNullOrEmpty(list))
			{
				return value;
			}
			// Empty items are kept, so two separators in a row leave an empty entry between
			// commas.
			return String.Join(REST_LIST_SEPARATOR, list.Split(new[] { TextUtil.ListSeparator }, StringSplitOptions.None));
		}

		/**
		 * A text value as a number; an empty or absent value passes through unchanged.
		 */
		public static object Num(object value)
		{
			var text = value as string;
			if (String.IsNullOrEmpty(text))
			{
				return value;
			}
			double number;
			// Invariant culture without thousands separators: "1.5" gives 1.5 on any machine,
			// while "1,5" throws.
			if (!Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
			{
				throw new ShopifyException(String.Format(ShopifyRsrc.GQL_CONVERTER_NOT_A_NUMBER, text, NUM));
			}
			return number;
		}

		/**
		 * The value the map gives for this value; a value the map does not hold is returned unchanged.
		 */
		public static object Map(object value, Dictionary<string, string> entries)
		{
			var text = value != null ? value.ToString() : null;
			string converted;
			// Matched on the value's text, so numbers and booleans can be mapped too. An unmatched
			// value keeps its original type.
			return text != null && entries.TryGetValue(text, out converted) ? converted : value;
		}

		static Dictionary<string, string> ParseMapArgument(string fieldName, string argument)
		{
			// Keys are looked up with no regard to case.
			var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Pairs are split at every comma, so no key or value can hold one. A repeated key
			// keeps its last value, and "A=" maps A to empty text.
			foreach (var pair in argument.Split(','))
			{
				var split = pair.IndexOf('=');
				// Rejects a pair without '=' as well as one that starts with it.
				if (split <= 0)
				{
					throw new ShopifyException(String.Format(ShopifyRsrc.GQL_CONVERTER_ARGUMENT_MISSING, MAP, fieldName));
				}
				entries[pair.Substring(0, split).Trim()] = pair.Substring(split + 1).Trim();
			}
			return entries;
		}

		static Func<object, object> Compile(string fieldName, string entry, ShopifyTimestamps timestamps, Func<TimeZoneInfo> shopTimeZone)
		{
			// Only the first colon separates name from argument, so "nullif:a:b" has the sentinel
			// "a:b".
			var colon = entry.IndexOf(ARGUMENT_SEPARATOR);
			var name = (colon < 0 ? entry : entry.Substring(0, colon)).Trim();
			var argument = colon < 0 ? null : entry.Substring(colon + 1).Trim();
			switch (name.ToLowerInvariant())
			{
				case GID: return Gid;
				case ENUM_LOWER: return EnumLower;
				case NULL_IF:
					if (String.IsNullOrEmpty(argument))
					{
						throw new ShopifyException(String.Format(ShopifyRsrc.GQL_CONVERTER_ARGUMENT_MISSING, NULL_IF, fieldName));
					}
					return value => NullIf(value, argument);
				case JOIN: return Join;
				case NUM: return Num;
				case MAP:
					if (String.IsNullOrEmpty(argument))
					{
						throw new ShopifyException(String.Format(ShopifyRsrc.GQL_CONVERTER_ARGUMENT_MISSING, MAP, fieldName));
					}
					var entries = ParseMapArgument(fieldName, argument);
					return value => Map(value, entries);
				case LOCAL_TIME:
					switch (timestamps)
					{
						// With UTC timestamps localtime passes every value through untouched,
						// unparseable text included.
						case ShopifyTimestamps.Utc: return value => value;
						case ShopifyTimestamps.MachineLocal: return value => LocalTime(value, null);
						// The shop's zone is asked for on every value converted, not when the
						// chain is compiled.
						default: return value => LocalTime(value, shopTimeZone());
					}
				default:
					throw new ShopifyException(String.Format(ShopifyRsrc.GQL_CONVERTER_UNKNOWN, name, fieldName, String.Join(REST_LIST_SEPARATOR, KNOWN_CONVERTERS)));
			}
		}
	}
}
