// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// The audit controller (AuditProxy) and the connector-function interface.
using System.Collections.Generic;
using System.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.Log.Model;
using Pelrobex.Utils.DTO;

namespace Pelrobex.Connectors.Common
{
    // Keeps what a run inserted, updated and refused. Outcomes are kept per transaction (its Data node): a later
    // outcome for the same transaction replaces an earlier one (errors for it are gathered together), so a writer
    // that reports after the host's provisional success (deferred/bulk writers) has the last word.
    public class AuditProxy : ITransformAuditController
    {
        public class Entry
        {
            public string TransformId { get; internal set; }
            public Transaction Transaction { get; internal set; }
            public List<ErrorEntry> Errors { get; } = new List<ErrorEntry>();
            public override string ToString() =>
                (Transaction == null ? TransformId : Transaction.TransactionId) + (Errors.Count == 0 ? "" : ": " + string.Join("; ", Errors));
        }

        public List<Entry> Inserted { get; } = new List<Entry>();
        public List<Entry> Updated { get; } = new List<Entry>();
        public List<Entry> Errors { get; } = new List<Entry>();
        public List<string> Log { get; } = new List<string>();

        public void OnInsert(string transformId, Transaction transaction) => Record(Inserted, transformId, transaction, null);
        public void OnUpdate(string transformId, Transaction transaction) => Record(Updated, transformId, transaction, null);
        public void OnError(string transformId, List<ErrorEntry> errors, Transaction transaction) => Record(Errors, transformId, transaction, errors);
        public void WriteAuditLog(string transformId, ErrorEntry entry) => Log.Add(transformId + " " + entry);

        private void Record(List<Entry> list, string transformId, Transaction transaction, List<ErrorEntry> errors)
        {
            lock (this)
            {
                Entry entry = transaction == null ? null : list.FirstOrDefault(e => Same(e.Transaction, transaction));
                if (entry == null || list != Errors)
                {
                    if (transaction != null)
                        foreach (List<Entry> other in new[] { Inserted, Updated, Errors })
                            other.RemoveAll(e => Same(e.Transaction, transaction));
                    entry = new Entry { TransformId = transformId, Transaction = transaction };
                    list.Add(entry);
                }
                if (errors != null) entry.Errors.AddRange(errors.Where(e => e != null));
            }
        }

        private static bool Same(Transaction a, Transaction b) => a != null && b != null && ReferenceEquals(a.Data, b.Data);
    }
}

namespace Pelrobex.Connectors.Function
{
    public enum ConnectorFunctionInstancing { PerTransaction }

    // A connector's functions for transform mappings (their public methods are called by name).
    public interface IConnectorFunctions
    {
        ConnectorFunctionInstancing ConnectorFunctionInstancing { get; }
        void Initialise(SystemConnectorDTO system);
    }
}
