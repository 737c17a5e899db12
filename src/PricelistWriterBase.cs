/*
 * Writes Shopify price lists from a header record and its detail rows. The header resolves the
 * price list id, either from its own field or through the catalog found by title, creating the
 * price list, publication and catalog when they are missing; on Sync it also loads the variants
 * already priced on the list. Detail rows go through one shared batch writer and strike their
 * variant from that loaded set, and at the top detail commit the leftovers are removed from the
 * list. In bulk mode price rows and removals are held instead of sent, and Complete sends them in
 * one bulk run. Calls run InitClass, then BeginTransaction, WriteRecord and Commit per
 * transaction, then Complete.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.FileSystem.Model;
using Pelrobex.Utils.FileSystem.Windows;
using Pelrobex.Utils.Model;
using Pelrobex.Utils.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Subclasses supply the record ids, JSON array names and field names that the shared header,
    /// detail and removal logic reads.
    /// </summary>
    internal abstract class PricelistWriterBase : IOutputWriter, IHierarchichalDataIterator, IDeferredOutputWriter
    {
        /// <summary>
        /// Number of variants sent in each remove request when removals are not held for bulk mode.
        /// </summary>
        protected readonly int _batchSize;
        protected TransformDefinition _tfmDef;
        protected IOControllerAdapter _ioController;
        protected List<string> _transactionExportSequence;
        protected WriteRecordCache _wrcRecordCache;
        protected ITransformAuditController _auditController;
        protected eERPUpdateOperation _updateOperation;
        protected bool _isSync;
        /// <summary>
        /// Reset by BeginTransaction and set at the end of Commit, so a pending catalog insert is
        /// committed on the first commit of a transaction and not on later ones.
        /// </summary>
        protected bool _processedFirstCommit;
        /// <summary>
        /// On Sync, the variant gids currently on the price list; each detail row removes its own
        /// variant, and whatever remains is removed from the price list at the top detail commit.
        /// </summary>
        protected HashSet<string> _existingVariants;
        /// <summary>
        /// Raw variant ids from detail rows since the last price list commit; merged into
        /// _variantsProcessedInTotal after each successful commit.
        /// </summary>
        protected HashSet<string> _variantsProcessedInBatch;
        /// <summary>
        /// Cleared when a new header is written, so it accumulates across commits for the current
        /// price list only.
        /// </summary>
        protected HashSet<string> _variantsProcessedInTotal;
        protected string _pricelistId;
        /// <summary>
        /// The last header written; reused as the output for every commit and removal until the
        /// next header replaces it.
        /// </summary>
        protected Transaction _pricelistHdrTransaction;
        /// <summary>
        /// Set when the header prepared a catalog insert record; cleared once Commit has sent that
        /// insert.
        /// </summary>
        protected bool _hasInsertCatalogRecord;

        /// <summary>
        /// Shared writer for header and detail rows; CreateGraphQLWriter builds it as a
        /// PricelistBatchWriter.
        /// </summary>
        protected GraphQLWriterV2 _pricelistWriter;
        protected GraphQLWriterV2 _insertPublication;
        protected GraphQLWriterV2 _insertCatalog;
        protected GraphQLWriterV2 _insertPricelist;

        protected const string PRODUCT_VARIANT_NAMESPACE = "ProductVariant";
        protected const string CATALOG_NAME_FIELD = "CatalogName";
        protected const string PRICELIST_HDR = "Pricelists";
        protected const string PRICELIST_ID_FIELD = "PriceListId";
        protected const string CATALOG_ID_FIELD = "CatalogId";

        /// <summary>
        /// Decides for each header whether that price list is written in bulk mode.
        /// </summary>
        private readonly BulkModeSwitch _bulkMode;
        private readonly int _maxBulkOperations;
        private readonly CancellationToken _cancellation;

        /// <summary>
        /// Price rows and removals gathered in bulk mode across every header written, sent together
        /// by Complete.
        /// </summary>
        private readonly List<PriceRow> _heldRows = new List<PriceRow>();
        private readonly List<PriceRemoval> _heldRemovals = new List<PriceRemoval>();
        /// <summary>
        /// Bulk decision of the most recent header; Complete and the removal path both read it.
        /// </summary>
        private bool _bulk;

        protected PricelistWriterBase(int batchSize, eERPUpdateOperation updateOperation, BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation)
        {
            _batchSize = batchSize;
            _updateOperation = updateOperation;
            _isSync = _updateOperation == eERPUpdateOperation.Sync;
            _bulkMode = bulkMode;
            _maxBulkOperations = maxBulkOperations;
            _cancellation = cancellation;
        }

        protected abstract string DetailTransactionId { get; }
        protected abstract string DetailArrayName { get; }
        protected abstract string RemoveArrayName { get; }
        protected abstract string DetailVariantIdField { get; }
        protected abstract string ExistingVariantsImportId { get; }
        protected abstract string RemoveFieldId { get; }
        protected abstract string RemoveEntityLabel { get; }

        protected abstract string[] HeaderDeleteFieldsToCopy { get; }
        protected abstract void BeforeCommitPricelist(Transaction output, ConfigurationServices configurationServices);

        /// <summary>
        /// Key for a held row: the variantId property of the JSON sent for that row; subclasses
        /// override it for other row shapes.
        /// </summary>
        protected virtual string RowKey(JObject row) => (string)row["variantId"];

        protected virtual string RemovalLabel => "prices";

        /// <summary>
        /// Does nothing unless the last header chose bulk mode and something was held. Otherwise
        /// the settings cap the number of bulk operations, stop after the first failure when the
        /// audit error action is Stop, and log progress, and the setter sends held rows and
        /// removals in one run.
        /// </summary>
        public void Complete()
        {
            if (!_bulk || (_heldRows.Count == 0 && _heldRemovals.Count == 0)) return;

            var settings = new BulkRunSettings
            {
                MaxOperations = _maxBulkOperations,
                StopAfterFailure = _tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.Stop,
                Progress = new BulkProgressLog(_tfmDef, _auditController).Write
            };
            // Requires the IO controller to be a ShopifyIOControllerAdapter; any other type makes
            // this cast throw InvalidCastException.
            new PricelistBulkSetter(DetailArrayName, RemoveArrayName, RemovalLabel, new BulkOperationClient((ShopifyIOControllerAdapter)_ioController), settings, new BulkRecordReporter(_tfmDef, _auditController), _cancellation)
                .Run(_heldRows, _heldRemovals);
        }

        public void Abandon() { }

        /// <summary>
        /// Must run before any write: it stores the job context, builds the four sub-writers
        /// against the same IO controller and record cache, and allocates the tracking sets.
        /// </summary>
        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _ioController = ioController;
            _transactionExportSequence = transactionExportSequence;
            _wrcRecordCache = wrcRecordCache;
            _auditController = auditController;

            // Each writer gets its own transform, built from the embedded GraphQL metadata for its
            // import id.
            _pricelistWriter = CreateWriter("Pricelist");                
            _insertPublication = CreateWriter("PublicationCreate");
            _insertCatalog = CreateWriter("CatalogCreate");
            _insertPricelist = CreateWriter("PriceListCreate");
            _variantsProcessedInBatch = new HashSet<string>();
            _variantsProcessedInTotal = new HashSet<string>();

            // Non-Sync runs leave _existingVariants null; every place that reads it is guarded by
            // _isSync.
            if (_isSync)
                _existingVariants = new HashSet<string>();
        }

        public void BeginTransaction()
        {
            _processedFirstCommit = false;
        }

        /// <summary>
        /// Commit order matters: the pending catalog insert goes first so the catalog exists before
        /// prices are committed, then the price list batch, then on Sync the removal of variants
        /// that no detail row supplied.
        /// </summary>
        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            if (!_processedFirstCommit && _hasInsertCatalogRecord)
            {
                CommitWriterForUpdate(_insertCatalog, _pricelistHdrTransaction, "insert", "Catalog");
                _hasInsertCatalogRecord = false;
            }

            CommitWriterForPricelist(_pricelistWriter, _pricelistHdrTransaction, "update", "Pricelist", configurationServices);

            // Removal runs only on a commit of the detail record with no NextTransaction, after
            // the detail rows written so far have struck their variants from _existingVariants.
            bool isTopDetailCommit = (beingComitted.TransactionId == DetailTransactionId && beingComitted.NextTransaction == null);
            if (_isSync && isTopDetailCommit)
            {
                ProcessRemoveFromPricelist(_pricelistId, _existingVariants, _pricelistHdrTransaction, configurationServices);
                // Cleared so that a later commit for the same header does not send the same
                // removals again.
                _existingVariants.Clear();
            }

            _processedFirstCommit = true;
        }

        public void WriteCachedRecords()
        {
            _pricelistWriter.WriteCachedRecords();
        }

        /// <summary>
        /// Records whose transaction id is neither the header nor the detail id are ignored.
        /// </summary>
        public void WriteRecord(Transaction output)
        {
            if (output.TransactionId == PRICELIST_HDR)
            {
                this.WriteHeaderRecord(output);
                return;
            }

            if (output.TransactionId == DetailTransactionId)
            {
                WriteDetailRecord(output);
            }
        }

        /// <summary>
        /// Resolves the price list id in this order: a set PriceListId field, then the catalog
        /// found by CatalogName, then an existing price list whose name equals CatalogName, then a
        /// newly created one. A missing catalog is prepared together with its publication, the
        /// header goes to the batch writer, and on Sync the existing variants are loaded.
        /// </summary>
        protected virtual void WriteHeaderRecord(Transaction output)
        {
            String catalogName = String.Empty;
            // Starts a fresh total for this price list.
            _variantsProcessedInTotal.Clear();
            _bulk = _bulkMode.IsBulk(output);

            // In bulk mode the batch writer holds each batch of price rows instead of sending it.
            PricelistBatchWriter batchWriter = _bulk ? _pricelistWriter as PricelistBatchWriter : null;
            // HoldRows receives each batch's source rows and the JSON array that was built for
            // them.
            if (batchWriter != null)
                batchWriter.Hold = HoldRows;

            //check if PriceListId is provided in pricelist
            _pricelistId = (output.HasField(PRICELIST_ID_FIELD) == true && output.IsFieldSet(PRICELIST_ID_FIELD)) ? output.GetValue<String>(PRICELIST_ID_FIELD) : null;

            if (String.IsNullOrEmpty(_pricelistId))
            {
                //create catalog and publication, if they do not exist
                catalogName = output.GetValue<String>(CATALOG_NAME_FIELD);
                Transaction catalog = this.GetCatalog(catalogName);
                // GetCatalog returns a blank transaction when no catalog matches, which leaves
                // this empty and leads to the lookup or creation below.
                _pricelistId = catalog.GetValue<String>(PRICELIST_ID_FIELD);

                // If price list dosen't exist, create a new one
                if (String.IsNullOrEmpty(_pricelistId))
                {
                    this.ProcessPricelist(_insertPricelist, output);
                    // ProcessPricelist has filled PriceListId either from the name map or from the
                    // create response through the returnpath set on the field.
                    _pricelistId = output.GetValue<String>(PRICELIST_ID_FIELD);
                }

                // copy price list id field
                output.SetFieldValue(PRICELIST_ID_FIELD, _pricelistId);

                var catalogID = catalog.GetValue<String>(CATALOG_ID_FIELD);

                // create catalog
                if (String.IsNullOrEmpty(catalogID))
                {
                    this.ProcessCatalog(_insertCatalog, output);
                    // The catalog insert is only written here; Commit sends it on the first commit
                    // of the transaction.
                    _hasInsertCatalogRecord = true;
                }
            }

            _pricelistWriter?.WriteRecord(output);

            if (_isSync)
                _existingVariants = _bulk ? FixedPriceVariants(_pricelistId, catalogName) : GetExistingVariants(_pricelistId, catalogName);
            _pricelistHdrTransaction = output;
        }

        /// <summary>
        /// Pairs each row with the JSON object at the same index in the sent array and ties it to
        /// the current header and the price list id given by the batch writer. When sent is null,
        /// or an element is not a JObject, the row is held with no JSON and no key.
        /// </summary>
        private void HoldRows(string priceListId, List<Transaction> rows, JArray sent)
        {
            _heldRows.AddRange(rows.Select((row, index) =>
            {
                var json = sent?[index] as JObject;
                return json != null ? new PriceRow(row, _pricelistHdrTransaction, priceListId, json, RowKey(json)) : new PriceRow(row, _pricelistHdrTransaction, priceListId, null, null);
            }));
        }

        // Reads the variants that currently have a fixed price on the pricelist through a bulk query.
        private HashSet<string> FixedPriceVariants(string pricelistGid, string catalogName)
        {
            // JsonConvert.ToString quotes and escapes the id so it can stand as a string literal
            // inside the query text.
            string query = "{ priceList(id: " + JsonConvert.ToString(pricelistGid) + ") { prices(originType: FIXED) { edges { node { variant { id } } } } } }";
            BulkQueryResult result;
            try
            {
                result = new BulkQueryRunner(new BulkOperationClient((ShopifyIOControllerAdapter)_ioController), new BulkRunSettings { Progress = new BulkProgressLog(_tfmDef, _auditController).Write }).Run(query, _cancellation);
                // Entries with no variant id are dropped; duplicates collapse in the set.
                return new HashSet<string>(result.Objects.Select(price => (string)price.SelectToken("variant.id")).Where(id => !string.IsNullOrEmpty(id)));
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                string contextName = string.IsNullOrEmpty(catalogName) ? pricelistGid : catalogName;
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.PRICELIST_VARIANT_QUERY_ERR, contextName, Environment.NewLine, exception.Message), exception);
            }
        }

        /// <summary>
        /// Sends the row to the batch writer first; on Sync it then records the variant and strikes
        /// it from the set of variants to remove.
        /// </summary>
        protected virtual void WriteDetailRecord(Transaction output)
        {
            _pricelistWriter?.WriteRecord(output);

            if (_isSync == false)
                return;

            String variantId = output.GetValue<String>(DetailVariantIdField);

            // Rows without a variant id are written but cannot be matched against existing
            // variants.
            if (String.IsNullOrEmpty(variantId))
                return;

            // The raw id is kept for the totals, while _existingVariants holds gids, so the id is
            // converted before removal.
            _variantsProcessedInBatch.Add(variantId);

            var strProductVariantId = ShopifyId.ConverttoGqlId(variantId, PRODUCT_VARIANT_NAMESPACE).ToString();

            // Removing a variant that was not on the price list leaves the set unchanged.
            _existingVariants.Remove(strProductVariantId);
        }

        #region IHierarchichalDataIterator
        /// <summary>
        /// Reports zero records; moving through the hierarchy is delegated to the batch writer.
        /// </summary>
        public int RecordCount => 0;

        public void MoveChild(string transactionId) => _pricelistWriter.MoveChild(transactionId);

        public void MoveNextRecord() => _pricelistWriter.MoveNextRecord();

        public void MoveParent() => _pricelistWriter.MoveParent();
        #endregion

        #region Additional Methods
        /// <summary>
        /// The publication is inserted and committed immediately, while the catalog record is only
        /// written, its commit deferred to Commit.
        /// </summary>
        private void ProcessCatalog(GraphQLWriterV2 writer, Transaction output)
        {
            _insertPublication.WriteRecord(output);
            this.CommitWriterForUpdate(_insertPublication, output, "insert", "Publication");
            writer?.WriteRecord(output);
        }

        private void ProcessPricelist(GraphQLWriterV2 writer, Transaction output)
        {
            Dictionary<string, string> pricelistMap = this.GetPricelistMap();

            // Check if price list with given name exists, use price list id from it.
            var catalogName = output.GetValue<String>(CATALOG_NAME_FIELD);
            // A price list whose name equals the catalog name is reused, so no create request is
            // sent.
            if (pricelistMap.TryGetValue(catalogName, out var pricelistId))
            {
                output.SetFieldValue(PRICELIST_ID_FIELD, pricelistId);
                return;
            }

            writer?.WriteRecord(output);
            // After successful insert, PriceListId in Pricelist document will be updated
            output.Definition.FieldByName(PRICELIST_ID_FIELD).SetAttribute("returnpath", "/data/priceListCreate/priceList/id");
            output.Definition.FieldByName(PRICELIST_ID_FIELD).SetAttribute("returnisrel", "False");
            this.CommitWriterForUpdate(writer, output, "insert", "Pricelist");
        }

        /// <summary>
        /// Ids already in gid form pass through and others are converted to ProductVariant gids. In
        /// bulk mode each becomes a held PriceRemoval; otherwise the ids are sent in chunks of
        /// _batchSize, joined with a pipe, one remove request per chunk. For example 250 variants
        /// with a batch size of 100 give three requests of 100, 100 and 50.
        /// </summary>
        protected void ProcessRemoveFromPricelist(string pricelistId, HashSet<string> variantsToRemove, Transaction output, ConfigurationServices configurationServices, bool beforeAdds = false)
        {
            if (variantsToRemove == null || variantsToRemove.Count == 0)
                return;

            // In bulk mode the removals are held for the bulk operation.
            if (_bulk)
            {
                _heldRemovals.AddRange(variantsToRemove.Select(variant => new PriceRemoval(output, pricelistId, variant.StartsWith("gid://shopify/", StringComparison.Ordinal) ? variant : ShopifyId.ConverttoGqlId(variant, PRODUCT_VARIANT_NAMESPACE).ToString(), beforeAdds)));
                return;
            }

            // The remove writer and its transform are built once per call and reused for every
            // chunk.
            var removeFromPricelistTfmDef = CreateTransformForQuery("PriceListVariantToRemove");
            var priceListVariantRemoveWriter = CreateGraphQLWriter("PriceListRemove", removeFromPricelistTfmDef);
            priceListVariantRemoveWriter.InitClass(removeFromPricelistTfmDef, _ioController, _transactionExportSequence, _wrcRecordCache, _auditController);

            // Setting values in output record and sending variants to remove to ERP
            foreach (var variantsChunk in variantsToRemove.Chunk(_batchSize))
            {
                if (variantsChunk.Length == 0) continue;
                // Create new transaction everytime because variants are not removed if transaction is reused.

                var factory = new TransactionFactory(removeFromPricelistTfmDef, configurationServices);
                Transaction removeOutput = factory.CreateNewTransaction(removeFromPricelistTfmDef.TopRecordDefinition, true);
                for (int i = 0; i < variantsChunk.Length; i++)
                {
                    if (variantsChunk[i].StartsWith("gid://shopify/") == false)
                    {
                        // Converts in place inside the chunk array, which is a copy made by Chunk
                        // and leaves the caller's set unchanged.
                        variantsChunk[i] = ShopifyId.ConverttoGqlId(variantsChunk[i], PRODUCT_VARIANT_NAMESPACE).ToString();
                    }
                }
                removeOutput.SetFieldValue(PRICELIST_ID_FIELD, pricelistId);
                removeOutput.SetFieldValue(RemoveFieldId, String.Join("|", variantsChunk));
                priceListVariantRemoveWriter?.WriteRecord(removeOutput);

                // Each chunk is committed before the next one is built; a failure ends the loop
                // with a remove error.
                CommitWriterForUpdate(priceListVariantRemoveWriter, removeOutput, "remove", RemoveEntityLabel);
            }
        }

        /// <summary>
        /// A null writer is skipped; any failure is rethrown as a ShopifyGraphQLException carrying
        /// the update type and entity. The commit receives no configuration services.
        /// </summary>
        protected void CommitWriterForUpdate(IOutputWriter writer, Transaction output, string updateType, string updateEntity)
        {
            try
            {
                if (writer == null)
                    return;

                writer.Commit(output, null);
            }
            catch (Exception ex)
            {
                throw new ShopifyGraphQLException(String.Format(ShopifyRsrc.GRAPH_QL_UPDATE_ERR, updateType, updateEntity, Environment.NewLine, ex.Message), ex);
            }
        }

        /// <summary>
        /// Lets the subclass adjust the header first, then commits the batch writer. The batch's
        /// variants are added to the total only after a successful commit, so a failed commit
        /// leaves them in _variantsProcessedInBatch.
        /// </summary>
        private void CommitWriterForPricelist(JSONWriter writer, Transaction output, string updateType, string updateEntity, ConfigurationServices configurationServices)
        {
            try
            {
                this.BeforeCommitPricelist(output, configurationServices);

                // Resetting records back since ggl writer and json writer are sharing writeRecordsCache
                writer.MoveParent();

                if (writer == null)
                    return;

                writer.Commit(output, configurationServices);

                _variantsProcessedInTotal.UnionWith(_variantsProcessedInBatch.Distinct());
                _variantsProcessedInBatch.Clear();
            }
            catch (Exception ex)
            {
                throw new ShopifyGraphQLException(String.Format(ShopifyRsrc.GRAPH_QL_UPDATE_ERR, updateType, updateEntity, Environment.NewLine, ex.Message), ex);
            }
        }

        // Create writer per "importId"
        private GraphQLWriterV2 CreateWriter(string importId, String fieldPrefix = null)
        {
            // Pricelist and PriceListRemove use the transform shaped from every record of the job;
            // any other id gets a single-record transform built from its template.
            TransformDefinition tfmDef = importId switch
            {
                "Pricelist" or "PriceListRemove" => CreateTransformForPricelist("Pricelist"),
                "CatalogCreate" => this.CreatePublicationTransform(importId),
                "PublicationCreate" => this.CreatePublicationTransform(importId),
                _ => this.CreatePublicationTransform(importId),
            };
            var writer = CreateGraphQLWriter(importId, tfmDef);
            writer.InitClass(tfmDef, _ioController, _transactionExportSequence, _wrcRecordCache, _auditController);
            return writer;
        }

        //returns blank transaction if catalog doesn't exist
        private Transaction GetCatalog(String catalogTitle)
        {
            // Backslashes are escaped before quotes so the backslashes added for quotes are not
            // doubled; a title Men"s becomes title:"Men\"s".
            string title = "title:\"" + catalogTitle?.Replace("\\", "\\\\")?.Replace("\"", "\\\"") + "\"";

            // get catalog id from catalog title if exists
            var getPricelistIDtfmDef = CreateTransformForQuery("GetPriceListID");

            // Uses a new ConfigurationServices with a FileSystem rather than the caller's
            // services.
            var factory = new TransactionFactory(getPricelistIDtfmDef, new ConfigurationServices(new FileSystem(), null));
            Transaction getPricelistIDOutput = factory.CreateNewTransaction(getPricelistIDtfmDef.TopRecordDefinition, true);

            getPricelistIDOutput.SetFieldValue("CatalogTitle", title);

            var getPricelistIDWriter = CreateGraphQLWriter("GetPriceListID", getPricelistIDtfmDef);
            getPricelistIDWriter.InitClass(getPricelistIDtfmDef, _ioController, _transactionExportSequence, _wrcRecordCache, _auditController);
            getPricelistIDWriter.MoveNextRecord();  // Needed if there is no source assigned -- temp fix.
            getPricelistIDWriter.WriteRecord(getPricelistIDOutput);
            // The commit runs the query and fills the same transaction from the response, which is
            // why it is returned as the catalog; its fields stay blank when nothing matches.
            getPricelistIDWriter.Commit(getPricelistIDOutput, null);

            return getPricelistIDOutput;
        }

        /// <summary>
        /// Reads the VariantId column of every result row. The outer loop moves to the next source
        /// and stops after a pass that yields no rows; null or empty ids are skipped, and any
        /// failure becomes a query error naming the catalog or the price list id.
        /// </summary>
        protected virtual HashSet<string> GetExistingVariants(string pricelistGid, string catalogName)
        {
            var pricelistVariantsExistTfm = CreateTransformForQuery(this.ExistingVariantsImportId);

            TransformRecordDefinition tfmRecordDef = pricelistVariantsExistTfm.TopRecordDefinition;
            string[] fieldIdArray = tfmRecordDef.FieldIds().ToArray();
            int variantIdOrd = Array.IndexOf(fieldIdArray, "VariantId");

            // Get product variants IDs assosiated with pricelist price
            // create GraphQL reader with existing URL query parameter
            //define reader and execute query
            IBaseReader reader = this.CreateVariantForExistingPricelistReader(pricelistGid, catalogName, pricelistVariantsExistTfm);

            bool localHasMoreData = false;
            // Collect ProductVariantIDs from Shopify and remove from new variant list
            HashSet<string> currentExistingvariantsOnPricelist = new HashSet<string>();
            try
            {
                do
                {
                    localHasMoreData = false;
                    reader.MoveNextSource();
                    while (reader.Read())
                    {
                        localHasMoreData = true;

                        //extract data 
                        object[] rawValues = new object[fieldIdArray.Length];
                        reader.GetValues(tfmRecordDef, fieldIdArray, rawValues);

                        string existingVariant = rawValues[variantIdOrd]?.ToString();

                        if (string.IsNullOrEmpty(existingVariant))
                            continue;

                        currentExistingvariantsOnPricelist.Add(existingVariant);
                    }

                } while (localHasMoreData);

                return currentExistingvariantsOnPricelist;
            }
            catch (Exception ex)
            {
                string contextName = String.IsNullOrEmpty(catalogName) ? pricelistGid : catalogName;
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.PRICELIST_VARIANT_QUERY_ERR, contextName, Environment.NewLine, ex.Message), ex);
            }
        }

        #region Graphql Transform & Reader related methods
        /// <summary>
        /// Builds a one-record transform from the embedded metadata for importId. It copies in the
        /// job's top-record fields that the template also has, using the template's attributes,
        /// adds the remaining template fields, and takes the job's record id and hash code so the
        /// records it writes line up with the job's top record.
        /// </summary>
        private TransformDefinition CreatePublicationTransform(string importId)
        {
            JobDefinition.JobDefinition jobDef = new JobDefinition.JobDefinition();
            jobDef.JobId = importId;
            var tfmDef = jobDef.CreateTransform(null, new CustomConnectorTransformSetup());

            var importMeta = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));
            SystemImport systemImport = importMeta[importId];
            tfmDef.TransposeSystemImport(systemImport);     //does not know to pick up Custom Connector Descriptions

            RecordAttributes templateRecord = systemImport.First();

            // Copied fields keep the job's name, hash code and type but take their attributes from
            // the template.
            foreach (var field in _tfmDef.TopRecordDefinition)
            {
                if (templateRecord.Contains(field.Name) == false)
                    continue;

                var copiedField = tfmDef.TopRecordDefinition.CreateField(field.Name, field.HashCode);
                copiedField.Type = field.Type;
                var importEquivalentAttr = templateRecord[field.Name];
                copiedField.Attributes.CopyAttributesOntoNode(importEquivalentAttr.Attributes, true);
            }

            // Transpose any remaining header fields
            foreach (var templateField in templateRecord.Fields)
            {
                if (tfmDef.TopRecordDefinition.HasField(templateField.Id) == true)
                    continue;

                var newfield = tfmDef.TopRecordDefinition.CreateField(templateField.Id);
                newfield.Type = templateField.FieldType;
                newfield.Attributes.CopyAttributesOntoNode(templateField.Attributes, true);
            }

            tfmDef.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, importId);
            tfmDef.Options.SetProperty(GlobalResources.XML_ATTR_WRITER_COMMIT_OPT, _tfmDef.TopRecordDefinition.RecordId, false);
            tfmDef.TransformType = TransformTypes.Connector;
            tfmDef.TopRecordDefinition.RecordId = _tfmDef.TopRecordDefinition.RecordId;

            // Copies the job's top-record hash code onto the new top record by reflection, so both
            // records share it.
            Type recordType = tfmDef.TopRecordDefinition.GetType();
            var prop = recordType.GetProperty("HashCode");
            prop.SetValue(tfmDef.TopRecordDefinition, _tfmDef.TopRecordDefinition.HashCode);

            return tfmDef;
        }

        /// <summary>
        /// For every record of the job, copies the fields the template also has, except the
        /// header-delete fields. Those are then added to the top record from the template with only
        /// their defvalue and xpath attributes, and the job's record id and hash code are applied
        /// as in CreatePublicationTransform.
        /// </summary>
        private TransformDefinition CreateTransformForPricelist(string importId)
        {
            JobDefinition.JobDefinition jobDef = new JobDefinition.JobDefinition();
            jobDef.JobId = importId;
            var tfmDef = jobDef.CreateTransform(null, new CustomConnectorTransformSetup());

            var importMeta = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));
            SystemImport systemImport = importMeta[importId];

            tfmDef.TransposeSystemImport(systemImport);     //does not know to pick up Custom Connector Descriptions

            foreach (var childTransform in _tfmDef)
            {
                RecordAttributes templateRecord = systemImport[childTransform.RecordId];
                TransformRecordDefinition childTfmDef = tfmDef[childTransform.RecordId];
                foreach (var field in childTransform)
                {
                    if (templateRecord.Contains(field.Name) == false)
                        continue;

                    if (HeaderDeleteFieldsToCopy.Contains(field.Name))  //ignore these
                        continue;

                    var copiedField = childTfmDef.CreateField(field.Name, field.HashCode);
                    var importEquivalentAttr = templateRecord[field.Name];
                    // The gqlnmspc attribute is set explicitly so the copied field is sure to
                    // carry it.
                    if (importEquivalentAttr.Attributes.TryGetValue("gqlnmspc", out var gqlNamespace))   //gets narrower json string path to apply
                    {
                        copiedField.SetAttribute("gqlnmspc", gqlNamespace);  //re-add in the pricelistrecord to ensure it gets this attribute.            
                    }

                    copiedField.Type = field.Type;
                    copiedField.Attributes.CopyAttributesOntoNode(importEquivalentAttr.Attributes, true);
                }
            }

            var pricelistRecord = tfmDef.TopRecordDefinition;
            var pricelistTemplate = systemImport[pricelistRecord.RecordId];

            foreach (string fieldId in HeaderDeleteFieldsToCopy)
            {
                // Added only when the top record lacks the field and the template defines it.
                if (pricelistRecord.HasField(fieldId) == false && pricelistTemplate.Contains(fieldId))
                {
                    FieldAttributes pricelistTemplateField = pricelistTemplate[fieldId];
                    var field = pricelistRecord.CreateField(fieldId);
                    field.Type = pricelistTemplateField.FieldType;
                    field.SetAttribute("defvalue", pricelistTemplateField.Attributes["defvalue"]);  //sync catalog needed field
                    field.SetAttribute("xpath", pricelistTemplateField.Attributes["xpath"]);
                }
            }

            tfmDef.TransposeSystemImport(systemImport, TranspositionOptions.RecordAttributes);    //picks up existing job attributes, but does not keep transform specific attriutes, such as xpath.

            tfmDef.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, importId);
            tfmDef.TransformType = TransformTypes.Connector;
            tfmDef.TopRecordDefinition.RecordId = _tfmDef.TopRecordDefinition.RecordId;

            Type recordType = tfmDef.TopRecordDefinition.GetType();
            var prop = recordType.GetProperty("HashCode");
            prop.SetValue(tfmDef.TopRecordDefinition, _tfmDef.TopRecordDefinition.HashCode);

            return tfmDef;
        }

        /// <summary>
        /// The Pricelist writer is the only batch writer, which is what lets WriteHeaderRecord
        /// attach its Hold callback.
        /// </summary>
        private GraphQLWriterV2 CreateGraphQLWriter(string importId, TransformDefinition tfmDef)
        {
            return importId == "Pricelist"
                ? new PricelistBatchWriter(tfmDef, DetailTransactionId, DetailArrayName)
                : new GraphQLWriterV2(tfmDef);
        }

        private IBaseReader CreateVariantForExistingPricelistReader(string pricelistGid, string catalog, TransformDefinition tfmDef)
        {
            try
            {
                // The price list gid is passed as the pricelistId query parameter, and paging
                // follows the path named in the transform's options.
                var options = new GraphQLReaderOptions
                {
                    GraphQuery = tfmDef.Options.GetProperty<string>("gqlmutation"),
                    PagingPath = tfmDef.Options.GetProperty<string>("gqlpageinfopath"),
                    Parameters = new Dictionary<string, string> { { "pricelistId", pricelistGid } }
                };

                var ioController = (_ioController as ShopifyIOControllerAdapter).CreateGraphQLController(tfmDef, options);
                return new JSONReader(tfmDef, ioController);
            }
            catch (Exception ex)
            {
                string contextName = string.IsNullOrEmpty(catalog) ? pricelistGid : catalog;
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.PRICELIST_VARIANT_QUERY_ERR, contextName, Environment.NewLine, ex.Message), ex);
            }
        }

        // Returns dictonary of price list name as Key and price list map as value
        private Dictionary<string, string> GetPricelistMap()
        {
            // Get Price list ReadDefinition
            var pricelistsTfm = CreateTransformForQuery("GetPricelists");

            TransformRecordDefinition tfmRecordDef = pricelistsTfm.TopRecordDefinition;
            string[] fieldIdArray = tfmRecordDef.FieldIds().ToArray();
            int priceListIDOrd = Array.IndexOf(fieldIdArray, "pricelist_id");
            int pricelistNameOrd = Array.IndexOf(fieldIdArray, "pricelist_name");

            // Create reader and execute query/get results.
            IBaseReader priceListReader = this.CreatePricelistReader(pricelistsTfm);

            Dictionary<string, string> pricelistMap = new Dictionary<string, string>();

            try
            {
                priceListReader.MoveNextSource();
                while (priceListReader.Read())
                {
                    object[] rawValues = new object[fieldIdArray.Length];
                    priceListReader.GetValues(tfmRecordDef, fieldIdArray, rawValues);
                    // Dictionary.Add throws on a repeated price list name, and the catch turns
                    // that into a lookup error.
                    pricelistMap.Add(rawValues[pricelistNameOrd].ToString(), rawValues[priceListIDOrd].ToString());
                }

                return pricelistMap;
            }
            catch (Exception ex)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.PRICE_LIST_LOOKUP_ERR, Environment.NewLine, ex.Message), ex);
            }
        }

        /// <summary>
        /// Builds the transform for a lookup or remove request from the embedded metadata, keeping
        /// the job's transform id and transposing both record and transform attributes.
        /// </summary>
        private TransformDefinition CreateTransformForQuery(string importId)
        {
            JobDefinition.JobDefinition jobDef = new JobDefinition.JobDefinition();
            jobDef.JobId = importId;
            var tfmDef = jobDef.CreateTransform(null, new CustomConnectorTransformSetup());
            tfmDef.TransformId = _tfmDef.TransformId;

            // Get Price list ReadDefinition
            var importMeta = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));

            SystemImport systemImport = importMeta[importId];

            tfmDef.TransposeSystemImport(systemImport, TranspositionOptions.RecordAttributes | TranspositionOptions.TransformAttributes);
            tfmDef.TransformType = TransformTypes.Connector;

            return tfmDef;
        }

        /// <summary>
        /// Runs the transform's query with no parameters, paging by the path in its options.
        /// </summary>
        private IBaseReader CreatePricelistReader(TransformDefinition tfmDef)
        {
            var options = new GraphQLReaderOptions
            {
                GraphQuery = tfmDef.Options.GetProperty<string>("gqlmutation"),
                PagingPath = tfmDef.Options.GetProperty<string>("gqlpageinfopath"),
                Parameters = new Dictionary<string, string> { }
            };

            var ioController = (_ioController as ShopifyIOControllerAdapter).CreateGraphQLController(tfmDef, options);
            return new JSONReader(tfmDef, ioController);
        }
        #endregion
        #endregion
    }
}
