using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Connectors.Function;
using Pelrobex.Data.Model.WebBehaviours;
using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.Xml;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.Services;
using Pelrobex.Connectors.Common;
using Pelrobex.Utils.Net;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Performs lookup against a GraphQL system, which is sufficient for current needs. REST is kept general to support both REST and GQL, however,
    /// we are not trying to solve for a general purpose GQL interface yet; identify requirements before solving for them.
    /// </summary>
    /// <remarks>
    /// Caches responses to each request, as defined by the combination of system id, query and variables.
    /// Each request is separate cached to avoid overly long concatenation routine.
    /// </remarks>
    public class ShopifyGraphQLLookup : IConnectorFunctions
    {
        private const string GRAPHQL_URL = "/admin/api/2026-10/graphql.json";
        private const string CONTENT_TYPE = "application/json";
        private const string LOOKUP_ID = "ShopifyGraphQLLookup";

        /// <summary>
        /// The cache lives in this instance only and is never cleared.
        /// </summary>
        private readonly Dictionary<string,List<string>> _cache = new Dictionary<string, List<string>>();
        /// <summary>
        /// There is one hasher per instance, and SHA256 instances must not be used by overlapping
        /// calls.
        /// </summary>
        private readonly SHA256 _sha256 = SHA256.Create();
        private HttpConnection _httpConnection;
        private SystemConnectorDTO _system;
        private WebBehaviourDto _webBehaviour;

        ConnectorFunctionInstancing IConnectorFunctions.ConnectorFunctionInstancing
        {
            get { return ConnectorFunctionInstancing.PerTransaction; }
        }

        public void Initialise(SystemConnectorDTO system)
        {
            AuditProxy auditProxy = new AuditProxy();
            HttpConnection httpConnection = new HttpConnection(auditProxy, null, HandlerFactoryFactory.Create(null, auditProxy, ConfigurationServices));
            Initialise(system, new BaseUrlProvider(system), httpConnection);
        }

        internal void Initialise(SystemConnectorDTO system, IBaseUrlProvider urlProvider, HttpConnection httpConnection)
        {
            _system = system;
            _httpConnection = httpConnection;
            _webBehaviour = ShopifyIOControllerAdapter.GetWebserviceBehaviour(system, urlProvider);
        }

        /// <summary>
        /// Execute a GraphQL query against the Shopify admin API and return the result at the specified path.
        /// Results are cached per system/query/variables combination so repeated calls from inside
        /// loops or InputQueryBuilders do not issue redundant HTTP requests.
        /// </summary>
        /// <param name="query">Full GraphQL query string (must include all required variable declarations).</param>
        /// <param name="variables">JSON-encoded variables object, e.g. "{\"id\":\"1234\"}"; may be null or empty.</param>
        /// <param name="returnPath">Dot-delimited JSON path into result, following convention used by XmlNodeMatch.</param>
        /// <param name="mustReturn">Throw if no data found at path.</param>
        /// <param name="pageInfoPath">Dot-delimited path to page info node. Used to page results.</param>
        /// <returns>Matching value (or object).</returns>
        public object GraphQLLookup(string query, string variables, string returnPath, bool mustReturn, string pageInfoPath = null)
        {
            try
            {
                // The key covers only system, query and variables. A null and an empty variables
                // string share a key, and calls differing in returnPath, mustReturn or
                // pageInfoPath reuse the pages the first call fetched.
                string cacheKey = GetCacheKey(query, variables);

                // Per system, query and variable combinations result in unique cached values.
                if (!_cache.TryGetValue(cacheKey, out List<string> pagedResults))
                {
                    pagedResults = FetchAllPages(query, variables, pageInfoPath);
                    // Pages are stored only after every page was fetched and passed validation. A
                    // failed fetch caches nothing, so the next call retries.
                    _cache[cacheKey] = pagedResults;
                }

                object result = ExtractResult(pagedResults, returnPath);

                if (mustReturn && result == null)
                {
                    throw new ShopifyException(string.Format(ShopifyRsrc.GRAPHQL_LOOKUP_NO_MATCHING_DATA, _system.SystemId, query));
                }

                return result;
            }
            catch (ShopifyGraphQLException)
            {
                throw;
            }
            catch (ShopifyException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Other failures are reported with the system id and message only, and the
                // original exception is not kept as the inner one.
                throw new ShopifyException(string.Format(ShopifyRsrc.GRAPHQL_LOOKUP_ERROR, _system.SystemId, Environment.NewLine, e.Message));
            }
        }

        private List<string> FetchAllPages(string query, string variables, string pageInfoPath)
        {
            string requestBody = BuildRequestBody(query, variables);
            string requestUrl = GRAPHQL_URL;
            bool algorithmComplete = false;

            GraphQLPagingHandler pagingHandler = new GraphQLPagingHandler(pageInfoPath);
            // The GraphQL pager reads pageInfoPath and hands on to the pager the web behaviour
            // selects.
            pagingHandler.NextHandler = PagingFactory.Get(_webBehaviour);

            PageRequestHandler<string> requestHandler =
                (string requestUrl, string requestBody, Dictionary<string, string> headers) =>
                    ShopifyGraphQLThrottle.Execute(
                        () => _httpConnection.Write(requestUrl, _webBehaviour, HttpVerb.POST,
                                                     requestBody, Encoding.UTF8.WebName,
                                                     CONTENT_TYPE, CONTENT_TYPE,
                                                     headers, LOOKUP_ID),
                        requestUrl);

            List<string> pagedResults = new List<string>();

            do
            {
                // Every page is validated before it is kept, so an error in any page throws and
                // discards the pages already read. The loop ends when the paging handler sets
                // algorithmComplete.
                string responseJson = pagingHandler.PageRequest(ref requestUrl, ref requestBody, ref algorithmComplete, null, requestHandler).Value;
                ValidateResponse(responseJson);
                pagedResults.Add(responseJson);
            }
            while (algorithmComplete == false);

            return pagedResults;
        }

        private string BuildRequestBody(string query, string variables)
        {
            if (string.IsNullOrEmpty(variables))
            {
                return JsonConvert.SerializeObject(new { query });
            }

            // Variables are parsed and re-serialised so they go out as a JSON object, not a quoted
            // string. Invalid JSON throws here and is reported as a lookup error.
            object parsedVariables = JsonConvert.DeserializeObject(variables);
            return JsonConvert.SerializeObject(new { query, variables = parsedVariables });
        }

        private object ExtractResult(List<string> pagedResults, string returnPath)
        {
            foreach (string json in pagedResults)
            {
                JToken token = JSONParser.GetToken(json, returnPath);

                if (token == null      ||
                    token.Type == JTokenType.Null)
                {
                    continue;
                }

                if (token is JProperty property)
                {
                    return JSONHelper.ValueFromProperty(property);
                }

                // A match that isn't a JProperty gives an empty string, not null, so mustReturn
                // does not throw for it. The first page with a non-null match wins.
                return string.Empty;
            }

            return null;
        }

        private void ValidateResponse(string responseJson)
        {
            JObject result = JObject.Parse(responseJson);

            // A successful HTTP answer can still carry errors. Any errors key fails the whole
            // lookup, even when data is present.
            JToken errors = result["errors"];
            if (errors != null)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_EXCEPTION, LOOKUP_ID, errors.ToString()));
            }
        }

        private string GetCacheKey(string query, string variables)
        {
            // The hash keeps keys short whatever the query length: 32 bytes of SHA-256 always give
            // a 44-character Base64 key.
            string rawKey = _system.SystemId + "-" + query + "-" + (variables ?? string.Empty);
            byte[] hash = _sha256.ComputeHash(Encoding.UTF8.GetBytes(rawKey));

            return Convert.ToBase64String(hash);
        }

        private ConfigurationServices ConfigurationServices { get; } = new ConfigurationServices(new Pelrobex.Utils.FileSystem.Windows.FileSystem(), new Pelrobex.Utils.Windows.Implementation.WindowsConfigurationProvider());
    }
}
