/*
 * Fills in the pricelist writer base for fixed prices. It names the PricelistItems detail
 * transaction, the pricesToAdd and pricesToDeleteByVariantId arrays, the variant and delete field
 * ids, the import that reads a pricelist's existing variants, and the header fields copied for
 * deletes.
 */
using Pelrobex.Data.Transform;
using Pelrobex.Resources;
using Pelrobex.Utils.Data;
using Pelrobex.Utils.Services;
using System.Threading;

namespace Pelrobex.Connectors.Shopify
{
    internal class PricelistPriceWriter : PricelistWriterBase
    {
        private const string PRICELIST_DTL = "PricelistItems";
        private const string PRICE_VARIANT_ID_FIELD = "PriceToAddVariantId";
        private const string PRICE_DELETE_FIELD = "PriceToDeleteVariantId";
        private const string EXISTING_VARIANTS_IMPORT_ID = "GetVariantsForPriceList";

        /// <summary>
        /// These are six header field ids the base copies for deletes. Compared with the
        /// quantity-break writer's list, this one has QtyPriceBreakToAddPlaceholder where that list
        /// has PriceToAddPlaceholder.
        /// </summary>
        private static readonly string[] _headerDeleteFieldsToCopy = new[]
        {
            "QtyRuleVariantId",
            "PriceToDeleteVariantId",
            "QtyRuleToDeleteVariantId",
            "QtyPriceBreakToAddPlaceholder",
            "QtyPriceBreakToDeleteVariantId",
            "QtyPriceBreakToDeleteByVariantId"
        };

        public PricelistPriceWriter(int batchSize, eERPUpdateOperation updateOperation, BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation) : base(batchSize, updateOperation, bulkMode, maxBulkOperations, cancellation) { }

        protected override string DetailTransactionId => PRICELIST_DTL;
        protected override string DetailArrayName => "pricesToAdd";
        protected override string RemoveArrayName => "pricesToDeleteByVariantId";
        protected override string DetailVariantIdField => PRICE_VARIANT_ID_FIELD;
        protected override string ExistingVariantsImportId => EXISTING_VARIANTS_IMPORT_ID;
        protected override string RemoveFieldId => PRICE_DELETE_FIELD;
        protected override string RemoveEntityLabel => "Pricelist";
        protected override string[] HeaderDeleteFieldsToCopy => _headerDeleteFieldsToCopy;

        /// <summary>
        /// Nothing extra happens before a pricelist is committed for fixed prices.
        /// </summary>
        protected override void BeforeCommitPricelist(Transaction output, ConfigurationServices configurationServices)
        {
        }
    }
}
