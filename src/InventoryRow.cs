/*
 * Carries inventory quantity changes through a deferred bulk run and maps GraphQL userErrors back
 * to the rows of one request. InventoryRow pairs a source transaction with the values sent for it
 * and records the outcome that Apply, Fail or NotSend sets on it. InventoryRowErrors.Of sorts each
 * userError either under the row index found in its field path or into an unattributed list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;

namespace Pelrobex.Connectors.Shopify {
  
    
    internal sealed class InventoryRow {
        
        internal InventoryRow(Transaction record, string name, string reason, string referenceDocumentUri, JObject quantity) {
            Record = record;
            Name = name;
            Reason = reason;
            ReferenceDocumentUri = referenceDocumentUri;
            Quantity = quantity;
        }
        
        internal Transaction Record {
            get;
        }
        
        internal string Name {
            get;
        }
        
        internal string Reason {
            get;
        }
        
        internal string ReferenceDocumentUri {
            get;
        }
        
        internal JObject Quantity {
            get;
        }
        
        /// <summary>
        /// Holds the default InventoryRowOutcome until Apply, Fail or NotSend runs; each call
        /// overwrites the earlier outcome, and Apply leaves any earlier Message in place.
        /// </summary>
        internal InventoryRowOutcome Outcome {
            get;
            private set;
        }
        
        internal string Message {
            get;
            private set;
        }
        
        internal void Apply() {
            Outcome = InventoryRowOutcome.Applied
            ;
        }
        
        internal void Fail(string message) {
            Outcome = InventoryRowOutcome.Failed
            ;
            Message = message;
        }
        
        internal void NotSend(string message) {
            Outcome = InventoryRowOutcome.NotSent
            ;
            Message = message;
        }
    }
    
    internal sealed class InventoryRowErrors {
        
        private InventoryRowErrors() {
        }

        /// <summary>
        /// Keyed by row index within the request; each list keeps its errors in the order they
        /// arrived.
        /// </summary>
        internal Dictionary<int, List<string>> ByRow { get; } = new Dictionary<int, List<string>>();

        internal List<string> Unattributed { get; } = new List<string>();

        /// <summary>
        /// An error is attributed only when the third element of field parses as an index from 0 to
        /// rowCount-1; a missing, short or out-of-range path sends the message to Unattributed.
        /// Example: field ["input","quantities","1","quantityName"] with message "bad" and rowCount
        /// 3 adds "input-quantities-quantityName - bad" under row 1.
        /// </summary>
        internal static InventoryRowErrors Of(JArray userErrors, int rowCount) {
            InventoryRowErrors result= new InventoryRowErrors();
            foreach (JObject userError in userErrors.OfType<JObject>()) {
                JArray field= (userError["field"] as JArray);
                string message= ((string)userError["message"]);
                int index;
                if (((field != null) 
                            && ((field.Count > 2) 
                            && (int.TryParse(((string)field[2]), out index) 
                            && ((index >= 0) 
                            && (index < rowCount)))))) {
                    if (!result.ByRow.ContainsKey(index)) {
                        result.ByRow[index]= new List<string>();
                    }
                    // Leaves the index out of the joined path, so messages for different rows read
                    // alike; repeated errors for one row accumulate.
                    result.ByRow[index].Add((string.Join("-", field.Where((JToken _, int position) => (position != 2)).Select((JToken part) => ((string)part))) + (" - " + message)));
                    continue;
                }
                result.Unattributed.Add(message);
            }
            return result;
        }
    }
}
