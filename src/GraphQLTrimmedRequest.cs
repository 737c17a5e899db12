using System.Collections.Generic;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// A GraphQL request: the query, plus the follow-up queries used to complete lists the query truncates
    /// with a nested "first" (see GraphQLReaderOptions.FollowUpQueries).
    /// </summary>
    internal sealed class GraphQLTrimmedRequest
    {
        public string Query { get; set; }

        /// <summary>
        /// Follow-up queries keyed by string; each completes a list that Query cuts short.
        /// </summary>
        public Dictionary<string, GraphQLFollowUpQuery> FollowUpQueries { get; set; }
    }
}
