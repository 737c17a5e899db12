/*
 * Writes Shopify inventorySetQuantities mutations, either posting each committed batch directly or
 * holding its rows for a bulk run that Complete starts. WriteTransaction captures each
 * transaction's name, reason, reference document URI and compare flag into _batch. CommitWrite
 * then builds the request, turns compareQuantity into changeFromQuantity and decides how to send
 * it. In direct mode a batch whose records share request values goes out as one mutation;
 * otherwise it is split into runs of matching records, each posted with its own idempotency key,
 * and per-record failures are reported through the audit controller. _batch is emptied after every
 * commit, while _held keeps growing until Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Log.Model;
using Pelrobex.Resources;

namespace Pelrobex.Connectors.Shopify {
  
    
    internal class InventorySetQuantitiesWriter: GraphQLWriterV2, IDeferredOutputWriter {
        
        internal const string DATA_VARIABLE= "data";
        
        internal const string IDEMPOTENCY_KEY_VARIABLE= "idempotencyKey";
        
        private const string NAME= "name";
        
        private const string REASON= "reason";
        
        private const string REFERENCE_DOCUMENT_URI= "referenceDocumentUri";
        
        private const string IGNORE_COMPARE_QUANTITY= "ignoreCompareQuantity";
        
        private const string COMPARE_QUANTITY= "compareQuantity";
        
        private const string CHANGE_FROM_QUANTITY= "changeFromQuantity";
        
        private const string QUANTITIES= "quantities";
        
        /// <summary>
        /// Synthetic reply with no userErrors, returned when the records were held for bulk or when
        /// their failures were already reported one by one.
        /// </summary>
        private const string ACCEPTED= "{ \"data\": { \"inventorySetQuantities\": { \"userErrors\": [] } } }";
        
        private readonly BulkModeSwitch _bulkMode;
        
        private readonly int _maxBulkOperations;
        
        private readonly CancellationToken _cancellation;
        
        private readonly List<RecordValues> _batch= new List<RecordValues>();
        
        /// <summary>
        /// Rows kept for Complete in bulk mode; nothing in this class clears it, so Complete sends
        /// every row held since construction.
        /// </summary>
        private readonly List<InventoryRow> _held= new List<InventoryRow>();
        
        /// <summary>
        /// Overwritten by each WriteTransaction, so the last transaction written before a commit
        /// decides the mode for the whole batch.
        /// </summary>
        private bool _bulk;
        
        public InventorySetQuantitiesWriter(TransformDefinition tfmDefinition, BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation): 
                base(tfmDefinition) {
            _bulkMode = bulkMode;
            _maxBulkOperations = maxBulkOperations;
            _cancellation = cancellation;
        }
        
        /// <summary>
        /// Does nothing unless bulk commits held rows; StopAfterFailure follows the transform's
        /// STOP error action.
        /// </summary>
        public void Complete() {
            if ((_held.Count == 0)) {
                return;
            }
            BulkRunSettings settings = new BulkRunSettings {
                MaxOperations = _maxBulkOperations,
                    StopAfterFailure = (TfmDefinition.AuditDefinition.ErrorAction == eTransformErrorAction.STOP),
                    Progress = new BulkProgressLog(TfmDefinition, base.AuditController).Write
            };
            // The cast throws if the IO controller is not a ShopifyIOControllerAdapter.
            new InventoryBulkSetter(GraphQlMutation, new BulkOperationClient((ShopifyIOControllerAdapter)IoController), settings, new BulkRecordReporter(TfmDefinition, base.AuditController), _cancellation).Run(_held);
        }
        
        public void Abandon() {
        }
        
        protected override void WriteTransaction(Transaction output) {
            _bulk = _bulkMode.IsBulk(output);
            // Values are captured at write time so each record's fields are still at hand when the
            // batch commits.
            _batch.Add(RecordValues.Read(output, TfmDefinition));
            base.WriteTransaction(output);
        }
        
        protected override string CommitWrite(Transaction beingComitted) {
            try {
                JObject request= BuildRequest();
                JObject data= request["variables"][DATA_VARIABLE] as JObject;
                // Without a data variable there are no quantities to translate or split, so a
                // direct-mode request is posted unchanged.
                if (((data == null) 
                            && !_bulk)) {
                    return Post(request, beingComitted);
                }
                List<JObject> quantities= Quantities((data?[QUANTITIES])).ToList();
                // perRecord means quantities line up with batch records one to one, e.g. 3
                // transactions giving 3 quantity entries; otherwise the request-level values in
                // shared stand for every quantity.
                bool perRecord= (quantities.Count == _batch.Count);
                RecordValues shared= ((data == null) 
                            ? null
                            : RecordValues.Of(data));
                // ignoreCompareQuantity is only read here, through shared and
                // TranslateCompareQuantity, so it is removed before anything is sent.
                data?.Remove(IGNORE_COMPARE_QUANTITY);
                for (int i= 0; i < quantities.Count; i++) {
                    TranslateCompareQuantity(quantities[i], (perRecord ? _batch[i] : shared).IgnoreCompare);
                }
                if (_bulk) {
                    // Without a one-to-one match, the held rows carry a null quantity.
                    _held.AddRange(_batch.Select((RecordValues record, int i) => record.Row(perRecord ? quantities[i] : null)));
                    return ACCEPTED;
                }
                // Records whose quantity ended up without changeFromQuantity are failed up front
                // with a compare-required message and are not sent.
                List<int> withoutCompare= (perRecord ? Enumerable.Range(0, _batch.Count).Where((int i) => (quantities[i].Property(CHANGE_FROM_QUANTITY) == null)).ToList() : new List<int>());
                // The remaining indices are split into runs of consecutive records with equal
                // name, reason and URI, since those values are request-wide. Example: values A, A,
                // B, A give runs [0,1], [2], [3].
                List<List<int>> groups= (perRecord ? Runs(Enumerable.Range(0, _batch.Count).Except(withoutCompare).ToList()) : new List<List<int>>());
                if (((withoutCompare.Count == 0) 
                            && (groups.Count <= 1))) {
                    // With nothing failed up front and a single run, every record is in that run,
                    // so record 0's values stand for the whole request.
                    if ((groups.Count == 1)) {
                        _batch[0].ApplyTo(data);
                    }
                    return Post(request, beingComitted);
                }
                List<KeyValuePair<Transaction, string>> failures= withoutCompare.Select((int i) => new KeyValuePair<Transaction, string>(_batch[i].Record, ShopifyRsrc.INVENTORY_COMPARE_REQUIRED)).ToList();
                foreach (List<int> group in groups) {
                    // Each run posts a clone of the full request with its own values and only its
                    // own quantities.
                    JObject groupRequest= ((JObject)request.DeepClone());
                    JObject groupData= ((JObject)groupRequest["variables"][DATA_VARIABLE]);
                    _batch[group[0]].ApplyTo(groupData);
                    groupData[QUANTITIES]= new JArray(group.Select((int i) => quantities[i]));
                    // The reply's errors are mapped back to this run's records in run order, which
                    // matches the order of its quantities.
                    failures.AddRange(Rejections(JObject.Parse(Post(groupRequest, beingComitted)), group.Select((int i) => _batch[i].Record).ToList()));
                }
                // Sorted back into batch order so audit entries follow the order the transactions
                // were written.
                Report(failures.OrderBy((KeyValuePair<Transaction, string> failure) => _batch.FindIndex((RecordValues record) => (record.Record == failure.Key))).ToList(), beingComitted);
                return ACCEPTED;
            }
            finally {
                // Runs even when posting or reporting throws, so a failed commit does not carry
                // records into the next batch.
                _batch.Clear();
            }
        }
        
        private string Post(JObject request, Transaction beingComitted) {
            // A new key on every post, so each run of a split batch gets its own key rather than
            // sharing one.
            request["variables"][IDEMPOTENCY_KEY_VARIABLE]= Guid.NewGuid().ToString();
            return IoController.WriteDataSet(request.ToString(), beingComitted);
        }
        
        /// <summary>
        /// With ignoreCompare, changeFromQuantity is set to an explicit null; otherwise a non-null
        /// compareQuantity is moved across, and a missing or null one leaves changeFromQuantity
        /// absent, which direct mode fails as compare-required when quantities match records.
        /// </summary>
        private static void TranslateCompareQuantity(JObject quantity, bool ignoreCompare) {
            JToken compareQuantity= quantity[COMPARE_QUANTITY];
            quantity.Remove(COMPARE_QUANTITY);
            if (ignoreCompare) {
                quantity[CHANGE_FROM_QUANTITY]= JValue.CreateNull();
            }
            else {
                if (((compareQuantity != null) 
                            && (compareQuantity.Type != JTokenType.Null))) {
                    quantity[CHANGE_FROM_QUANTITY]= compareQuantity;
                }
            }
        }
        
        /// <summary>
        /// A new run starts whenever a record differs from the first record of the current run.
        /// </summary>
        private List<List<int>> Runs(List<int> indices) {
            List<List<int>> runs= new List<List<int>>();
            foreach (int index in indices) {
                if (((runs.Count == 0) 
                            || !_batch[runs[(runs.Count - 1)][0]].SameRequest(_batch[index]))) {
                    runs.Add(new List<int>());
                }
                runs[(runs.Count - 1)].Add(index);
            }
            return runs;
        }
        
        /// <summary>
        /// Top-level errors fail every record in the run with the joined messages. Once any
        /// userError exists, every record gets an entry: its own attributed messages, else the
        /// unattributed ones, else a generic request error.
        /// </summary>
        private static IEnumerable<KeyValuePair<Transaction, string>> Rejections(JObject reply, List<Transaction> records) {
            JArray errors= (reply["errors"] as JArray);
            if ((errors != null)) {
                string message= string.Join("; ", errors.Select((JToken error) => ((string)error["message"])));
                return records.Select((Transaction record) => new KeyValuePair<Transaction, string>(record, message));
            }
            JArray userErrors= (reply.SelectToken("data.inventorySetQuantities.userErrors") as JArray);
            if (((userErrors == null) 
                        || (userErrors.Count == 0))) {
                return Enumerable.Empty<KeyValuePair<Transaction, string>>();
            }
            InventoryRowErrors rowErrors= InventoryRowErrors.Of(userErrors, records.Count);
            List<string> others= ((rowErrors.Unattributed.Count <= 0) 
                        ? new List<string>() { ShopifyRsrc.GRAPH_QL_REQUEST_ERR }
                        : rowErrors.Unattributed);
            return records.Select((Transaction record, int index) => new KeyValuePair<Transaction, string>(record, string.Join("; ", (rowErrors.ByRow.TryGetValue(index, out List<string> messages) ? messages : others))));
        }
        
        /// <summary>
        /// Failures of other transactions are logged against them, or thrown at once under the STOP
        /// action; the committing transaction's failure, matched by its Data, is thrown only after
        /// the others have been handled.
        /// </summary>
        private void Report(List<KeyValuePair<Transaction, string>> failures, Transaction committing) {
            ShopifyGraphQLException committingFailure= null;
            foreach (KeyValuePair<Transaction, string> failure in failures) {
                ShopifyGraphQLException exception= new ShopifyGraphQLException(failure.Value);
                if (((committing != null) 
                            && (failure.Key.Data == committing.Data))) {
                    committingFailure= exception;
                    continue;
                }
                if ((TfmDefinition.AuditDefinition.ErrorAction == eTransformErrorAction.STOP)) {
                    throw exception;
                }
                base.AuditController.OnError(TfmDefinition.TransformId, new List<ErrorEntry>() {
                            new ErrorEntry {
                                ErrorReason= exception.Message,
                                    ResultCode= exception.GetType().Name
                            }
                        }, failure.Key);
            }
            if ((committingFailure != null)) {
                throw committingFailure;
            }
        }
        
        /// <summary>
        /// Accepts an array of quantity objects or a single object; array items that are not
        /// objects are skipped and any other token gives an empty sequence.
        /// </summary>
        private static IEnumerable<JObject> Quantities(JToken quantities) {
            JArray list= (quantities as JArray);
            if ((list != null)) {
                return list.OfType<JObject>();
            }
            JObject single= (quantities as JObject);
            return ((single == null) 
                        ? Enumerable.Empty<JObject>()
                        : new JObject[] {
                                single});
        }
        
        /// <summary>
        /// Null, blank or unparseable text counts as false; surrounding whitespace is ignored, so "
        /// True " is true.
        /// </summary>
        private static bool IsTrue(string value) {
            bool result;
            return (bool.TryParse(value?.Trim(), out result) && result);
        }
        
        /// <summary>
        /// Request-level values for one record, read from a transaction's fields or, with no
        /// record, from the request's data.
        /// </summary>
        private sealed class RecordValues {
            
            private RecordValues(Transaction record, string name, string reason, string referenceDocumentUri, bool ignoreCompare) {
                Record = record;
                Name = name;
                Reason = reason;
                // Blank URIs become null, so they compare equal in SameRequest and are removed by
                // ApplyTo.
                ReferenceDocumentUri = (string.IsNullOrWhiteSpace(referenceDocumentUri) ? null : referenceDocumentUri.Trim());
                IgnoreCompare = ignoreCompare;
            }
            
            internal Transaction Record {
                get;
            }
            
            internal bool IgnoreCompare {
                get;
            }
            
            private string Name {
                get;
            }
            
            private string Reason {
                get;
            }
            
            private string ReferenceDocumentUri {
                get;
            }
            
            internal static RecordValues Read(Transaction record, TransformDefinition tfmDef) {
                return new RecordValues(record, RecordFieldValue.Read(record, tfmDef, NAME), RecordFieldValue.Read(record, tfmDef, REASON), RecordFieldValue.Read(record, tfmDef, "reference_document_uri"), IsTrue(RecordFieldValue.Read(record, tfmDef, "ignore_compare_quantity")));
            }
            
            internal static RecordValues Of(JObject data) {
                return new RecordValues(null, ((string)data[NAME]), ((string)data[REASON]), ((string)data[REFERENCE_DOCUMENT_URI]), InventorySetQuantitiesWriter.IsTrue(((string)data[IGNORE_COMPARE_QUANTITY])));
            }
            
            /// <summary>
            /// Ordinal string comparison; two nulls match.
            /// </summary>
            internal bool SameRequest(RecordValues other) {
                return ((Name == other.Name) 
                            && ((Reason == other.Reason) 
                            && (ReferenceDocumentUri == other.ReferenceDocumentUri)));
            }
            
            internal void ApplyTo(JObject data) {
                Set(data, NAME, Name);
                Set(data, REASON, Reason);
                Set(data, REFERENCE_DOCUMENT_URI, ReferenceDocumentUri);
            }
            
            internal InventoryRow Row(JObject quantity) {
                return new InventoryRow(Record, Name, Reason, ReferenceDocumentUri, quantity);
            }
            
            /// <summary>
            /// A null value removes the property, so the request does not keep a value the record
            /// lacks.
            /// </summary>
            private static void Set(JObject data, string property, string value) {
                if ((value == null)) {
                    data.Remove(property);
                    return;
                }
                data[property]= value;
            }
        }
    }
}
