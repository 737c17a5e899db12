/*
 * Extends the GraphQL writer so that each generated location gets an addressTypes array. The
 * bill-to flag is fixed once from the transform definition. The billing-same-as-shipping flag is
 * refreshed on every Commit before the base commit runs. The non-relative field generation
 * override reads both flags to pick the array.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.JobDefinition;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Connectors.Shopify
{
    // Adds the address types (billing, shipping or both) to the generated location.
    internal class AssignLocationGraphQLWriterV2 : GraphQLWriterV2
    {
        private bool _billSameAsShipping;
        private bool _isBillTo;

        public AssignLocationGraphQLWriterV2(TransformDefinition tfmDefinition)
            : base(tfmDefinition)
        {
            // True when any top-level field id starts with "bill_"; it holds for the writer's
            // whole life, not per record.
            _isBillTo = tfmDefinition.TopRecordDefinition.FieldIds().Any(f => f.StartsWith("bill_"));
        }

        override public void Commit(Data.Transform.Transaction beingComitted, Utils.Services.ConfigurationServices configurationServices)
        {
            // The checks short-circuit, so a field that is absent or unset gives false and its
            // value is never read.
            _billSameAsShipping = beingComitted.HasField("billing_same_as_shipping") 
                && beingComitted.IsFieldSet("billing_same_as_shipping")
                && beingComitted.GetValue<bool>("billing_same_as_shipping");

            base.Commit(beingComitted, configurationServices);
        }

        // Adds the address types once the non-relative fields are generated
        override protected void GenerateAndResetNonRelativeFields(JToken outerToken)
        {
            base.GenerateAndResetNonRelativeFields(outerToken);

            JArray addressTypes = null;
            // The three branches cover every combination, so addressTypes is never null;
            // same-as-shipping wins over the bill-to flag, e.g. true with no bill_ fields still
            // gives both BILLING and SHIPPING.
            if (_billSameAsShipping)
            {
                addressTypes = new JArray("BILLING", "SHIPPING");
            }
            else if (!_billSameAsShipping && _isBillTo)
            {
                addressTypes = new JArray("BILLING");
            }
            else if (!_billSameAsShipping && !_isBillTo)
            {
                addressTypes = new JArray("SHIPPING");
            }
            JProperty newNode = new JProperty("addressTypes", addressTypes);
            JSONHelper.InsertNode(outerToken as JContainer, newNode, default(MergeNodeAction), false);
        }
    }
}
