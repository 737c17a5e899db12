/*
 * Reads the metafields a record supplies, either from ten numbered slot paths (Read) or from a
 * view with one row per metafield (ReadRows). Both give MetafieldSlot values, with namespace
 * "custom" when none is given and a null value, meaning delete, when the value is blank. Send
 * wraps each slot in a MetafieldWrite whose Owner is the record and queues it on a batcher that
 * does not read ids back. Report passes on the writes whose requests have finished, Complete sends
 * what is left and reports it, and Abandon only waits for requests in flight.
 */
using System;
using System.Collections.Generic;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;

namespace Pelrobex.Connectors.Shopify {
  /// <summary>
  /// The metafields that a view can carry, either as ten numbered slots or as
  /// one row per metafield, and their writing in batches.
  /// </summary>
  internal sealed class MetafieldSlots {
    internal const int SLOT_COUNT = 10;
    internal const string PREFIX = "metafield_";
    internal const string MAIN_VARIANT_PREFIX = "main_variant_metafield_";
    internal const string PRODUCT_VIEW = "ProductMetafields";
    internal const string VARIANT_VIEW = "VariantMetafields";
    internal const string CUSTOMER_VIEW = "CustomerMetafields";
    internal const string ORDER_VIEW = "OrderMetafields";

    private const string DEFAULT_NAMESPACE = "custom";
    private readonly MetafieldBatcher _batcher;
    private readonly MetafieldReporter _reporter;

    public MetafieldSlots(ShopifyIOControllerAdapter adapter, int maxConcurrentRequests, TransformDefinition tfmDef, ITransformAuditController auditController, string recordLabel) {
      _batcher = new MetafieldBatcher(adapter.PostGraphQL, maxConcurrentRequests, false);
      // The message names the record label, the metafield's namespace and key, the owner id and
      // the error the batcher stored.
      _reporter = new MetafieldReporter(tfmDef, auditController, write => string.Format(
        ShopifyRsrc.METAFIELD_SLOT_WRITE_ERROR, recordLabel, write.Namespace, write.Key, write.OwnerId, write.Error));
    }

    public static bool IsSlotField(string fieldId) {
      // Both checks are ordinal and case-sensitive: "metafield_1_key" matches the first prefix and
      // "main_variant_metafield_1_key" matches the second.
      return fieldId.StartsWith(PREFIX, StringComparison.Ordinal) || fieldId.StartsWith(MAIN_VARIANT_PREFIX, StringComparison.Ordinal);
    }

    public static bool IsMetafieldView(string recordId) {
      return recordId == PRODUCT_VIEW || recordId == VARIANT_VIEW || recordId == CUSTOMER_VIEW || recordId == ORDER_VIEW;
    }

    /// <summary>
    /// Reads the metafields of a view that repeats per metafield. One row is one
    /// metafield, and a blank value deletes the metafield.
    /// </summary>
    public static List<MetafieldSlot> ReadRows(System.Collections.Generic.IEnumerable<Transaction> rows) {
      var slots = new List<MetafieldSlot>();
      // The row count starts at 1 and appears in the error message, so the third row without a key
      // is reported as row 3.
      var row = 0;
      foreach (var metafield in rows) {
        row++;
        var key = MetafieldsWriter.ReadText(metafield, "key");
        if (key == null) {
          throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_ROW_KEY_REQUIRED, row));
        }
        // The value field must be mapped even when it is empty; a mapped but unset or blank value
        // becomes null and deletes the metafield.
        if (!metafield.HasField("value")) {
          throw new ShopifyException(ShopifyRsrc.METAFIELD_VALUE_NOT_MAPPED);
        }
        var value = metafield.IsFieldSet("value") ? metafield.GetValue<string>("value") : null;
        slots.Add(new MetafieldSlot(
          MetafieldsWriter.ReadText(metafield, "namespace") ?? DEFAULT_NAMESPACE,
          key,
          MetafieldsWriter.ReadText(metafield, "type"),
          string.IsNullOrWhiteSpace(value) ? null : value));
      }
      return slots;
    }

    /// <summary>Rejects a metafield that is given more than once for the same owner.</summary>
    public static void CheckDistinct(System.Collections.Generic.IEnumerable<MetafieldSlot> metafields, string ownerLabel) {
      // The key is namespace and key joined by a dot, compared ignoring case as
      // MetafieldWrite.Matches does, so "Custom.Color" and "custom.color" count as the same
      // metafield.
      var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var metafield in metafields) {
        if (!seen.Add(metafield.Namespace + "." + metafield.Key)) {
          throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_SET_TWICE, metafield.Namespace, metafield.Key, ownerLabel));
        }
      }
    }

    /// <summary>
    /// Reads the metafields of a view that repeats them in fixed numbered paths,
    /// such as ProductMetafields/metafield_1/key. A slot whose key is blank is an
    /// empty slot and is ignored; a blank value deletes the metafield.
    /// </summary>
    public static List<MetafieldSlot> Read(Transaction transaction, string prefix) {
      var metafields = new List<MetafieldSlot>();
      for (var i = 1; i <= SLOT_COUNT; i++) {
        // With prefix "metafield_" and i = 3 this gives "metafield_3_", and the slot's fields are
        // "metafield_3_key", "metafield_3_value" and so on.
        var slotPrefix = prefix + i + "_";
        var key = MetafieldsWriter.ReadText(transaction, slotPrefix + "key");
        if (key == null) {
          continue;
        }
        // A slot that has a key but no mapped value throws, and the message names both field
        // paths.
        if (!transaction.HasField(slotPrefix + "value")) {
          throw new ShopifyException(string.Format(ShopifyRsrc.METAFIELD_SLOT_VALUE_NOT_MAPPED, slotPrefix + "key", slotPrefix + "value"));
        }
        var value = transaction.IsFieldSet(slotPrefix + "value") ? transaction.GetValue<string>(slotPrefix + "value") : null;
        metafields.Add(new MetafieldSlot(
          MetafieldsWriter.ReadText(transaction, slotPrefix + "namespace") ?? DEFAULT_NAMESPACE,
          key,
          MetafieldsWriter.ReadText(transaction, slotPrefix + "type"),
          string.IsNullOrWhiteSpace(value) ? null : value));
      }
      return metafields;
    }

    public void Send(System.Collections.Generic.IEnumerable<MetafieldSlot> slots, string ownerId, Transaction record) {
      foreach (var slot in slots) {
        // The record travels as Owner so that the reporter can pin a failure on the record that
        // supplied it.
        _batcher.Add(new MetafieldWrite(ownerId, slot.Namespace, slot.Key, slot.Type, slot.Value, record));
      }
    }

    public void Report(Transaction committing) {
      // Only writes whose requests have already finished are reported. A failure of the committing
      // record is thrown after the failures of other records.
      _reporter.Report(_batcher.TakeCompleted(), committing);
    }

    public void Complete() {
      _batcher.Flush();
      // Flush has already sent and awaited every write, and with no committing record each failing
      // record goes through the error action.
      _reporter.Report(_batcher.TakeCompleted(), null);
    }

    public void Abandon() {
      // Requests in flight are waited for, but their results are not reported.
      _batcher.WaitForRequests();
    }
  }

  internal sealed class MetafieldSlot {
    public MetafieldSlot(string metafieldNamespace, string key, string type, string value) {
      Namespace = metafieldNamespace;
      Key = key;
      Type = type;
      Value = value;
    }

    public string Namespace { get; }
    public string Key { get; }
    public string Type { get; }
    public string Value { get; }
  }
}
