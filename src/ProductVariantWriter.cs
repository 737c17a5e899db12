/*
 * Routes export transactions to up to four GraphQL sub-writers: product insert, product update,
 * variant insert and variant update. InitClass must run first. It reads the update-operation flags
 * and builds each sub-writer from a transform taken from an embedded metadata document. A
 * sub-writer stays null when ShouldProcess rejects its transform. WriteRecord sorts top-level and
 * "Variants" records into update or insert, forwards them and raises flags. Commit runs products
 * before variants, so the product id read from the committed transaction can be stamped onto the
 * variant data, and BeginTransaction clears the flags and that id between transactions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.Services;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Writer that handles both Products and Variants
    /// Variants referencing a just created Product need to be support in first run
    /// </summary>
    class ProductVariantWriter : IOutputWriter, IHierarchichalDataIterator
    {
        /// <summary>
        /// Each of the four sub-writers may be null when ShouldProcess rejects its transform, so
        /// every use goes through a null-conditional call or the null guard in
        /// CommitWriterForUpdate.
        /// </summary>
        private GraphQLWriterV2 _insertProductWriter;

        private GraphQLWriterV2 _updateProductWriter;


        private GraphQLWriterV2 _insertVariantsWriter;

        private GraphQLWriterV2 _updateVariantsWriter;

        private TransformDefinition _tfmDef;

        private IOControllerAdapter _ioController;

        private List<string> _transactionExportSequence;

        private WriteRecordCache _wrcRecordCache;

        private ITransformAuditController _auditController;

        /// <summary>
        /// Bit flags read from the transform options; WriteRecord tests the addNew and
        /// updateExported bits to choose between insert and update.
        /// </summary>
        private eERPUpdateOperation _updateOperation;

        /// <summary>
        /// These flags are set by WriteRecord, cleared by BeginTransaction, and decide which
        /// sub-writers CommitInternal commits.
        /// </summary>
        private bool _hasInsertProductRecord;

        private bool _hasUpdateProductRecord;

        private bool _hasInsertVariantsRecord;
        private bool _hasUpdateVariantsRecord;
        /// <summary>
        /// Product id for the current transaction, taken from an incoming id in WriteRecord or from
        /// the committed transaction after a product commit; it is copied onto variant data.
        /// </summary>
        private string _currentProductId;

        public ProductVariantWriter()
        {

        }
        #region IOutputWriter

        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            // The fields must be assigned before the sub-writers are built, because
            // CreateTransform reads _tfmDef and each sub-writer's InitClass receives these same
            // shared objects.
            _tfmDef = tfmDefinition;
            _ioController = ioController;
            _transactionExportSequence = transactionExportSequence;
            _wrcRecordCache = wrcRecordCache;
            _auditController = auditController;
            _updateOperation = _tfmDef.Options.GetProperty<eERPUpdateOperation>(GlobalResources.SYS_CONNECT_UPDATE_OP_OPT);

            _insertProductWriter = CreateProductGraphQLWriter("ProductInsert");
            _updateProductWriter = CreateProductGraphQLWriter("ProductUpdate");

            _insertVariantsWriter = CreateWriter("VariantsInsert");
            _updateVariantsWriter = CreateWriter("VariantsUpdate");
        }

        /// <summary>
        /// Must be called before each transaction so flags and the product id from the previous one
        /// do not leak into the next commit.
        /// </summary>
        public void BeginTransaction()
        {
            _hasInsertProductRecord = false;
            _hasUpdateProductRecord = false;
            _hasInsertVariantsRecord = false;
            _hasUpdateVariantsRecord = false;
            _currentProductId = string.Empty;

            _insertProductWriter?.BeginTransaction();
            _updateProductWriter?.BeginTransaction();
            _insertVariantsWriter?.BeginTransaction();
            _updateVariantsWriter?.BeginTransaction();
        }

        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            // The configuration services are not passed on; sub-writers are committed with null
            // instead.
            CommitInternal(beingComitted);
        }

        private void CommitInternal(Transaction beingComitted)
        {
            // Product commits come first so a product created here yields the id that the variant
            // steps below need.
            if (_hasInsertProductRecord)
            {
                CommitWriterForUpdate(_insertProductWriter, beingComitted, "insert", "Product");
                // The id is read back from the committed transaction and becomes the parent id for
                // any variants committed after it.
                _currentProductId = beingComitted.GetValue<string>("id");
            }

            if (_hasUpdateProductRecord)
            {
                CommitWriterForUpdate(_updateProductWriter, beingComitted, "update", "Product");
                _currentProductId = beingComitted.GetValue<string>("id");
            }

            if (!_hasInsertVariantsRecord && !_hasUpdateVariantsRecord)
            {
            }
            if (_hasInsertVariantsRecord)
            {
                // Both the top record's product_id and each Variants child row's productId are set
                // before the insert, so new variants point at the product created in this same
                // commit.
                beingComitted.SetFieldValue("product_id", _currentProductId, true);
                var variantRows = new TransactionIterator(beingComitted.Data, _tfmDef, null);
                if (variantRows.MoveChild("Variants"))
                {
                    while (variantRows.Read())
                    {
                        variantRows.Item().SetFieldValue("productId", _currentProductId, true);
                    }
                }
                CommitWriterForUpdate(_insertVariantsWriter, beingComitted, "insert", "Product Variants");
            }

            if (_hasUpdateVariantsRecord)
            {
                // For updates only the top record is stamped here; the child row's productId is
                // set in WriteRecord.
                beingComitted.SetFieldValue("product_id", _currentProductId, true);
                CommitWriterForUpdate(_updateVariantsWriter, beingComitted, "update", "Product Variants");
            }

        }




        public void WriteCachedRecords()
        {

        }

        public void WriteRecord(Transaction output)
        {
            if (output.TransactionId == _tfmDef.TopRecordDefinition.RecordId)
            {
                // Example: with both addNew and updateExported set, a record carrying an id is an
                // update and one without an id is an insert. With only updateExported set and no
                // id, neither branch runs and the record is dropped.
                var hasId = output.HasField("id") && output.IsFieldSet("id");
                var isUpdate = hasId && (_updateOperation & eERPUpdateOperation.updateExported) == eERPUpdateOperation.updateExported;
                var isInsert = (_updateOperation & eERPUpdateOperation.addNew) == eERPUpdateOperation.addNew;

                if (hasId)
                {
                    // Remembered so update variants written later in this transaction can carry
                    // the product id.
                    _currentProductId = output.GetValue<string>("id");
                }

                if (isUpdate)
                {
                    ProcessWriterForUpdate(_updateProductWriter, output);
                    _hasUpdateProductRecord = true;
                }
                else if (isInsert)
                {
                    _insertProductWriter?.WriteRecord(output);
                    _hasInsertProductRecord=true;
                }
            }
            else if (output.TransactionId == "Variants")
            {
                var variantHasId = output.HasField("id") && output.IsFieldSet("id");
                var variantIsUpdate = variantHasId && (_updateOperation & eERPUpdateOperation.updateExported) == eERPUpdateOperation.updateExported;
                var variantIsInsert = (_updateOperation & eERPUpdateOperation.addNew) == eERPUpdateOperation.addNew;
                if (variantIsUpdate)
                {
                    // Only the first update variant of a transaction gets productId here, because
                    // the flag becomes true right after it is written.
                    if (!_hasUpdateVariantsRecord)
                    {
                        output.SetFieldValue("productId",_currentProductId, true);
                    }

                    _updateVariantsWriter?.WriteRecord(output);
                    _hasUpdateVariantsRecord = true;
                }
                else if (variantIsInsert)
                {
                    _insertVariantsWriter?.WriteRecord(output);
                    _hasInsertVariantsRecord = true;
                }
            }
        }

        /// <summary>
        /// Always reports zero; records are counted by the sub-writers, if at all.
        /// </summary>
        public int RecordCount => 0;

        #endregion

        #region Iteration functions
        public void MoveChild(string transactionId)
        {

        }

        public void MoveNextRecord()
        {

        }

        public void MoveParent()
        {

        }
        #endregion
        private void ProcessWriterForUpdate(GraphQLWriterV2 writer, Transaction output)
        {

            writer?.WriteRecord(output);
        }
        /// <summary>
        /// Skips a null writer and rethrows any commit failure as ShopifyGraphQLException. The
        /// message is formatted from the operation type, the entity name, a newline and the inner
        /// message, and the original exception is kept as the inner one.
        /// </summary>
        private void CommitWriterForUpdate(IOutputWriter writer, Transaction output, string updateType, string updateEntity)
        {

            try
            {
                if (writer == null)
                {
                    return;
                }

                writer.Commit(output, null);
            }
            catch (Exception e)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_UPDATE_ERR, updateType, updateEntity, Environment.NewLine, e.Message), e);
            }
        }
        /// <summary>
        /// Returns null instead of a writer when ShouldProcess rejects the transform built for this
        /// import id.
        /// </summary>
        private ProductGraphQlWriter CreateProductGraphQLWriter(string importId)
        {
            var tfmDef = this.CreateTransform(importId);
            if (!ShouldProcess(tfmDef,importId))
            {
                return null;
            }
            ProductGraphQlWriter writer = new ProductGraphQlWriter(tfmDef);
            
            writer.InitClass(tfmDef, _ioController, _transactionExportSequence, _wrcRecordCache, _auditController);

            return writer;
        }

        private GraphQLWriterV2 CreateWriter(string importId)
        {
            var tfmDef = this.CreateTransform(importId);
            if (!ShouldProcess(tfmDef, importId))
            {
                return null;
            }
            VariantGraphQLWriter writer = new VariantGraphQLWriter(tfmDef);
            
            writer.InitClass(tfmDef, _ioController, _transactionExportSequence, _wrcRecordCache, _auditController);

            return writer;
        }
        /// <summary>
        /// Builds a transform for one import id. It creates a job, loads the import definition from
        /// the embedded GraphQLPushMeta.xml, and transposes it in two passes with the export's
        /// matching fields created in between. It then aligns ids and options with the export
        /// transform.
        /// </summary>
        private TransformDefinition CreateTransform(string importId)
        {
            var jobDef = new JobDefinition.JobDefinition();
            jobDef.JobId = importId;
            var tfmDef = jobDef.CreateTransform(null, new CustomConnectorTransformSetup());
            var importMeta = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));
            var importDef = importMeta[importId];
            tfmDef.TransposeSystemImport(importDef, TranspositionOptions.Period | TranspositionOptions.Options | TranspositionOptions.ERPInitializer | TranspositionOptions.ExportSequence |
                TranspositionOptions.Identity | TranspositionOptions.Fields);
            // The attributes of the import definition's first record decide which export fields
            // get copied.
            var recordAttributes = importDef.First();
                                                                                                                       
            // Only export fields named in the import metadata are recreated, keeping their name,
            // hash code and type.
            foreach (var exportFld in _tfmDef.TopRecordDefinition)
            {
                if (!recordAttributes.Contains(exportFld.Name))
                {
                    continue;
                }

                var fld = tfmDef.TopRecordDefinition.CreateField(exportFld.Name, exportFld.HashCode);
                fld.Type = exportFld.Type;
            }
            // This second pass runs after the copied fields exist, so extensions, conditions,
            // actions and dependencies are transposed against the full field set.
            tfmDef.TransposeSystemImport(importDef, TranspositionOptions.Extentions | TranspositionOptions.Conditions | TranspositionOptions.Actions | TranspositionOptions.Dependencies);

            tfmDef.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, importId, false);
            // Records the export's top record id as the writer commit option and tags the
            // transaction type with the import id.
            tfmDef.Options.SetProperty(GlobalResources.XML_ATTR_WRITER_COMMIT_OPT, _tfmDef.TopRecordDefinition.RecordId, false);
            tfmDef.TransformType = TransformTypes.Installer;
            tfmDef.TransformId = _tfmDef.TransformId;
            tfmDef.TopRecordDefinition.RecordId = _tfmDef.TopRecordDefinition.RecordId;
            // HashCode is set through reflection so the new top record carries the export record's
            // hash code alongside its record id.
            var hashCodeProperty = tfmDef.TopRecordDefinition.GetType().GetProperty("HashCode");
            hashCodeProperty.SetValue(tfmDef.TopRecordDefinition, _tfmDef.TopRecordDefinition.HashCode);
            return tfmDef;

        }

        /// <summary>
        /// Determines if the writer can be created depending on the fields written in the export.
        /// </summary>
        /// <param name="tfmDef"></param>
        /// <param name="importId"></param>
        /// <returns></returns>
        private bool ShouldProcess(TransformDefinition tfmDef, string importId)
        {
            // Counts the fields on the new transform's top record. For example, if only id is
            // present, fieldCount is 1 and no product update writer is created.
            var fieldCount = tfmDef.TopRecordDefinition.FieldCount();
            switch (importId)
            {
                // Always write the insert record.  Especially important so script condition 
                // GetProperty can be fielded off somehow.
                case "ProductInsert":
                    return true;
                // For update, the export needs to be pushing more than just field 'id' from main entity
                case "ProductUpdate":
                    return tfmDef.TopRecordDefinition.HasField("id") && fieldCount > 1;
                // There will always be some variant fields iff variants division exists, so write records to there.
                case "VariantsInsert":
                case "VariantsUpdate":
                    return fieldCount > 0;
                default:
                    return fieldCount > 0;
            }
        }
    }
}
