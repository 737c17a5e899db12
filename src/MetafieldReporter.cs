/*
 * Turns metafield writes that carry an Error into one exception per record, grouping them by the
 * Transaction stored as each write's Owner and joining the described failures with line breaks. A
 * failure that belongs to the record being committed is held back and thrown only after every
 * other record has been handled. Any other record either stops the run or goes to the audit
 * controller, depending on the transform's error action.
 */
using System;
using System.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.Log.Model;

namespace Pelrobex.Connectors.Shopify {
  /// <summary>
  /// Reports metafield writes that were rejected, against the record that
  /// supplied the metafield, and lets the transform's error action decide.
  /// </summary>
  internal sealed class MetafieldReporter {
    private readonly JobDefinition.TransformDefinition _tfmDef;
    private readonly ITransformAuditController _auditController;
    private readonly Func<MetafieldWrite, string> _describeFailure;

    public MetafieldReporter(JobDefinition.TransformDefinition tfmDef, ITransformAuditController auditController, Func<MetafieldWrite, string> describeFailure) {
      _tfmDef = tfmDef;
      _auditController = auditController;
      _describeFailure = describeFailure;
    }

    public void Report(System.Collections.Generic.IEnumerable<MetafieldWrite> writes, Transaction committing) {
      Exception committingFailure = null;
      // Records whose Data compare equal with == fall into one group, so each record is reported
      // once however many of its metafields failed.
      foreach (var failure in writes.Where(write => write.Error != null).GroupBy(write => (Transaction)write.Owner, RecordComparer.Instance)) {
        var ex = new ShopifyGraphQLException(string.Join(Environment.NewLine, failure.Select(_describeFailure)));
        if (committing != null && failure.Key.Data == committing.Data) {
          committingFailure = ex;
        } else if (_tfmDef.AuditDefinition.ErrorAction == Resources.eTransformErrorAction.Fail) {
          // This throws at once, so groups after this one in the loop are not reported.
          throw ex;
        } else {
          _auditController.OnError(_tfmDef.TransformId, new System.Collections.Generic.List<ErrorEntry> { new ErrorEntry {
            ErrorReason = ex.Message,
            ResultCode = ex.GetType().Name
          }}, failure.Key);
        }
      }
      if (committingFailure != null) {
        throw committingFailure;
      }
    }

    private sealed class RecordComparer : System.Collections.Generic.IEqualityComparer<Transaction> {
      /// <summary>
      /// The comparer treats a null record as a record with null Data, and gives null Data the hash
      /// code 0.
      /// </summary>
      public static readonly RecordComparer Instance = new RecordComparer();
      public bool Equals(Transaction x, Transaction y) { return (x == null ? null : x.Data) == (y == null ? null : y.Data); }
      public int GetHashCode(Transaction obj) { return obj.Data == null ? 0 : obj.Data.GetHashCode(); }
    }
  }
}
