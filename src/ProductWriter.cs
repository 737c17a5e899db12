/*
 * Writes products through an inner JSONWriter and then publishes each committed product to sales
 * publications over GraphQL. Every IOutputWriter call is forwarded to the inner writer. Commit
 * then reads the pipe-delimited publication_id field or, failing that, publication_name, and
 * publishes the product to each resolved id. Names are resolved through a name-to-id map, loaded
 * by a GetPublications query on first need and kept for the writer's lifetime. The publishing
 * writer and its transaction are built lazily from a copy of the product controller. InitClass
 * must run before Commit, and the controller given to it is cast to ShopifyIOControllerAdapter
 * when publishing or querying.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.JobDefinition;
using Pelrobex.Connectors;
using Pelrobex.Data.Transform;
using Pelrobex.Utils.Xml;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.Services;
using Pelrobex.Connectors.Common;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Decorator over JSONWriter: product output is unchanged, and publishing is added on top of
    /// each commit.
    /// </summary>
    class ProductWriter : IOutputWriter
    {
        private const string INCOMING_PRODUCT_ID_FLD = "id";
        private const string PUBLICATION_PRODUCT_ID_FLD = "product_id";
        private const string PUBLICATION_ID_FLD = "publication_id";
        private const string PUBLICATION_NAME_FLD = "publication_name";
        private const string GET_PUBLICATION_IMPORT_ID = "GetPublications";
        private const string PUBLICATION_PUBLISH_IMPORT_ID = "PublishablePublish";

        /// <summary>
        /// Separates several publications in one field, so "Online Store| POS" yields two entries,
        /// each trimmed; empty pieces such as a trailing "|" are dropped.
        /// </summary>
        private static readonly char[] VALUE_DELIMITER = new char[] { '|' };

        private IOControllerAdapter _ioController;
        private List<string> _transactionExportSequence;
        private WriteRecordCache _wrcRecordCache;
        private ITransformAuditController _auditController;
        private GraphQLWriterV2 _publicationGraphQlWriter;
        private Transaction _publicationTransaction;

        /// <summary>
        /// Publication name to id, null until the first commit that needs names. It is also read in
        /// reverse to show a name instead of an id in publish errors.
        /// </summary>
        private Dictionary<string, string> _publicationMap;

        /// <summary>
        /// Created with the writer, so forwarding works as soon as InitClass has passed it the
        /// shared controller, cache and audit objects.
        /// </summary>
        private JSONWriter _productWriter = new JSONWriter();

        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _ioController = ioController;
            _transactionExportSequence = transactionExportSequence;
            _wrcRecordCache = wrcRecordCache;
            _auditController = auditController;

            _productWriter.InitClass(tfmDefinition, ioController, transactionExportSequence, wrcRecordCache, auditController);
        }

        public int RecordCount
        {
            get { return _productWriter.RecordCount; }
        }

        public void BeginTransaction()
        {
            _productWriter.BeginTransaction();
        }

        /// <summary>
        /// The product is committed before any publishing, so a failed product commit throws before
        /// a publication is touched. A failed publish throws after the product is already written.
        /// </summary>
        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            _productWriter.Commit(beingComitted, configurationServices);

            // A set publication_id takes precedence; publication_name is consulted only when the
            // id field is missing, unset or empty.
            bool hasPublicationIds = beingComitted.HasField(PUBLICATION_ID_FLD) && beingComitted.IsFieldSet(PUBLICATION_ID_FLD);

            if (hasPublicationIds || (beingComitted.HasField(PUBLICATION_NAME_FLD) && beingComitted.IsFieldSet(PUBLICATION_NAME_FLD)))
            {
                // An id field that is set but empty becomes an empty string here and so falls
                // through to the name branch.
                string publicationIdValue = hasPublicationIds ? beingComitted.GetValue<string>(PUBLICATION_ID_FLD) : string.Empty;
                string[] publicationIds;

                if (string.IsNullOrEmpty(publicationIdValue))
                {
                    string publicationNames = beingComitted.GetValue<string>(PUBLICATION_NAME_FLD);

                    // The map is queried once per writer and reused, so publications created later
                    // in the run are not seen.
                    if (_publicationMap == null)
                    {
                        _publicationMap = GetPublicationMap();
                    }

                    // ToArray translates every name before PublishProduct runs. One unknown name
                    // throws ShopifyCompositeProcessingException and nothing is published for this
                    // product.
                    publicationIds = publicationNames
                        .Split(VALUE_DELIMITER, StringSplitOptions.RemoveEmptyEntries)
                        .Select(publicationName => TranslatePublicationName(publicationName.Trim())).ToArray();
                }
                else
                {
                    // Ids are only trimmed, not checked against the map, so a wrong id fails later
                    // inside the publish call.
                    publicationIds = publicationIdValue
                        .Split(VALUE_DELIMITER, StringSplitOptions.RemoveEmptyEntries)
                        .Select(publicationId => publicationId.Trim()).ToArray();
                }

                string productId = beingComitted.GetValue<string>(INCOMING_PRODUCT_ID_FLD);

                PublishProduct(productId, publicationIds);
            }
        }

        public void MoveChild(string transactionId)
        {
            _productWriter.MoveChild(transactionId);
        }

        public void MoveNextRecord()
        {
            _productWriter.MoveNextRecord();
        }

        public void MoveParent()
        {
            _productWriter.MoveParent();
        }

        public void WriteCachedRecords()
        {
            _productWriter.WriteCachedRecords();
        }

        public void WriteRecord(Transaction output)
        {
            _productWriter.WriteRecord(output);
        }

        /// <summary>
        /// Publishes one product to each id in order, reusing one transaction whose two fields are
        /// overwritten per id. The first failure throws, so later ids are skipped while earlier
        /// ones stay published.
        /// </summary>
        private void PublishProduct(string productId, string[] publicationIds)
        {
            if (_publicationGraphQlWriter == null)
            {
                InitialisePublicationWriter();
            }

            foreach (string publicationId in publicationIds)
            {
                try
                {
                    _publicationTransaction.SetFieldValue(PUBLICATION_ID_FLD, publicationId, true);
                    _publicationTransaction.SetFieldValue(PUBLICATION_PRODUCT_ID_FLD, productId, true);

                    _publicationGraphQlWriter.BeginTransaction();
                    _publicationGraphQlWriter.WriteRecord(_publicationTransaction);
                    _publicationGraphQlWriter.Commit(_publicationTransaction, null);
                }
                catch (Exception e)
                {
                    // Falls back to the raw id when the map was never loaded (id-based commits) or
                    // holds no match; if several names share the id, the first one found is shown.
                    string publicationName = publicationId;

                    if (_publicationMap != null && _publicationMap.Any(kv => kv.Value == publicationId))
                    {
                        publicationName = _publicationMap.First(kv => kv.Value == publicationId).Key;
                    }

                    // Only the caught exception's message is carried, embedded in the resource
                    // text after a line break.
                    throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.PRODUCT_PUBLICATION_ERR, publicationName, Environment.NewLine, e.Message));
                }
            }
        }

        /// <summary>
        /// Runs once, on the first publish. The publish transform comes from embedded metadata, and
        /// the controller is a copy of the product controller bound to that transform. The shared
        /// export sequence, record cache and audit controller are passed through unchanged.
        /// </summary>
        private void InitialisePublicationWriter()
        {
            TransformDefinition publicationTfmDef = CreateTransformForPublicationPublish();
            ShopifyIOControllerAdapter publicationController = (_ioController as ShopifyIOControllerAdapter).Copy(publicationTfmDef);

            _publicationTransaction = new TransactionFactory(publicationTfmDef, null).CreateNewTransaction(publicationTfmDef.TopRecordDefinition, true);

            _publicationGraphQlWriter = new GraphQLWriterV2(publicationTfmDef);
            _publicationGraphQlWriter.InitClass(publicationTfmDef, publicationController, _transactionExportSequence, _wrcRecordCache, _auditController);
        }

 
        /// <summary>
        /// Runs the GetPublications query and reads one row per publication into a name-to-id
        /// dictionary. Any failure, including a duplicate publication name rejected by
        /// Dictionary.Add, is wrapped in ShopifyGraphQLException with the original as inner
        /// exception.
        /// </summary>
        private Dictionary<string,string> GetPublicationMap()
        {
            TransformDefinition publicationQueryTfmDef = CreateTransformForPublicationQuery();

            TransformRecordDefinition pubRecDef = publicationQueryTfmDef.TopRecordDefinition;

            string[] fieldIds = pubRecDef.FieldIds().ToArray();

            // IndexOf gives -1 if the definition lacks a field, and the indexing inside the try
            // then throws and is wrapped like any lookup error.
            int publicationIdIndex = Array.IndexOf(fieldIds, PUBLICATION_ID_FLD);
            int publicationNameIndex = Array.IndexOf(fieldIds, PUBLICATION_NAME_FLD);

            IBaseReader reader = CreatePublicationReader(publicationQueryTfmDef);

            Dictionary<string, string> publicationMap = new Dictionary<string, string>();

            try
            {
                reader.MoveNextSource();

                while (reader.Read())
                {
                    object[] values = new object[fieldIds.Length];

                    // Get the flattened results from the Publication's returned result set
                    reader.GetValues(pubRecDef, fieldIds, values);

                    // The name is the key and the id the value, matching how
                    // TranslatePublicationName and PublishProduct use the map.
                    publicationMap.Add(values[publicationNameIndex].ToString(), values[publicationIdIndex].ToString());
                }

                return publicationMap;
            }
            catch (Exception e)
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.PUBLICATION_LOOKUP_ERR, Environment.NewLine, e.Message), e);
            }
        }

        /// <summary>
        /// Builds a connector transform from the PublishablePublish import in the
        /// GraphQLPushMeta.xml resource embedded in the assembly that holds PaymentReader.
        /// </summary>
        private TransformDefinition CreateTransformForPublicationPublish()
        {
            JobDefinition.JobDefinition job = new JobDefinition.JobDefinition() { JobId = PUBLICATION_PUBLISH_IMPORT_ID};
            TransformDefinition tfmDef = job.CreateTransform(null, new JobDefinition.CustomConnectorTransformSetup());

            MetaDataDocument queryFile = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));
            SystemImport import = queryFile[PUBLICATION_PUBLISH_IMPORT_ID];

            tfmDef.TransposeSystemImport(import, TranspositionOptions.All);
            tfmDef.TransformType = TransformTypes.CONNECTOR;

            return tfmDef;
        }

        /// <summary>
        /// Builds a reader transform from the same resource's GetPublications import and records
        /// that import id as the connector transaction type option.
        /// </summary>
        private TransformDefinition CreateTransformForPublicationQuery()
        {
            JobDefinition.JobDefinition job = new JobDefinition.JobDefinition() { JobId = GET_PUBLICATION_IMPORT_ID };
            TransformDefinition tfmDef = job.CreateTransform(null, new JobDefinition.CustomReaderSetup());

            MetaDataDocument queryFile = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));
            SystemImport import = queryFile[GET_PUBLICATION_IMPORT_ID];

            tfmDef.TransposeSystemImport(import, TranspositionOptions.All);
            tfmDef.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, GET_PUBLICATION_IMPORT_ID, false);

            return tfmDef;
        }

        /// <summary>
        /// The query text and paging path come from the transform's gqlmutation and gqlpageinfopath
        /// options; no variables are sent.
        /// </summary>
        private IBaseReader CreatePublicationReader(TransformDefinition tfmDef)
        {
            GraphQLReaderOptions readerOptions = new GraphQLReaderOptions
            {
                GraphQuery = tfmDef.Options.GetProperty<string>("gqlmutation"),
                PagingPath = tfmDef.Options.GetProperty<string>("gqlpageinfopath"),
                Parameters = new Dictionary<string, string>()
            };

            GraphQLIOController controller = (_ioController as ShopifyIOControllerAdapter).CreateGraphQLController(tfmDef, readerOptions);
            return new JSONReader(tfmDef, controller, false, string.Empty);
        }

        /// <summary>
        /// Matches with the dictionary's default ordinal, case-sensitive comparer, so "pos" does
        /// not find "POS".
        /// </summary>
        private string TranslatePublicationName(string publicationName)
        {
            if (_publicationMap.TryGetValue(publicationName, out string id))
            {
                return id;
            }

            throw new ShopifyCompositeProcessingException(string.Format(ShopifyRsrc.PUBLICATION_TRANSLATION_ERR, publicationName));
        }
    }
}
