/*
 * Routes each company transaction to GraphQL sub-writers. A record goes to the insert writer when
 * it lacks a set company id and the job allows adds. Otherwise it goes to update writers for the
 * company, its location, the tax registration and the bill-to and ship-to addresses. InitClass
 * must run first: it builds each sub-writer from a transform cut down to the fields named in the
 * embedded import metadata, and leaves a writer null when that transform has too few fields.
 * BeginTransaction clears the flags that WriteRecord sets, and Commit reads those flags to pick
 * which sub-writers commit.
 */
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrobex.Connectors.Shopify
{
    internal class CompanyWriter : IOutputWriter
    {
        #region Constructors

        public CompanyWriter()
        {
        }

        #endregion

        #region Public Methods

        public void InitClass(TransformDefinition tfmDefinition,
                              IOControllerAdapter ioController,
                              List<string> transactionExportSequence,
                              WriteRecordCache wrcRecordCache,
                              ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _ioController = ioController;
            _transactionExportSequence = transactionExportSequence;
            _wrcRecordCache = wrcRecordCache;
            _auditController = auditController;

            // The update-operation flags are read once here; WriteRecord tests their Update and
            // Add bits for every record.
            _updateOperation = _tfmDef.Options.GetProperty<eERPUpdateOperation>(GlobalResources.SYS_CONNECT_UPDATE_OP_OPT);

            _insertWriter = CreateWriter("CompanyInsert");
            _updateCompanyWriter = CreateWriter("CompanyUpdate");
            _updateLocationWriter = CreateWriter("LocationUpdate");
            _assignTaxRegistrationWriter = CreateWriter("LocationCreateTaxRegistration");
            // The "bill" and "ship" prefixes keep only fields starting with that prefix, plus
            // location_id, in each address writer's transform.
            _updateBillToLocationAssignAddressWriter = CreateWriter("LocationAssignAddress", "bill");
            _updateShipToLocationAssignAddressWriter = CreateWriter("LocationAssignAddress", "ship");
        }

        public void BeginTransaction()
        {
            // Flags are cleared per transaction so that Commit only acts on records written since
            // the last BeginTransaction.
            _hasInsertCompanyRecord = false;
            _hasInsertLocationRecord = false;

            _hasUpdateCompanyRecord = false;
            _hasUpdateLocationRecord = false;

            _billSameAsShipping = false;
        }

        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            // When any record in this transaction took the insert path, only the insert writer
            // commits, and the update writers are not committed for that transaction.
            if (_hasInsertCompanyRecord)
            {
                CommitWriterForUpdate(_insertWriter, beingComitted, "insert", "Company");
            }
            else
            {
                //update
                if (_hasUpdateCompanyRecord)
                    CommitWriterForUpdate(_updateCompanyWriter, beingComitted, "update", "Company");

                if (_hasUpdateLocationRecord)
                {
                    CommitWriterForUpdate(_updateLocationWriter, beingComitted, "update", "Location");
                    CommitWriterForUpdate(_assignTaxRegistrationWriter, beingComitted, "update", "Tax Registration");

                    // _billSameAsShipping holds the value from the most recent record that had a
                    // set location_id, so that record decides whether the bill-to address commits.
                    if (!_billSameAsShipping)
                        CommitWriterForUpdate(_updateBillToLocationAssignAddressWriter, beingComitted, "update", "Bill-To Address Location for Company");

                    CommitWriterForUpdate(_updateShipToLocationAssignAddressWriter, beingComitted, "update", "Ship-To Address Location for Company");
                }
            }
        }

        public void WriteCachedRecords()
        {
        }

        public void WriteRecord(Transaction output)
        {
            // The update path needs company_id to be both present and set, and the Update bit to
            // be on. For example, a set company_id with only the Add bit falls through to the
            // insert check.
            var isUpdate = output.HasField("company_id")
                        && output.IsFieldSet("company_id")
                        && (_updateOperation & eERPUpdateOperation.Update) == eERPUpdateOperation.Update;

            if (isUpdate)
            {
                ProcessWriterForUpdate(_updateCompanyWriter, output);
                _hasUpdateCompanyRecord = true;

                if (output.HasField("location_id")
                    && output.IsFieldSet("location_id"))
                {
                    // A missing or unset billing_same_as_shipping field counts as false, so the
                    // bill-to address is written.
                    _billSameAsShipping = output.HasField("billing_same_as_shipping")
                                               && output.IsFieldSet("billing_same_as_shipping")
                                               && output.GetValue<bool>("billing_same_as_shipping");

                    ProcessWriterForUpdate(_updateLocationWriter, output);
                    ProcessWriterForUpdate(_assignTaxRegistrationWriter, output);

                    if (!_billSameAsShipping)
                        ProcessWriterForUpdate(_updateBillToLocationAssignAddressWriter, output);

                    ProcessWriterForUpdate(_updateShipToLocationAssignAddressWriter, output);
                    _hasUpdateLocationRecord = true;
                }
            }
            else
            {
                // When neither the update test nor the Add bit holds, the record is not written
                // and no flag is set.
                var isInsert = (_updateOperation & eERPUpdateOperation.Add) == eERPUpdateOperation.Add;

                if (isInsert)
                {
                    // The null-conditional skips writing when no insert writer was built; the flag
                    // is still set, so Commit then skips the update writers.
                    _insertWriter?.WriteRecord(output);
                    _hasInsertCompanyRecord = true;
                }
            }
        }

        public int RecordCount => 0;

        public void MoveChild(string transactionId)
        {
            _updateCompanyWriter?.MoveChild(transactionId);
            _updateBillToLocationAssignAddressWriter?.MoveChild(transactionId);
            _insertLocationWriter?.MoveChild(transactionId);
        }

        public void MoveNextRecord()
        {
        }

        public void MoveParent()
        {
        }

        #endregion

        #region Private Methods

        private void ProcessWriterForUpdate(GraphQLWriterV2 writer, Transaction output)
        {
            writer?.WriteRecord(output);
        }

        /// <summary>
        /// Each sub-writer commits with null configuration services. Any exception is rethrown as a
        /// ShopifyGraphQLException whose message combines the update type, the entity and the
        /// original message, and which keeps the original as its inner exception.
        /// </summary>
        private void CommitWriterForUpdate(IOutputWriter writer, Transaction output, string updateType, string updateEntity)
        {
            try
            {
                writer?.Commit(output, null);
            }
            catch (Exception ex)
            {
                throw new ShopifyGraphQLException(
                    string.Format(ShopifyRsrc.GRAPH_QL_UPDATE_ERR,
                                  updateType,
                                  updateEntity,
                                  Environment.NewLine,
                                  ex.Message), ex);
            }
        }

        /// <summary>
        /// Returns null when ShouldProcess rejects the transform; every caller uses
        /// null-conditional calls, so a missing writer is silently skipped.
        /// </summary>
        private GraphQLWriterV2 CreateWriter(string importId, string fieldPrefix = null)
        {
            var tfmDef = CreateTransform(importId, fieldPrefix);
            if (!ShouldProcess(tfmDef, importId)) return null;
            var writer = CreateGraphQLWriter(importId, tfmDef);
            writer.InitClass(tfmDef, _ioController, _transactionExportSequence, _wrcRecordCache, _auditController);
            return writer;
        }

        private TransformDefinition CreateTransform(string importId, string fieldPrefix = null)
        {
            var jobDef = new JobDefinition.JobDefinition();
            jobDef.JobId = importId;

            var tfmDef = jobDef.CreateTransform(null, new CustomConnectorTransformSetup());

            // The metadata is read from the assembly containing PaymentReader, and the entry keyed
            // by importId describes this import.
            var importMeta = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));
            var systemImport = importMeta[importId];

            // The first transposition only creates field definitions; mappings wait until the
            // filtered fields exist.
            tfmDef.TransposeSystemImport(systemImport, TranspositionOptions.CreateFieldDefinitions);

            // The first item of the system import serves as the list of field names this import
            // accepts.
            var importKeys = systemImport.First();

            //filter out any entries that do not exist in the original graphQL import.
            foreach (var fd in _tfmDef.TopRecordDefinition)
            {
                // With prefix "bill", a field bill_city passes on to the key check, ship_city is
                // skipped, and location_id always passes; with no prefix, every field goes on to
                // the key check.
                if ((fieldPrefix != null) && (!fd.Name.StartsWith(fieldPrefix)) && fd.Name != "location_id")
                    continue;

                if (!importKeys.Contains(fd.Name))
                    continue;

                // Each kept field reuses the parent field's name, hash code and type, so values
                // from parent transactions line up with it.
                var field = tfmDef.TopRecordDefinition.CreateField(fd.Name, fd.HashCode);

                field.Type = fd.Type;
            }

            // The second transposition runs after the filtered fields exist, adding mappings,
            // XPaths and defaults for them.
            tfmDef.TransposeSystemImport(systemImport, TranspositionOptions.CreateMapping | TranspositionOptions.CreateXPath | TranspositionOptions.CreateDefaults);

            tfmDef.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, importId, false);
            // The commit option and the record id both take the parent's top record id, tying each
            // sub-transform to the parent record.
            tfmDef.Options.SetProperty(GlobalResources.XML_ATTR_WRITER_COMMIT_OPT, _tfmDef.TopRecordDefinition.RecordId, false);
            tfmDef.TransformType = TransformTypes.DataExport;
            tfmDef.TopRecordDefinition.RecordId = _tfmDef.TopRecordDefinition.RecordId;

            //Set the hashcode
            var hashCodeProperty = tfmDef.TopRecordDefinition.GetType().GetProperty("HashCode");
            // HashCode is set through reflection to match the parent top record's hash code.
            hashCodeProperty.SetValue(tfmDef.TopRecordDefinition, _tfmDef.TopRecordDefinition.HashCode);

            return tfmDef;
        }

        private bool ShouldProcess(TransformDefinition tfmDef, string importId)
        {
            var fieldCount = tfmDef.TopRecordDefinition.FieldCount();
            var hasLocationId = tfmDef.TopRecordDefinition.HasField("location_id");

            switch (importId)
            {
                case "CompanyInsert":
                    return true;

                case "CompanyUpdate":
                    // CompanyUpdate needs company_id plus at least one other field. For example, a
                    // transform holding only company_id has fieldCount 1, so no writer is built.
                    return tfmDef.TopRecordDefinition.HasField("company_id") ? fieldCount > 1 : false;

                default:
                    // Every location-related import needs location_id plus at least one more field
                    // to get a writer.
                    return hasLocationId ? fieldCount > 1 : false;
            }
        }

        private GraphQLWriterV2 CreateGraphQLWriter(string importId, TransformDefinition tfmDef)
        {
            // Only address assignment uses the AssignLocationGraphQLWriterV2 subclass; every other
            // import gets a plain GraphQLWriterV2.
            if (importId == "LocationAssignAddress")
                return new AssignLocationGraphQLWriterV2(tfmDef);

            return new GraphQLWriterV2(tfmDef);
        }

        #endregion

        #region Private Fields

        GraphQLWriterV2 _insertWriter;

        GraphQLWriterV2 _updateCompanyWriter;
        GraphQLWriterV2 _updateBillToLocationAssignAddressWriter;
        GraphQLWriterV2 _updateShipToLocationAssignAddressWriter;
        GraphQLWriterV2 _updateLocationWriter;
        GraphQLWriterV2 _assignTaxRegistrationWriter;
        GraphQLWriterV2 _insertLocationWriter;

        TransformDefinition _tfmDef;
        IOControllerAdapter _ioController;
        List<string> _transactionExportSequence;
        WriteRecordCache _wrcRecordCache;
        ITransformAuditController _auditController;
        eERPUpdateOperation _updateOperation;

        bool _hasInsertCompanyRecord;
        bool _hasInsertLocationRecord;

        bool _hasUpdateCompanyRecord;
        bool _hasUpdateLocationRecord;

        bool _billSameAsShipping;

        #endregion
    }
}
