/*
 * Fills in the pricelist writer base for quantity price breaks. It uses the
 * quantityPriceBreaksToAdd and quantityPriceBreaksToDeleteByVariantId arrays, keys each row by
 * variant and minimum quantity, and supplies its own removal label. Before a pricelist is
 * committed, it passes the variants seen in the current batch but not yet in the running total to
 * the base's removal step.
 */
using Pelrobex.Data.Transform;
using Pelrobex.Resources;
using Pelrobex.Utils.Data;
using Pelrobex.Utils.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
    internal class PricelistQtyBreakWriter : PricelistWriterBase
    {
        private const string PRICELIST_QTY_BREAK_DTL = "QtyPriceBreakItems";
        private const string QTY_BREAK_VARIANT_ID_FIELD = "QtyBreakToAddVariantId";
        private const string QTY_BREAK_DELETE_FIELD = "QtyPriceBreakToDeleteByVariantId";
        private const string EXISTING_VARIANTS_IMPORT_ID = "GetQtyBreakVariantsForPriceList";

        /// <summary>
        /// These are the header field ids the base copies for deletes. This list holds the same six
        /// as the price writer's list, except that PriceToAddPlaceholder replaces
        /// QtyPriceBreakToAddPlaceholder.
        /// </summary>
        private static readonly string[] _headerDeleteFieldsToCopy = new[]
        {
            "QtyPriceBreakToDeleteVariantId",
            "QtyPriceBreakToDeleteByVariantId",
            "PriceToAddPlaceholder",
            "PriceToDeleteVariantId",
            "QtyRuleVariantId",
            "QtyRuleToDeleteVariantId"
        };

        // A variant and its minimum quantity form one key.
        protected override string RowKey(JObject row) => (string)row["variantId"] + "@" + (string)row["minimumQuantity"];
        /// <summary>
        /// This label names the entities in the removal failure messages.
        /// </summary>
        protected override string RemovalLabel => "quantity price breaks";

        public PricelistQtyBreakWriter(int batchSize, eERPUpdateOperation updateOperation, BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation) : base(batchSize, updateOperation, bulkMode, maxBulkOperations, cancellation) { }

        protected override string DetailTransactionId => PRICELIST_QTY_BREAK_DTL;
        protected override string DetailArrayName => "quantityPriceBreaksToAdd";
        protected override string RemoveArrayName => "quantityPriceBreaksToDeleteByVariantId";
        protected override string DetailVariantIdField => QTY_BREAK_VARIANT_ID_FIELD;
        protected override string ExistingVariantsImportId => EXISTING_VARIANTS_IMPORT_ID;
        protected override string RemoveFieldId => QTY_BREAK_DELETE_FIELD;
        protected override string RemoveEntityLabel => "QtyPriceBreaks";
        protected override string[] HeaderDeleteFieldsToCopy => _headerDeleteFieldsToCopy;

        protected override void BeforeCommitPricelist(Transaction output, ConfigurationServices configurationServices)
        {
            // This is a set difference; for example, a batch of {A, B} with {B} already in the
            // total gives {A}.
            HashSet<string> processedInAdditionsOnly = _variantsProcessedInBatch.Except(_variantsProcessedInTotal).ToHashSet();
            // Only the variants from the difference are handed to the removal step, together with
            // the pricelist id and header transaction.
            ProcessRemoveFromPricelist(_pricelistId, processedInAdditionsOnly, _pricelistHdrTransaction, configurationServices, true);
        }
    }
}
