/*
 * Pages GraphQL requests by cursor as one link in a chain of paging handlers. PageRequest writes
 * the cursor saved from the previous response into variables.endCursor of the JSON body, passes
 * the request to NextHandler, then reads hasNextPage and endCursor from the pageInfo found at the
 * constructor's path to set endOfRequest and keep the next cursor. The cursor lives on the
 * instance, so one instance must serve every page of a run, and NextHandler must be set before the
 * first request.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Pelrobex.Data;
using Pelrobex.Data.Model.WebBehaviours;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.Utils;
using Pelrobex.Utils.Net;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Cursor (keyset) paging for GraphQL: reads hasNextPage/endCursor from the configured pageInfo path of
    /// the response and writes the cursor into variables.endCursor of the next request body.
    /// </summary>
    internal class GraphQLPagingHandler : IPagingHandler
    {
        private const string PAGE_INFO_JPATH = "/data/catalog/priceList/prices/pageInfo";
        private const string HAS_NEXT_PAGE_PROP = "hasNextPage";
        private const string END_CURSOR_PROP = "endCursor";
        private const string NEXT_PAGE_VAR_JPATH = "/variables/endCursor";

        /// <summary>
        /// Null until a response reports hasNextPage true; it is replaced only while more pages
        /// remain, so it is never cleared after the last page.
        /// </summary>
        private string _lastPageEndCursor;
        private readonly string _lastPageEndCursorPath;
        private string _pageInfoPath;
        /// <summary>
        /// Parsed once per instance; MergeNodeTokenPath uses these tokens to build
        /// variables.endCursor when the body lacks it.
        /// </summary>
        private readonly List<JSONNodeDefinition> _pagePathTokens = ParsePathIntoTokens();

        public GraphQLPagingHandler(string lastPageEndCursorPath)
        {
            // The path of the pageInfo property in the response; null or empty makes every request
            // the last one.
            _lastPageEndCursorPath = lastPageEndCursorPath;
        }

        /// <summary>
        /// Initialise paging settings.
        /// </summary>
        /// <param name="pagingSettings"></param>
        /// <param name="webserviceBehaviour"></param>
        public void Initialise(PagingSettings pagingSettings, WebBehaviourDto webserviceBehaviour)
        {
        }

        public IPagingHandler NextHandler { get; set; }

        public bool DeferEOFToReader
        {
            get
            {
                return false;
            }
        }

        public IResponse<T> PageRequest<T>(ref string requestUri, ref string body, ref bool endOfRequest, Dictionary<string, string> headers, PageRequestHandler<T> pageHandler)
        {
            JContainer jsonBody = LoadBody(body);
            /// Adds - if applicable - the lastPageEndCursor into the body payload (creates it when absent)
            SetBodyParameter(jsonBody);
            // Re-serialised so the next handler sends the body with the cursor in it; body is ref,
            // so the caller sees the edit as well.
            body = jsonBody.ToString();
            // Get initial response
            IResponse<string> webResponse = NextHandler.PageRequest(ref requestUri, ref body, ref endOfRequest, headers, pageHandler) as IResponse<string>;
            // This overrides any endOfRequest value the next handler set, so paging is decided
            // only by hasNextPage here.
            endOfRequest = CheckForEndOfRequest(webResponse);
            return webResponse as IResponse<T>;
        }


        private bool CheckForEndOfRequest(IResponse<string> result)
        {
            // With no pageInfo path configured, a single request ends paging.
            if (string.IsNullOrEmpty(_lastPageEndCursorPath))
            {
                return true;
            }
            try
            {
                JContainer jsonBody = LoadBody(result.Value);
                JContainer pageInfoToken = JSONParser.GetToken(jsonBody, _lastPageEndCursorPath);
                if (pageInfoToken == null)
                {
                    // A response without pageInfo, or without hasNextPage below, counts as the
                    // last page.
                    return true;
                }
                JObject pageInfo = (pageInfoToken as JProperty).Value as JObject;
                JContainer hasNext = JSONParser.GetToken(pageInfo, HAS_NEXT_PAGE_PROP);
                if (hasNext == null)
                {
                    return true;
                }
                // E.g. hasNextPage true with endCursor "c1" returns false and stores "c1" for the
                // next PageRequest to send.
                bool next = (bool)JSONHelper.ValueFromProperty(hasNext as JProperty);
                bool endOfRequest = !next;
                if (next)
                {
                    JContainer jsonPageInfoEndCursor = JSONParser.GetToken(pageInfo, END_CURSOR_PROP);
                    _lastPageEndCursor = (string)JSONHelper.ValueFromProperty((jsonPageInfoEndCursor as JProperty));
                }
                return endOfRequest;
            }
            catch (Exception ex)
            {
                // Any failure while reading the response is rethrown with this message, keeping
                // the original as the inner exception.
                throw new Exception(string.Format("Could not parse endOfRequest.{0}Error - {1}", Environment.NewLine, ex.Message), ex);
            }
        }

        private void SetBodyParameter(JContainer jsonBody)
        {
            // The first request has no saved cursor, so its body is sent unchanged.
            if (string.IsNullOrEmpty(_lastPageEndCursor))
            {
                return;
            }
            // The cursor goes in the request variables, e.g.:
            // query repositories($organizationName: String!, $includeArchived: Boolean = false, $endCursor: String = "") {...}
            JToken jsonPageEndCursorToken = JSONParser.GetToken(jsonBody, NEXT_PAGE_VAR_JPATH);
            if (jsonPageEndCursorToken == null)
            {
                // Append creates the variables object and endCursor property when either is
                // missing.
                jsonPageEndCursorToken = JSONHelper.MergeNodeTokenPath(jsonBody, _pagePathTokens, MergeNodeAction.Append /*The node does not exist create it.*/);
            }
            (jsonPageEndCursorToken as JProperty).Value = _lastPageEndCursor;
        }

        private JContainer LoadBody(string body)
        {
            try
            {
                // A body that parses to a bare value fails the JContainer cast, which is wrapped
                // like a parse error.
                return (JContainer)JToken.Parse(body);
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Error whilst loading JSON document.{0}Error - {1}", Environment.NewLine, ex.Message), ex);
            }
        }

        private static List<JSONNodeDefinition> ParsePathIntoTokens()
        {
            JSONParser parser = new JSONParser();
            return parser.Parse(NEXT_PAGE_VAR_JPATH);
        }
    }
}
