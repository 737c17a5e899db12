using System;
using System.Collections.Generic;
using System.Linq;

using Pelrobex.JobDefinition;
using Pelrobex.Resources;

namespace Pelrobex.Connectors.Shopify
{
    // Resolves the reader's file-level options. Matching is case-insensitive and
    // ignores surrounding whitespace.
    internal static class ShopifyReaderOptions
    {
        /// <summary>
        /// "legacy" is another name for REST.
        /// </summary>
        private static readonly Dictionary<string, ShopifyApi> API_VALUES
            = new Dictionary<string, ShopifyApi>(StringComparer.OrdinalIgnoreCase)
            {
                ["graphql"] = ShopifyApi.GraphQL,
                ["rest"]    = ShopifyApi.Rest,
                ["legacy"]  = ShopifyApi.Rest
            };

        /// <summary>
        /// Each mode has several accepted spellings, and "server" is read as machine local.
        /// </summary>
        private static readonly Dictionary<string, ShopifyTimestamps> TIMESTAMP_VALUES
            = new Dictionary<string, ShopifyTimestamps>(StringComparer.OrdinalIgnoreCase)
            {
                ["machine local"] = ShopifyTimestamps.MachineLocal,
                ["machinelocal"]  = ShopifyTimestamps.MachineLocal,
                ["server"]        = ShopifyTimestamps.MachineLocal,
                ["shop local"]    = ShopifyTimestamps.ShopLocal,
                ["shoplocal"]     = ShopifyTimestamps.ShopLocal,
                ["shop"]          = ShopifyTimestamps.ShopLocal,
                ["utc"]           = ShopifyTimestamps.Utc
            };

        public const ShopifyApi DEFAULT_API = ShopifyApi.GraphQL;
        public const ShopifyTimestamps DEFAULT_TIMESTAMPS = ShopifyTimestamps.MachineLocal;

        /// <summary>
        /// The list includes every alias, so error messages show all the spellings that are
        /// accepted.
        /// </summary>
        public static string ApiValues { get { return Describe(API_VALUES.Keys); } }
        public static string TimestampValues { get { return Describe(TIMESTAMP_VALUES.Keys); } }

        public static ShopifyApi Api(string value)
        {
            return Parse(API_VALUES, value, DEFAULT_API, "API", ApiValues);
        }

        public static ShopifyTimestamps Timestamps(string value)
        {
            return Parse(TIMESTAMP_VALUES, value, DEFAULT_TIMESTAMPS, "Timestamps", TimestampValues);
        }

        // A graph query with no REST url can only be read through GraphQL.
        public static bool IsGraphQLOnly(string graphQuery, string restUrl)
        {
            return !string.IsNullOrEmpty(graphQuery) && string.IsNullOrEmpty(restUrl);
        }

        // Decides whether the reader reads GraphQL or REST.
        //
        // A graph query without a REST url always reads GraphQL; with both, the API option decides.
        //
        // With no graph query there is nothing GraphQL can read: REST is used.
        public static bool ReadsGraphQL(string api, string graphQuery, string restUrl)
        {
            // Api(api) is evaluated only when there is both a graph query and a REST url. An
            // invalid API value therefore throws only in that case. For example, query only with
            // "rest" reads GraphQL; query and url with "rest" reads REST; no query with "graphql"
            // reads REST.
            return IsGraphQLOnly(graphQuery, restUrl)
                   || (!string.IsNullOrEmpty(graphQuery) && Api(api) == ShopifyApi.GraphQL);
        }

        private static string Describe(IEnumerable<string> values)
        {
            return string.Join(", ", values.ToArray());
        }

        // An empty value takes the default; an unknown value is refused.
        private static TValue Parse<TValue>(Dictionary<string, TValue> values,
                                            string value,
                                            TValue fallback,
                                            string option,
                                            string permitted)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;
            // The lookup uses the trimmed value, but the error message shows the value as given.
            if (!values.TryGetValue(value.Trim(), out TValue resolved))
                throw new ShopifyException(string.Format(ShopifyRsrc.RDR_OPT_INVALID, value, option, permitted));

            return resolved;
        }
    }
}
