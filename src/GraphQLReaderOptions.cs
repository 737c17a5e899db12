using System.Collections.Generic;
using System.Linq;

namespace Pelrobex.Connectors.Shopify
{
    public class GraphQLReaderOptions
    {
        public string GraphQuery { get; set; }

        public string PagingPath { get; set; }

        public Dictionary<string, string> Parameters { get; set; }
        public string Url { get; set; }

        public Dictionary<string, GraphQLFollowUpQuery> FollowUpQueries { get; set; }

        public int? ChildPageSize { get; set; }

        /// <summary>
        ///	Per array path, pairs of an element's key and a new attribute name: each pair adds beside
        ///	the array an array of that key's values from its elements.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Projections { get; set; }

        /// <summary>
        /// When this is null, ShopLocal timestamps fall back to MachineLocal.
        /// </summary>
        internal ShopTimeZone ShopTimeZone { get; set; }

        /// <summary>
        /// Timestamps are read as machine-local unless set otherwise.
        /// </summary>
        internal ShopifyTimestamps Timestamps { get; set; } = ShopifyTimestamps.MachineLocal;
    }
}
