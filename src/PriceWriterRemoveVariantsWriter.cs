/*
 * Commits the pending GraphQL write, hands its response to the shared response processor under a
 * fixed identifier, and restores the record position even when that processing throws.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Utils.Services;
using System.Reflection.Emit;
using Formatting = Newtonsoft.Json.Formatting;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Adds no state of its own; batching, record handling and commit building all come from
    /// GraphQLWriterV2.
    /// </summary>
    internal class PriceWriterRemoveVariantsWriter : GraphQLWriterV2
    {
        const string GRAPH_QL_ID = "PriceWriterRemoveVariantsWriter";

        public PriceWriterRemoveVariantsWriter(TransformDefinition tfmDef) : base(tfmDef) { }

        public override void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            try
            {
                GraphQLResponseProcessor.ProcessGraphQL(CommitWrite(beingComitted), GRAPH_QL_ID);
            }
            finally
            {
                PopAndMoveToTop();
            }
        }

    }
}
