using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.Services;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Writes metafields onto the products, variants and customers named by the rows.
    /// Rows are either sent as they are committed, through a batcher that keeps a number
    /// of requests open, or held back and written as a bulk operation when the job
    /// completes. When the row has an id field, the id of the written metafield is set on it.
    /// </summary>
    internal sealed class MetafieldsWriter : IOutputWriter, IDeferredOutputWriter
    {
        private const string NAMESPACE_FIELD = "namespace";
        private const string KEY_FIELD = "key";
        private const string VALUE_FIELD = "value";
        private const string ID_FIELD = "id";

        private readonly int _maxConcurrentRequests;
        private readonly MetafieldImportLayout _layout;
        private readonly BulkModeSwitch _bulkMode;
        private readonly int _maxBulkOperations;
        private readonly CancellationToken _cancellation;

        private TransformDefinition _tfmDef;
        private ITransformAuditController _auditController;
        private ShopifyIOControllerAdapter _adapter;
        private MetafieldReporter _reporter;
        private MetafieldBatcher _batcher;
        private MetafieldWrite _write;
        private bool _readIds;
        private bool _bulk;
        private readonly List<MetafieldWrite> _held = new List<MetafieldWrite>();

        public MetafieldsWriter(int maxConcurrentRequests, MetafieldImportLayout layout,
            BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation)
        {
            _maxConcurrentRequests = maxConcurrentRequests;
            _layout = layout;
            _bulkMode = bulkMode;
            _maxBulkOperations = maxBulkOperations;
            _cancellation = cancellation;
        }

        public int RecordCount => 0;

        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence,
            WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _auditController = auditController;
            _reporter = new MetafieldReporter(tfmDefinition, auditController, Describe);
            // Metafield ids are asked for and written back only when the top record maps an id
            // field.
            _readIds = tfmDefinition.TopRecordDefinition.HasField(ID_FIELD);
            _adapter = (ShopifyIOControllerAdapter)ioController;
            _batcher = new MetafieldBatcher(_adapter.PostGraphQL, _maxConcurrentRequests, _readIds);
        }

        /// <summary>IOutputWriter</summary>
        public void BeginTransaction()
        {
            _write = null;
        }

        /// <summary>IOutputWriter</summary>
        public void WriteRecord(Transaction output)
        {
            if (output.TransactionId == _tfmDef.TopRecordDefinition.RecordId)
            {
                // The bulk decision is made per top record, and Commit acts on the flag of the
                // last top record read.
                _bulk = _bulkMode.IsBulk(output);
                _write = ReadWrite(output);
            }
        }

        /// <summary>IOutputWriter</summary>
        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            if (_bulk)
            {
                // bulk writes are held back and sent together when the job completes
                _held.Add(_write);
                return;
            }

            // The batcher keeps requests open, so TakeCompleted can return writes of earlier rows.
            // Those are reported against their own rows, and only a failure of the row being
            // committed is thrown from this commit.
            _batcher.Add(_write);
            Report(_batcher.TakeCompleted(), beingComitted);
        }

        /// <summary>IOutputWriter</summary>
        public void WriteCachedRecords()
        {
        }

        /// <summary>IDeferredOutputWriter - writes the held rows as a bulk operation, or waits
        /// for the outstanding requests and reports them</summary>
        public void Complete()
        {
            // When any row was held, the bulk run replaces the flush-and-report path.
            if (_held.Count > 0)
            {
                WriteHeld();
                return;
            }

            _batcher?.Flush();
            // With no committing row, every failure goes through the transform's error action.
            Report(_batcher?.TakeCompleted() ?? new List<MetafieldWrite>(), null);
        }

        /// <summary>IDeferredOutputWriter</summary>
        public void Abandon()
        {
            _batcher?.WaitForRequests();
        }

        /// <summary>Reports what has been written so far, setting the id of each written
        /// metafield on its row</summary>
        private void Report(List<MetafieldWrite> writes, Transaction committing)
        {
            WriteIds(writes);
            _reporter.Report(writes, committing);
        }

        private void WriteHeld()
        {
            var settings = new BulkRunSettings
            {
                MaxOperations = _maxBulkOperations,
                StopAfterFailure = _tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.Stop,
                Progress = new BulkProgressLog(_tfmDef, _auditController).Write
            };
            var client = new BulkOperationClient(_adapter);
            new BulkMetafieldWriter(client, settings, _readIds, _cancellation).Run(_held);
            // the ids go onto the rows before any of them are reported
            WriteIds(_held);

            var reporter = new BulkRecordReporter(_tfmDef, _auditController);
            foreach (MetafieldWrite write in _held)
            {
                Transaction transaction = (Transaction)write.Owner;
                if (write.Error == null)
                {
                    reporter.Applied(transaction, true);
                }
                else if (write.Error == ShopifyRsrc.BULK_LINE_NOT_SENT || write.Error == ShopifyRsrc.BULK_LINE_CANCELLED)
                {
                    reporter.NotSent(transaction, Describe(write));
                }
                else
                {
                    reporter.Failed(transaction, Describe(write));
                }
            }

            // Every held row is reported before the cancellation check, and Finish runs only when
            // the job was not cancelled.
            _cancellation.ThrowIfCancellationRequested();
            reporter.Finish();
        }

        private static void WriteIds(IEnumerable<MetafieldWrite> writes)
        {
            // Only successful writes that returned an id are used, and rows without an id field
            // are left as they are.
            foreach (MetafieldWrite write in writes.Where(write => write.Error == null && write.MetafieldId.HasValue))
            {
                Transaction transaction = (Transaction)write.Owner;
                if (transaction.HasField(ID_FIELD))
                {
                    transaction.SetFieldValue(ID_FIELD, write.MetafieldId.Value, true);
                }
            }
        }

        private static string Describe(MetafieldWrite write)
        {
            return string.Format(ShopifyRsrc.METAFIELD_WRITE_ERROR, write.Namespace, write.Key, write.OwnerId, write.Error);
        }

        /// <summary>Reads one row's metafield. The key and a mapped value field are required;
        /// the namespace falls back to the layout's default, and a blank value is sent as null</summary>
        private MetafieldWrite ReadWrite(Transaction output)
        {
            string ownerGid = OwnerGid(output);
            string key = ReadText(output, KEY_FIELD);
            if (key == null)
            {
                throw new ShopifyException(ShopifyRsrc.METAFIELD_KEY_REQUIRED);
            }
            if (!output.HasField(VALUE_FIELD))
            {
                throw new ShopifyException(ShopifyRsrc.METAFIELD_VALUE_NOT_MAPPED);
            }
            // The value field must be mapped but may be unset. An unset or blank value is sent as
            // null.
            string value = output.IsFieldSet(VALUE_FIELD) ? output.GetValue<string>(VALUE_FIELD) : null;

            return new MetafieldWrite(ownerGid,
                ReadText(output, NAMESPACE_FIELD) ?? _layout.DefaultNamespace,
                key,
                ReadText(output, _layout.TypeField),
                string.IsNullOrWhiteSpace(value) ? null : value,
                output);
        }

        /// <summary>The owner's GraphQL id; a GraphQL id is taken as it is, a plain number
        /// is converted to one</summary>
        private string OwnerGid(Transaction output)
        {
            string owner = ReadText(output, _layout.OwnerIdField);
            if (owner == null)
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_OWNER_ID_REQUIRED, _layout.OwnerIdName));
            }
            // The prefix is compared ordinally, so case matters. A GraphQL id is still checked by
            // ShopifyId.TryParse before it is used.
            if (owner.StartsWith("gid://shopify/", StringComparison.Ordinal))
            {
                if (!ShopifyId.TryParse(owner, out _))
                {
                    throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_OWNER_ID_INVALID, _layout.OwnerIdName, owner));
                }
                return owner;
            }
            // NumberStyles.None accepts digits only: "123" passes, while "-5", "+5", "1,000" and
            // values beyond long's range are rejected.
            if (!long.TryParse(owner, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_OWNER_ID_INVALID, _layout.OwnerIdName, owner));
            }

            // A namespace fixed by the layout wins over the row's owner type, which is then not
            // read.
            string ownerNamespace = _layout.OwnerNamespace ?? OwnerNamespace(output, owner);
            return ShopifyId.ConverttoGqlId(owner, ownerNamespace).ToString();
        }

        /// <summary>Turns the owner type a row carries into the API object the owner's id
        /// points at</summary>
        private string OwnerNamespace(Transaction output, string ownerId)
        {
            string ownerType = ReadText(output, _layout.OwnerTypeField);
            if (ownerType == null)
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_OWNER_TYPE_REQUIRED, ownerId));
            }
            if (!OWNER_NAMESPACES.TryGetValue(ownerType, out string ownerNamespace))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_OWNER_TYPE_UNKNOWN, ownerType));
            }
            return ownerNamespace;
        }

        /// <summary>The trimmed text of a field, or null when it is missing, unset or blank</summary>
        internal static string ReadText(Transaction transaction, string fieldName)
        {
            if (!transaction.HasField(fieldName) || !transaction.IsFieldSet(fieldName))
            {
                return null;
            }
            string text = transaction.GetValue<string>(fieldName);
            // Blank text is treated like a missing field, and kept text is trimmed.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Owner types are matched ignoring case, and "Variant" and "ProductVariant" both map to
        /// the same API object.
        /// </summary>
        private static readonly Dictionary<string, string> OWNER_NAMESPACES = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Product", "Product" },
            { "Variant", "ProductVariant" },
            { "ProductVariant", "ProductVariant" },
            { "Customer", "Customer" },
        };
    }
}
