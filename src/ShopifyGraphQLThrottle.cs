/*
 * Retries a GraphQL request while its JSON body reports a THROTTLED error, sleeping between
 * attempts. The wait comes from the cost block in the response's extensions: the shortfall of
 * available points divided by the restore rate, clamped to between one and thirty seconds. Execute
 * returns the first response that is not throttled and throws ShopifyGraphQLException once the
 * retries are used up.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Connectors.Common;
using Pelrobex.Utils.Net;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Implements Shopify's documented HTTP 200 + extensions.cost.throttleStatus backoff
    /// for the GraphQLLookup path.
    ///
    /// Detection is matched on the documented errors[].extensions.code == "THROTTLED"
    /// shape rather than on errors[0] alone, so a THROTTLED error in any array position
    /// (or alongside other errors) triggers backoff.
    /// </summary>
    internal static class ShopifyGraphQLThrottle
    {
        private const string THROTTLED_CODE = "THROTTLED";
        private const string ERRORS_PROPERTY = "errors";
        private const string EXTENSIONS_PROPERTY = "extensions";
        private const string CODE_PROPERTY = "code";
        private const string COST_PROPERTY = "cost";
        private const string THROTTLE_STATUS_PROPERTY = "throttleStatus";
        private const string REQUESTED_COST_PROPERTY = "requestedQueryCost";
        private const string CURRENTLY_AVAILABLE_PROPERTY = "currentlyAvailable";
        private const string RESTORE_RATE_PROPERTY = "restoreRate";
        private const int MAX_RETRIES = 5;

        /// <summary>
        /// A settable static delegate shared by all callers; replacing it changes how every wait is
        /// performed.
        /// </summary>
        internal static Action<TimeSpan> Sleep = wait => Thread.Sleep(wait);

        private static readonly TimeSpan MIN_WAIT = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan MAX_WAIT = TimeSpan.FromSeconds(30);

        internal const int RETRY_BUDGET = MAX_RETRIES;

        internal static IResponse<string> Execute(Func<IResponse<string>> request, string url)
        {
            int attempts = 0;

            while (true)
            {
                IResponse<string> response = request.Invoke();

                // A null response, or one with a null body, counts as not throttled and is
                // returned unchanged.
                if (!TryGetThrottleWait(response?.Value, out TimeSpan wait))
                {
                    return response;
                }

                // The count rises only on throttled responses, so there are at most six requests
                // and five sleeps; the sixth throttled response throws without waiting.
                if (++attempts > MAX_RETRIES)
                {
                    throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_THROTTLED, url, MAX_RETRIES));
                }

                Sleep(wait);
            }
        }

        // Waits when the body carries errors[].extensions.code == "THROTTLED" in any array position.
        // Cost is read at body.extensions.cost.throttleStatus; falls back to MIN_WAIT when unavailable.
        internal static bool TryGetThrottleWait(string responseJson, out TimeSpan wait)
        {
            wait = MIN_WAIT;

            if (string.IsNullOrEmpty(responseJson)) return false;
            // A cheap case-insensitive substring check skips JSON parsing for ordinary responses;
            // a body that is not valid JSON is treated as not throttled.
            if (responseJson.IndexOf(THROTTLED_CODE, StringComparison.OrdinalIgnoreCase) < 0) return false;

            JObject body;
            try
            {
                body = JObject.Parse(responseJson);
            }
            catch (JsonReaderException)
            {
                return false;
            }

            if (body[ERRORS_PROPERTY] is JArray errors)
            {
                // Errors without extensions or code give null and do not match; any one matching
                // entry is enough.
                if (errors.Any(error => string.Equals((string)error[EXTENSIONS_PROPERTY]?[CODE_PROPERTY],
                                                      THROTTLED_CODE, StringComparison.OrdinalIgnoreCase)))
                {
                    // Cost is read from the top-level extensions, not from the matching error
                    // entry.
                    wait = CalculateWait(body[EXTENSIONS_PROPERTY]?[COST_PROPERTY]);
                    return true;
                }
            }

            return false;
        }

        private static TimeSpan CalculateWait(JToken cost)
        {
            JToken status = cost?[THROTTLE_STATUS_PROPERTY];
            double? requestedQueryCost = (double?)cost?[REQUESTED_COST_PROPERTY];
            double? currentlyAvailable = (double?)status?[CURRENTLY_AVAILABLE_PROPERTY];
            double? restoreRate = (double?)status?[RESTORE_RATE_PROPERTY];

            // A missing value, or a restore rate of zero or less, falls back to one second and
            // avoids a division by zero.
            if (requestedQueryCost is null || currentlyAvailable is null || restoreRate is null || restoreRate <= 0)
            {
                return MIN_WAIT;
            }

            // Example: requested 100, available 40, restore rate 50 gives a shortfall of 60 and a
            // wait of 1.2 s; a shortfall of 2000 at the same rate gives 40 s, clamped to 30 s.
            double shortfall = requestedQueryCost.Value - currentlyAvailable.Value;

            if (shortfall <= 0)
            {
                return MIN_WAIT;
            }

            TimeSpan baseWait = TimeSpan.FromSeconds(shortfall / restoreRate.Value);
            return baseWait < MIN_WAIT ? MIN_WAIT : baseWait > MAX_WAIT ? MAX_WAIT : baseWait;
        }
    }
}
