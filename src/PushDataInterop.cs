/*
 * Writes transactions to Shopify: Initialise picks the import definition from the push metadata
 * for the chosen API, transposes its fields, lookups and error options onto the transform, and
 * builds the adapter and an output writer for the import id. A TransformWrite controller then
 * drives the iterator through that adapter and writer. Process must follow Initialise; it runs the
 * controller, completes a deferred writer only on success, abandons it on failure, and always
 * disposes a disposable writer.
 */
using System;
using System.Threading;
using Pelrobex.Connectors.Common;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.DTO;

namespace Pelrobex.Connectors.Shopify
{
	/*****************************************************************************************************
	 * PushDataInterop
	 * ---------------
	 * Transaction iteratation is handled via the TransactionIterator; each transaction is written as JSON
	 * through the ShopifyIOControllerAdapter.
	 * ***************************************************************************************************/
	public class PushDataInterop : ITransformProcess
	{
		// Counts the writers' constructors take (1 where the code's own default is 1)
		//
		internal const int MAX_CONCURRENT_REQUESTS = 1;
		/// <summary>
		/// Passed as the bulk-operation limit to every GraphQL writer that takes one.
		/// </summary>
		internal const int MAX_BULK_OPERATIONS = 1;
		/// <summary>
		/// Batch size handed to both price-list writers.
		/// </summary>
		internal const int PRICELIST_BATCH_SIZE = 250;

		/// <summary>
		/// The controller that runs the write; created in Initialise and run by Process.
		/// </summary>
		TransformWrite _writer;
		/// <summary>
		/// Kept apart from the controller so Process can complete, abandon or dispose the writer
		/// once the controller has finished.
		/// </summary>
		IOutputWriter _output;

		public void Initialise(TransformDefinition transformDef, TransactionIterator iterator, bool testMode, eTransformErrorAction errAction, eERPUpdateOperation updateOperation, SystemConnectorDTO system, ITransformAuditController auditController)
		{
			string api = transformDef.Options.GetProperty<string>(PushMetaExtender.API_OPTION);
			var extender = new PushMetaExtender {Api = api, ConnectorSettings = system};
			// The metadata document is indexed by the transform's import type option; the
			// resulting import id selects the writer below.
			var import = extender.MetaDataDocument[ transformDef.Options.GetProperty( GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT ) ];
			
			transformDef.TransposeSystemImport( import, TranspositionOptions.Fields | TranspositionOptions.Lookups | TranspositionOptions.OnErrorOptions );
			// Must precede the adapter's construction: a TransformAndWrite transform makes the
			// adapter read its write options instead of pulling data in its constructor.
			transformDef.TransformType = TransformTypes.TransformAndWrite;
			
			var adapter = new ShopifyIOControllerAdapter(transformDef, null, testMode, system );
			_output = CreateWriter(import.Id, ShopifyReaderOptions.Api(api) == ShopifyApi.Rest, transformDef, testMode, updateOperation, system);
			_writer = new TransformWrite();
			_writer.CreateController(auditController, transformDef, iterator, adapter, _output);
		}

		// The writer for the transform's import id: GraphQL imports by their writer, REST imports (API rest/legacy) as JSON
		//
		private IOutputWriter CreateWriter(string importId, bool rest, TransformDefinition transformDef, bool testMode, eERPUpdateOperation updateOperation, SystemConnectorDTO system)
		{
			// REST has dedicated writers only for Products and Bundles; every other REST import
			// goes through the generic JSON writer.
			if (rest)
			{
				if (importId == "Products") return new ProductWriter();
				// The Bundles writer gets a connection of its own, with a fresh audit proxy rather
				// than the host's audit controller.
				if (importId == "Bundles") return new BundleWriter(ShopifyIOControllerAdapter.CreateConnection(new AuditProxy()), system);
				return new ShopifyJsonWriter(system, transformDef, new BaseUrlProvider(system));
			}

			var bulkMode = new BulkModeSwitch(transformDef, testMode);
			// None means these writers are never cancelled from here.
			var cancellation = CancellationToken.None;
			var layout = MetafieldImportLayout.ForImport(importId);
			// A metafield layout for the import id takes precedence over the switch below.
			if (layout != null) return new MetafieldsWriter(MAX_CONCURRENT_REQUESTS, layout, bulkMode, MAX_BULK_OPERATIONS, cancellation);

			switch (importId)
			{
				case "Products": return new ProductGraphQlWriter(transformDef, MAX_CONCURRENT_REQUESTS, bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "ProductVariants": return new ProductVariantWriter();
				case "InventoryQuantities": return new InventorySetQuantitiesWriter(transformDef, bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "Customers": return new CustomerGraphQlWriter(MAX_CONCURRENT_REQUESTS, bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "Companies": return new CompanyWriter();
				case "CompanyLocations": return new CompanyLocationWriter(bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "Orders": return new OrderGraphQlWriter(MAX_CONCURRENT_REQUESTS, bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "OrderEdits": return new OrderEditWriter();
				case "OrderCancels": return new CancelOrderWriter(bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "Fulfillments": return new FulfillmentWriter(bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "Transactions": return new TransactionGraphQlWriter(bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "Pricelists": return new PricelistPriceWriter(PRICELIST_BATCH_SIZE, updateOperation, bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "QtyPriceBreaks": return new PricelistQtyBreakWriter(PRICELIST_BATCH_SIZE, updateOperation, bulkMode, MAX_BULK_OPERATIONS, cancellation);
				case "CatalogUpdate": return new CatalogUpdateWriter(bulkMode, MAX_BULK_OPERATIONS, cancellation);
				// Import ids not named above fall back to the generic GraphQL writer.
				default: return new GraphQLWriterV2(transformDef);
			}
		}

		/// <summary>
		/// throw rethrows the original exception after Abandon, keeping its stack; writers that do
		/// not implement the deferred or disposable interfaces are skipped by the as casts.
		/// </summary>
		public void Process()
		{
			try
			{
				_writer.Process();
				(_output as IDeferredOutputWriter)?.Complete();
			}
			catch
			{
				(_output as IDeferredOutputWriter)?.Abandon();
				throw;
			}
			finally
			{
				(_output as IDisposable)?.Dispose();
			}
		}
	}
}
