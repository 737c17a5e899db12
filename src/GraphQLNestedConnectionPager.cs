using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>A follow-up to complete a list the main query truncated with a nested first.</summary>
    public class GraphQLFollowUpQuery
    {
        /// <summary>
        /// The query for ONE page of the truncated list - the owning node selected with
        /// $id (its full global id) and $cursor, whose connection is completed by the cursor it resumes
        /// at. It must name its declared variable types - Shopify requires them on the operation, e.g.
        /// query ($id: ID!, $cursor: String) { node(id: $id) { ... on Order { lineItems(first: 250, after: $cursor) { nodes { ... } pageInfo { hasNextPage endCursor } } } } }
        /// </summary>
        public string Query { get; set; }

        /// <summary>JPath of the connection within the follow-up result, eg "/data/node/lineItems".</summary>
        public string ConnectionPath { get; set; }
    }

    /// <summary>
    /// Completes GraphQL lists the main query truncated with nested "first: n" (eg an order's line items):
    /// each such list is completed by re-issuing a per-owner follow-up query (GraphQLReaderOptions.FollowUpQueries) -
    /// selecting the owning node by its global id and resuming at the list's own cursor - with the pages rejoined
    /// into the original path. Walks every descendant generically, so a truncated connection is completed wherever
    /// it sits in the response.
    /// </summary>
    internal static class GraphQLNestedConnectionPager
    {
        private const string PAGE_INFO = "pageInfo";
        private const string HAS_NEXT_PAGE = "hasNextPage";
        private const string END_CURSOR = "endCursor";
        private const string NODES = "nodes";
        private const string EDGES = "edges";
        private const string ID = "id";
        private const string GID_PREFIX = "gid://";

        /// <summary>
        /// Matches array indexers such as "[0]", so paths compare the same at any index.
        /// </summary>
        private static readonly Regex _indexer = new Regex(@"\[\d+\]", RegexOptions.Compiled);

        /// <summary>
        /// Completes every truncated (hasNextPage, not exempt) connection under body with a follow-up by its
        /// template path and owning node's id, returning the re-serialised body (or body unchanged
        /// when nothing was truncated).
        /// </summary>
        public static string Complete(string body, GraphQLReaderOptions options, Func<string, string> execute)
        {
            // With no follow-ups configured, truncated lists are returned as they are.
            if (options?.FollowUpQueries == null)
            {
                return body;
            }
            ///< Walk the whole response - the body may itself be a connection (data/orders/edges); the paged
            /// connection itself is exempt, as the paging handler completes it
            JObject root = JObject.Parse(body);
            // Null when no paging path is set, so no connection is exempt.
            string exempt = NormalisePath(options.PagingPath);
            bool changed = false;

            // Re-walk after each completion - completing a connection can expose the
            // truncated lists nested in the pages just merged in.
            JObject connection;
            // Each completion sets hasNextPage false, so the same connection is not found again.
            // The loop ends only when none are left, or on a throw.
            while ((connection = FindIncomplete(root, exempt)) != null)
            {
                CompleteConnection(connection, options, execute);
                changed = true;
            }

            // The original string is returned when nothing changed, avoiding a re-serialise.
            return changed ? root.ToString(Formatting.None) : body;
        }

        /// <summary>First truncated (hasNextPage, not exempt) connection, depth-first - root included, so a
        /// body that is itself a connection (data/orders/edges) is caught.</summary>
        private static JObject FindIncomplete(JObject root, string exemptPageInfoPath)
        {
            // Depth-first in document order, with the root included.
            foreach (JObject candidate in new JToken[] { root }.Concat(root.Descendants()).OfType<JObject>())
            {
                if (!(candidate[PAGE_INFO] is JObject pageInfo))
                {
                    continue;
                }
                if (!((bool?)pageInfo[HAS_NEXT_PAGE] ?? false))
                {
                    continue;
                }
                // The exemption compares the pageInfo object's own path, so PagingPath names the
                // pageInfo, e.g. "data.orders.pageInfo".
                if (NormalisePath(pageInfo.Path) == exemptPageInfoPath)
                {
                    continue;
                }
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// Pages within connection (one with hasNextPage) by the follow-up registered at its template path:
        /// each page fetches its items and resumes at its pageInfo cursor. Pages rejoin the original items
        /// array and pageInfo.
        /// </summary>
        private static void CompleteConnection(JObject connection, GraphQLReaderOptions options, Func<string, string> execute)
        {
            string path = NormalisePath(connection.Path);
            // Keys are index-free normalised connection paths, e.g.
            // "/data/orders/edges/node/lineItems". A missing or null entry fails rather than
            // returning a partial list.
            if (!options.FollowUpQueries.TryGetValue(path, out GraphQLFollowUpQuery followUp) || followUp == null)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_TRUNCATED_NO_FOLLOW_UP, path));
            }

            string ownerId = OwningNodeId(connection);
            if (ownerId == null)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_TRUNCATED_NO_NODE_ID, path));
            }

            JArray items = Items(connection, path);
            JObject pageInfo = (JObject)connection[PAGE_INFO];
            // Resumes after the truncated page's own last item.
            string cursor = (string)pageInfo[END_CURSOR];

            while (true)
            {
                // An empty cursor would restart the list from the beginning, duplicating items.
                if (string.IsNullOrEmpty(cursor))
                {
                    throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_FOLLOW_UP_CURSOR_STUCK, path, ownerId));
                }

                JObject page = FetchPage(followUp, ownerId, cursor, path, options, execute);
                foreach (JToken item in Items(page, path).ToList())
                {
                    items.Add(item);
                }

                JObject nextPageInfo = page[PAGE_INFO] as JObject;
                if (nextPageInfo == null)
                {
                    throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_FOLLOW_UP_NO_CONNECTION, followUp.ConnectionPath, path));
                }

                // On the last page the original pageInfo is closed, so FindIncomplete skips this
                // connection. It also takes the final end cursor.
                if (!((bool?)nextPageInfo[HAS_NEXT_PAGE] ?? false))
                {
                    pageInfo[HAS_NEXT_PAGE] = false;
                    pageInfo[END_CURSOR] = nextPageInfo[END_CURSOR];
                    return;
                }

                string next = (string)nextPageInfo[END_CURSOR];
                // The same cursor twice would loop forever.
                if (next == cursor)
                {
                    throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_FOLLOW_UP_CURSOR_STUCK, path, ownerId));
                }
                cursor = next;
            }
        }

        /// <summary>Runs one follow-up page: selects ownerId via the follow-up query and returns its resumed connection.</summary>
        private static JObject FetchPage(GraphQLFollowUpQuery followUp, string nodeId, string cursor, string path,
            GraphQLReaderOptions options, Func<string, string> execute)
        {
            // $id is the owning node's global id and $cursor the cursor the list resumes at; Shopify binds
            // them by variable name and requires the query to state their types
            // (eg "query ($id: ID!, $cursor: String)").
            // first carries the child page size when one is configured (see GraphQLReaderOptions.ChildPageSize).
            Dictionary<string, object> followUpVariables = new Dictionary<string, object> { { ID, nodeId }, { "cursor", cursor } };
            // first is sent only when a child page size is set.
            if (options.ChildPageSize.HasValue)
            {
                followUpVariables.Add("first", options.ChildPageSize.Value);
            }
            string followUpBody = JsonConvert.SerializeObject(new { query = followUp.Query, variables = followUpVariables });

            JObject result = JObject.Parse(execute(followUpBody));
            // The configured JPath is converted to dot form for SelectToken.
            JObject connection = result.SelectToken(SelectTokenPath(followUp.ConnectionPath)) as JObject;
            if (connection == null)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_FOLLOW_UP_NO_CONNECTION, followUp.ConnectionPath, path));
            }
            return connection;
        }

        /// <summary>A connection's item array - Shopify's nodes list, else cursor-paged edges.</summary>
        private static JArray Items(JObject connection, string path)
        {
            // nodes is preferred when a connection has both.
            JArray items = (connection[NODES] as JArray) ?? (connection[EDGES] as JArray);
            if (items == null)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_FOLLOW_UP_NO_ITEMS, path));
            }
            return items;
        }

        /// <summary>
        /// Global id of the nearest enclosing object with one (gid://...), walking up past intermediate
        /// containers (eg edges' node wrappers). Null where none is found.
        /// </summary>
        private static string OwningNodeId(JObject connection)
        {
            for (JToken parent = connection.Parent; parent != null; parent = parent.Parent)
            {
                if (parent is JObject owner && owner[ID] is JValue idValue && idValue.Value is string id &&
                    id.StartsWith(GID_PREFIX, StringComparison.Ordinal))
                {
                    return id;
                }
            }
            return null;
        }

        /// <summary>"data.orders.edges[0].node" -> "/data/orders/edges/node" for comparison with JToken.Path.</summary>
        internal static string NormalisePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;   // null = "no follow-up" in every caller - '' would be a legit root lookup
            // Example: "data.orders.edges[0].node" gives "/data/orders/edges/node", and
            // "/data/node/lineItems" is unchanged.
            string indexless = _indexer.Replace(path, string.Empty).Replace('.', '/').Trim('/');
            return "/" + indexless;
        }

        /// <summary>"/data/node/lineItems" -> "data.node.lineItems" (the connection's path for SelectToken).</summary>
        private static string SelectTokenPath(string connectionPath) =>
            NormalisePath(connectionPath).Trim('/').Replace('/', '.');
    }
}
