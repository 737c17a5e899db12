/*
 * Writes the company locations assigned to Shopify catalogs through the catalogContextUpdate
 * GraphQL mutation. InitClass must run first, because it sets the transform definition, chunk
 * size, sync flag and both mutation texts. For each transaction, WriteRecord either holds the
 * record for bulk handling or stores its catalog id and desired location ids. If the catalog id is
 * blank, WriteRecord looks it up by title. Commit then reads the locations the catalog already has
 * and computes which to add and, in Sync mode only, which to remove; SendContexts sends these in
 * chunks, waits and resends ids refused as locked, and Commit throws one exception with every
 * failure. Held records are collected on Commit and passed together to CatalogBulkSetter on
 * Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Other;
using Pelrobex.Utils;
using Pelrobex.Utils.FileSystem.Model;
using Pelrobex.Utils.FileSystem.Windows;
using Pelrobex.Utils.Model;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.Windows.Implementation;

namespace Pelrobex.Connectors.Shopify
{
    internal class CatalogUpdateWriter : IOutputWriter, IHierarchichalDataIterator, IDeferredOutputWriter
    {
        /// <summary>
        /// With no bulk switch every record takes the direct path, the bulk limit is 1 and nothing
        /// can cancel the lock waits.
        /// </summary>
        public CatalogUpdateWriter() : this(null, 1, CancellationToken.None) { }

        public CatalogUpdateWriter(BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation)
        {
            // A null switch means WriteRecord never holds a record for bulk handling.
            _bulkMode = bulkMode;
            _maxBulkOperations = maxBulkOperations;
            _cancellation = cancellation;
        }

        /// <summary>
        /// Initializes the writer.
        /// </summary>
        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _ioController = ioController;
            _transactionExportSequence = transactionExportSequence;
            _wrcRecordCache = wrcRecordCache;
            _auditController = auditController;
            // Falls back to 250 when the option is missing, not an integer or not positive.
            _chunkSize = ReadChunkSize();
            // Only Sync removes locations that the record does not list; any other operation only
            // adds.
            _isSync = _tfmDef.Options.GetProperty<eERPUpdateOperation>(GlobalResources.SYS_CONNECT_UPDATE_OP_OPT) == eERPUpdateOperation.Sync;
            // Both mutation texts come from the embedded import definitions and are read once
            // here.
            _addMutation = CreateTransform(ADD_IMPORT_ID).Options.GetProperty<string>("gqlmutation");
            _removeMutation = CreateTransform(REMOVE_IMPORT_ID).Options.GetProperty<string>("gqlmutation");
        }

        /// <summary>
        /// Gets called at the beginning of a new transaction.
        /// </summary>
        public void BeginTransaction()
        {
            // Clearing the held record stops a bulk record from an earlier transaction from being
            // held again by this transaction's Commit.
            _holding = null;
        }

        /// <summary>
        /// Gets called when the complete transaction has been written.
        /// </summary>
        /// <param name="beingComitted">The transaction being committed.</param>
        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            // A held bulk record is only queued here; no mutation is sent for it until Complete.
            if (_holding != null)
            {
                _held.Add(_holding);
                return;
            }
            // _catalogId holds the value from the latest record that took the direct path, so
            // nothing is sent while it is still blank.
            if (string.IsNullOrWhiteSpace(_catalogId)) return;

            HashSet<string> existing = GetExistingCompanyLocations(_catalogId);
            HashSet<string> desired = new HashSet<string>(_desiredLocationIds);
            // Example: desired [A, B, C] and existing {B, D} give toAdd [A, C] in record order,
            // and toRemove [D] in Sync mode or an empty list otherwise.
            List<string> toAdd = _desiredLocationIds.Where(id => !existing.Contains(id)).ToList();
            List<string> toRemove = _isSync ? existing.Where(id => !desired.Contains(id)).ToList() : new List<string>();

            // Adds run before removes, and failures from both steps are gathered, so a failed add
            // does not stop the removals.
            List<string> failures = SendContexts(_addMutation, ADD_CONTEXTS, toAdd, ADD_STEP);
            failures.AddRange(SendContexts(_removeMutation, REMOVE_CONTEXTS, toRemove, REMOVE_STEP));

            if (failures.Count > 0)
            {
                throw new ShopifyGraphQLException(string.Join(Environment.NewLine, failures));
            }
        }

        /// <summary>
        /// Gets called when the complete stream has been written.
        /// </summary>
        public void Complete()
        {
            // Nothing was held for bulk handling, so there is nothing to send.
            if (_held.Count == 0) return;

            // Failures stop the bulk run only when the audit error action is Stop.
            BulkRunSettings settings = new BulkRunSettings
            {
                MaxOperations = _maxBulkOperations,
                StopAfterFailure = _tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.Stop,
                Progress = new BulkProgressLog(_tfmDef, _auditController).Write
            };

            // The bulk setter gets the existing-locations read and a title-to-id lookup as
            // delegates so it can resolve each held record itself; the cast requires the IO
            // controller to be a ShopifyIOControllerAdapter.
            new CatalogBulkSetter(
                    _isSync,
                    _chunkSize,
                    GetExistingCompanyLocations,
                    name => GetCatalog(name).GetValue<string>(CATALOG_FIELD),
                    new BulkOperationClient((ShopifyIOControllerAdapter)_ioController),
                    settings,
                    new BulkRecordReporter(_tfmDef, _auditController),
                    _cancellation)
                .Run(_held);
        }

        /// <summary>
        /// Gets called if the transaction is abandoned, e.g. on error.
        /// </summary>
        public void Abandon() { }

        public void WriteCachedRecords() { }

        private readonly List<HeldCatalog> _held = new List<HeldCatalog>();

        public void WriteRecord(Transaction output)
        {
            // Held records keep the catalog id and name as read, possibly null, so title lookup is
            // left to the bulk setter.
            if (_bulkMode != null && _bulkMode.IsBulk(output))
            {
                _holding = new HeldCatalog(
                    output,
                    ReadValue(output, CATALOG_FIELD),
                    ReadValue(output, CATALOG_NAME_FIELD),
                    ParseLocationIds(output));
                return;
            }

            string catalogId = ReadValue(output, CATALOG_FIELD);
            // A blank id is resolved from CatalogName through the GetPriceListID query, and a
            // title with no match throws CATALOG_NOT_FOUND.
            if (string.IsNullOrWhiteSpace(catalogId))
            {
                string catalogTitle = ReadValue(output, CATALOG_NAME_FIELD);
                _pricelistTransaction = GetCatalog(catalogTitle);
                catalogId = _pricelistTransaction.GetValue<string>(CATALOG_FIELD);
                if (string.IsNullOrWhiteSpace(catalogId))
                {
                    throw new ShopifyException(string.Format(ShopifyRsrc.CATALOG_NOT_FOUND, catalogTitle));
                }
                // The resolved id is written back so later steps reading this transaction see it.
                output.SetFieldValue(CATALOG_FIELD, catalogId, true);
            }
            _catalogId = catalogId.Trim();
            // A record without CompanyLocationIDs gives an empty list, which in Sync mode removes
            // every existing location from the catalog.
            _desiredLocationIds = ParseLocationIds(output);
        }

        private static string ReadValue(Transaction transaction, string fieldName)
        {
            // Absent or unset fields give null; set values are trimmed.
            return transaction.HasField(fieldName) && transaction.IsFieldSet(fieldName)
                ? transaction.GetValue<string>(fieldName)?.Trim()
                : null;
        }

        /// <summary>
        /// The writer takes one transaction per WriteRecord call and does no iteration of its own,
        /// so these members report zero records and do nothing.
        /// </summary>
        public int RecordCount { get { return 0; } }
        public void MoveChild(string transactionId) { }
        public void MoveNextRecord() { }
        public void MoveParent() { }

        // Sends one mutation per chunk. Ids refused because the catalog is locked are resent after a
        // pause that grows with each attempt. Ids rejected for another reason, and all remaining ids of
        // a chunk whose request fails, are brought back with their reason for reporting.
        private List<string> SendContexts(string mutation, string contextsArgument, List<string> locationIds, string updateType)
        {
            // Keyed by message, so all ids that failed for the same reason produce one report
            // line.
            Dictionary<string, List<string>> failed = new Dictionary<string, List<string>>();
            foreach (string[] chunk in ListChunk.Chunk(locationIds, _chunkSize))
            {
                List<string> remaining = chunk.ToList();
                // Counts the lock waits for this chunk and indexes LOCKED_DELAYS; it starts again
                // at zero for every chunk.
                int lockedDelay = 0;
                // Each pass either shrinks the list, empties it or uses one of the five waits, so
                // the loop ends.
                while (remaining.Count > 0)
                {
                    try
                    {
                        // After five waits, or once cancellation is requested, lock errors are
                        // handled like any other rejection on the next send.
                        bool mayResendLocked = lockedDelay < LOCKED_DELAYS.Length && !_cancellation.IsCancellationRequested;
                        remaining = SendOnce(mutation, contextsArgument, remaining, failed, mayResendLocked, out bool locked);
                        if (locked && remaining.Count > 0)
                        {
                            // The wait comes after the send, so with delays of 10, 30, 60, 120 and
                            // 240 seconds a chunk waits at most 460 seconds in all.
                            WaitOutLock(LOCKED_DELAYS[lockedDelay++], _cancellation);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Network, parse and top-level GraphQL errors fail every id still waiting
                        // in this chunk with that message, and the next chunk is still sent.
                        Fail(failed, ex.Message, remaining);
                        remaining = new List<string>();
                    }
                }
            }
            // Each line names the step, the comma-joined ids, the catalog id and the shared
            // message.
            return failed
                .Select(failure => string.Format(ShopifyRsrc.CATALOG_UPDATE_ERROR, updateType, string.Join(", ", failure.Value), _catalogId, Environment.NewLine, failure.Key))
                .ToList();
        }

        // Sends the mutation once for the listed location ids and returns the ids to resend. A failure
        // without per location information fails all listed ids with all messages and returns nothing to
        // resend. Ids that failed for another reason leave the list with their messages. When
        // mayResendLocked is true, locked ids stay in the list for resending instead.
        private List<string> SendOnce(string mutation, string contextsArgument, List<string> locationIds, Dictionary<string, List<string>> failed, bool mayResendLocked, out bool locked)
        {
            locked = false;
            // The ids go under contextsArgument.companyLocationIds, so user error field paths
            // carry that name and an index, which RejectedLocation reads back.
            JObject changes = new JObject
            {
                new JProperty("query", mutation),
                new JProperty("variables", new JObject
                {
                    new JProperty("catalogId", _catalogId),
                    new JProperty(contextsArgument, new JObject { new JProperty(LOCATION_IDS_INPUT, new JArray(locationIds)) })
                })
            };

            JObject responseBody = JObject.Parse(PostGraphQL(changes.ToString(Newtonsoft.Json.Formatting.None)));
            // Top-level errors throw, so SendContexts fails every id still listed for the chunk.
            if (responseBody["errors"] is JArray errors && errors.Count > 0)
            {
                throw new ShopifyGraphQLException(string.Join("; ", errors.Select(error => (string)error["message"])));
            }

            // A reply without a data.catalogContextUpdate object also counts as a failure of the
            // whole request.
            if (!((responseBody["data"] as JObject)?[CONTEXT_MUTATION] is JObject response))
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.METAFIELD_NO_REPLY, CONTEXT_MUTATION));
            }

            // No user errors means the mutation accepted every listed id.
            if (!(response["userErrors"] is JArray userErrors) || userErrors.Count == 0)
            {
                return new List<string>();
            }

            // rejected gathers the messages per location id; settled holds ids already assigned
            // during an add.
            Dictionary<string, List<string>> rejected = new Dictionary<string, List<string>>();
            HashSet<string> settled = new HashSet<string>();
            foreach (JToken userError in userErrors)
            {
                if (mayResendLocked && IsLocked(userError))
                {
                    locked = true;
                    continue;
                }

                // A row that names no location of this chunk fails the whole chunk with all messages.
                string locationId = RejectedLocation(userError, locationIds);
                if (locationId == null)
                {
                    Fail(failed, string.Join("; ", userErrors.Select(error => (string)error["message"])), locationIds);
                    return new List<string>();
                }

                // An id that is already assigned to the catalog counts as added.
                if (contextsArgument == ADD_CONTEXTS && (string)userError["code"] == ALREADY_ASSIGNED_CODE)
                {
                    settled.Add(locationId);
                    continue;
                }

                if (!rejected.TryGetValue(locationId, out List<string> messages))
                {
                    rejected.Add(locationId, messages = new List<string>());
                }
                messages.Add((string)userError["message"]);
            }

            foreach (KeyValuePair<string, List<string>> failure in rejected)
            {
                Fail(failed, string.Join("; ", failure.Value), new[] { failure.Key });
            }

            // Ids with no error of their own are returned too and sent again. Example: [A, B, C,
            // D] with A rejected, B already assigned and C locked returns [C, D] and sets locked.
            return locationIds.Where(id => !rejected.ContainsKey(id) && !settled.Contains(id)).ToList();
        }

        // Catalogs in use refuse changes to company locations until they are free again.
        internal static bool IsLocked(JToken userError) => (string)userError["code"] == LOCKED_CODE;

        // Finds the location a user error refers to: by the index in its field path, else by an id
        // that occurs in its message and is not followed by a further digit.
        internal static string RejectedLocation(JToken userError, List<string> locationIds)
        {
            // Example: a field path of ["contextsToAdd", "companyLocationIds", "2"] picks the
            // third listed id when at least three are listed.
            if (userError["field"] is JArray path)
            {
                List<string> parts = path.Select(part => (string)part).ToList();
                int at = parts.IndexOf(LOCATION_IDS_INPUT);
                if (at >= 0 && at + 1 < parts.Count && int.TryParse(parts[at + 1], out int index) && index >= 0 && index < locationIds.Count)
                {
                    return locationIds[index];
                }
            }

            // A missing message is matched as empty text, so no id is found in it.
            string message = (string)userError["message"] ?? string.Empty;

            // The lookahead stops an id ending in 12 from matching a message that names the id
            // ending in 123, so the longer id is found instead.
            return locationIds.FirstOrDefault(id => Regex.IsMatch(message, Regex.Escape(id) + "(?!\\d)"));
        }

        /// <summary>
        /// Five waits, used in order once per locked reply of a chunk.
        /// </summary>
        internal static readonly TimeSpan[] LOCKED_DELAYS =
        {
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(240)
        };

        /// <summary>
        /// Returns early when the token is cancelled; it is a static field, so all writers share
        /// it.
        /// </summary>
        internal static Action<TimeSpan, CancellationToken> WaitOutLock = (delay, cancellation) =>
            cancellation.WaitHandle.WaitOne(delay);

        private static void Fail(Dictionary<string, List<string>> failed, string message, IEnumerable<string> locationIds)
        {
            // Dictionary keys cannot be null, so a missing message is stored under the empty
            // string.
            message = message ?? string.Empty;
            if (!failed.TryGetValue(message, out List<string> locations))
            {
                failed.Add(message, locations = new List<string>());
            }
            locations.AddRange(locationIds);
        }

        /// <summary>
        /// The cast requires the IO controller to be a ShopifyIOControllerAdapter.
        /// </summary>
        protected virtual string PostGraphQL(string body) => ((ShopifyIOControllerAdapter)_ioController).PostGraphQL(body);

        /// <summary>
        /// Reads the company location ids already assigned to the catalog.
        /// </summary>
        protected virtual HashSet<string> GetExistingCompanyLocations(string catalogId)
        {
            TransformDefinition tfmDef = CreateTransform(EXISTING_LOCATIONS_IMPORT_ID);
            TransformRecordDefinition tfmRecDef = tfmDef.TopRecordDefinition;
            string[] fieldIds = tfmRecDef.FieldIds().ToArray();
            // Position of the CompanyLocationId column in the value array filled for each row.
            int idIndex = Array.IndexOf(fieldIds, "CompanyLocationId");

            IBaseReader jsonReader = CreateExistingLocationsReader(catalogId, tfmDef);
            HashSet<string> existing = new HashSet<string>();
            try
            {
                bool anyRead;
                // Each MoveNextSource pass reads a further source, and the loop stops at the first
                // pass that yields no row.
                do
                {
                    anyRead = false;
                    jsonReader.MoveNextSource();
                    while (jsonReader.Read())
                    {
                        anyRead = true;
                        object[] values = new object[fieldIds.Length];
                        jsonReader.GetValues(tfmRecDef, fieldIds, values);
                        string id = values[idIndex]?.ToString();
                        // Blank ids are skipped, and the set drops duplicates across passes.
                        if (string.IsNullOrEmpty(id)) { continue; }
                        existing.Add(id);
                    }
                } while (anyRead);

                return existing;
            }
            catch (Exception ex)
            {
                // Any read failure is rethrown naming the import, with the original exception kept
                // as the inner exception.
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.GRAPH_QL_EXCEPTION, EXISTING_LOCATIONS_IMPORT_ID, ex.Message), ex);
            }
        }

        private IBaseReader CreateExistingLocationsReader(string catalogId, TransformDefinition tfmDef)
        {
            GraphQLReaderOptions readerOptions = new GraphQLReaderOptions
            {
                GraphQuery = tfmDef.Options.GetProperty<string>("gqlmutation"),
                PagingPath = tfmDef.Options.GetProperty<string>("gqlpageinfopath"),
                Parameters = new Dictionary<string, string> { { "catalogId", catalogId } }
            };

            GraphQLIOController ctrl = (_ioController as ShopifyIOControllerAdapter).CreateGraphQLController(tfmDef, readerOptions);
            return new JSONReader(tfmDef, ctrl, false, string.Empty);
        }

        private List<string> ParseLocationIds(Transaction output)
        {
            List<string> ids = new List<string>();
            // An absent, unset or empty field gives an empty list.
            if (!output.HasField(LOCATIONS_FIELD) || !output.IsFieldSet(LOCATIONS_FIELD)) return ids;

            string raw = output.GetValue<string>(LOCATIONS_FIELD);
            if (string.IsNullOrEmpty(raw)) return ids;

            HashSet<string> unique = new HashSet<string>();
            // Values are separated by pipes. Example: "12| 12 |34" gives two ids, in order of
            // first appearance.
            foreach (string part in raw.Split('|'))
            {
                string id = part?.Trim();
                if (string.IsNullOrEmpty(id)) continue;

                // Accept either a bare numeric CompanyLocation id or a full gid.
                string gid = id.StartsWith("gid://shopify/")
                    ? id
                    : ShopifyId.ConverttoGqlId(id, COMPANY_LOCATION_NAMESPACE).ToString();

                if (unique.Add(gid)) ids.Add(gid);
            }

            return ids;
        }

        private int ReadChunkSize()
        {
            string raw = _tfmDef.Options.GetProperty<string>(CHUNK_SIZE_OPT);
            // Example: "abc", "0" or "-5" give 250, and "100" gives 100.
            return !string.IsNullOrEmpty(raw) && int.TryParse(raw, out int size) && size > 0
                ? size
                : DEFAULT_CHUNK_SIZE;
        }

        private Transaction GetCatalog(string catalogTitle)
        {
            // Backslashes are escaped before quotes so the backslashes added for quotes are not
            // doubled. Example: the title Spring "B2B" becomes title:"Spring \"B2B\"".
            string escapedTitle = (catalogTitle ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
            string catalogTitleFilter = "title:\"" + escapedTitle + "\"";
            TransformDefinition pricelistRetrieval = CreateTransform("GetPriceListID");
            ConfigurationServices configurationServices = new ConfigurationServices(new FileSystem(), new WindowsConfigurationProvider());
            // A single transaction carries the title filter through a full GraphQL writer cycle;
            // callers read CatalogId from this same transaction once Commit returns.
            Transaction pricelistTransaction = new TransactionFactory(pricelistRetrieval, configurationServices).CreateNewTransaction(pricelistRetrieval.TopRecordDefinition, true);
            pricelistTransaction.SetFieldValue("CatalogTitle", catalogTitleFilter, true);
            GraphQLWriterV2 catalogIdWriter = CreateGraphQLWriter(pricelistRetrieval);
            catalogIdWriter.MoveNextRecord();
            catalogIdWriter.WriteRecord(pricelistTransaction);
            catalogIdWriter.Commit(pricelistTransaction, configurationServices);
            return pricelistTransaction;
        }

        private TransformDefinition CreateTransform(string importId)
        {
            JobDefinition.JobDefinition jd = new JobDefinition.JobDefinition
            {
                JobId = importId
            };

            TransformDefinition tfmDef = jd.CreateTransform(null, new CustomConnectorTransformSetup());
            // Import definitions are loaded from the GraphQLPushMeta.xml resource embedded in the
            // assembly that holds PaymentReader, and the entry is chosen by import id.
            MetaDataDocument importDefinitions = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly)); //NOTE: PaymentReader happened to be in the same assembly...
            SystemImport systemImport = importDefinitions[importId];
            tfmDef.TransposeSystemImport(systemImport, (JobDefinition.TranspositionOptions)255);
            // Marked as output so the definition is treated as a write transform.
            tfmDef.TransformType = TransformTypes.Output;
            return tfmDef;
        }

        private GraphQLWriterV2 CreateGraphQLWriter(TransformDefinition tfmDef)
        {
            GraphQLWriterV2 strategy = new GraphQLWriterV2(tfmDef);
            // The helper writer shares this writer's IO controller, export sequence, record cache
            // and audit controller.
            strategy.InitClass(tfmDef, _ioController, _transactionExportSequence, _wrcRecordCache, _auditController);
            return strategy;
        }

        private const string RECORD_ID = "CatalogUpdate";

        private const string ADD_IMPORT_ID = "CatalogUpdate";

        private const string REMOVE_IMPORT_ID = "CatalogContextRemove";

        private const string EXISTING_LOCATIONS_IMPORT_ID = "GetCatalogCompanyLocations";

        internal const string CATALOG_FIELD = "CatalogId";

        private const string CATALOG_NAME_FIELD = "CatalogName";

        private const string LOCATIONS_FIELD = "CompanyLocationIDs";

        private const string COMPANY_LOCATION_NAMESPACE = "CompanyLocation";

        private const string CHUNK_SIZE_OPT = "companylocationchunksize";

        /// <summary>
        /// Used when the chunk size option is missing or invalid.
        /// </summary>
        private const int DEFAULT_CHUNK_SIZE = 250;

        private const string CONTEXT_MUTATION = "catalogContextUpdate";

        internal const string ADD_CONTEXTS = "contextsToAdd";

        internal const string REMOVE_CONTEXTS = "contextsToRemove";

        internal const string LOCATION_IDS_INPUT = "companyLocationIds";

        /// <summary>
        /// During an add, this code marks the id as already done rather than as failed.
        /// </summary>
        internal const string ALREADY_ASSIGNED_CODE = "CONTEXT_ALREADY_ASSIGNED_TO_CATALOG";

        /// <summary>
        /// Only this code leads to a wait and a resend of the refused ids.
        /// </summary>
        internal const string LOCKED_CODE = "CATALOG_CONTEXT_LOCKED";

        internal const string ADD_STEP = "add";

        internal const string REMOVE_STEP = "remove";

        private readonly BulkModeSwitch _bulkMode;
        private readonly int _maxBulkOperations;
        private readonly CancellationToken _cancellation;
        /// <summary>
        /// Set by WriteRecord for a bulk record, moved to _held by Commit and cleared by
        /// BeginTransaction.
        /// </summary>
        private HeldCatalog _holding;

        private TransformDefinition _tfmDef;
        private IOControllerAdapter _ioController;
        private List<string> _transactionExportSequence;
        private WriteRecordCache _wrcRecordCache;
        private ITransformAuditController _auditController;
        private int _chunkSize;
        private bool _isSync;
        private Transaction _pricelistTransaction;
        private string _addMutation;
        private string _removeMutation;
        /// <summary>
        /// Set by the latest record that took the direct path, and read by Commit, SendOnce and the
        /// failure report.
        /// </summary>
        private string _catalogId;
        /// <summary>
        /// Starts empty, so Commit has a list to compare even before any record sets it.
        /// </summary>
        private List<string> _desiredLocationIds = new List<string>();
    }
}
