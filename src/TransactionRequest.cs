/*
 * Turns one TransactionRecord plus an order JSON snapshot into a GraphQL mutation, the name of its
 * result field and its variables. Plan chooses by record.Kind: CAPTURE, VOID and SALE have their
 * own mutations, and every other kind is planned as a refund. When the record names no parent
 * transaction, Plan takes one from the order's capturable list or from its successful SALE or
 * CAPTURE transactions. Recorded reads a result payload using the Field that Plan chose, so it
 * only works on an instance that Plan built.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
  internal sealed class TransactionRequest
  {
    /// <summary>
    /// Each mutation selects the same transaction fields, so the object Recorded extracts has one
    /// shape whatever the kind.
    /// </summary>
    private const string CaptureMutation = "mutation orderCapture($input: OrderCaptureInput!) { orderCapture(input: $input) { transaction { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } userErrors { field message } } }";
    private const string VoidMutation = "mutation transactionVoid($parentTransactionId: ID!) { transactionVoid(parentTransactionId: $parentTransactionId) { transaction { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } userErrors { code field message } } }";
    private const string OrderPaymentMutation = "mutation orderCreateManualPayment($id: ID!, $amount: MoneyInput, $paymentMethodName: String, $processedAt: DateTime) { orderCreateManualPayment(id: $id, amount: $amount, paymentMethodName: $paymentMethodName, processedAt: $processedAt) { order { transactions(first: 250) { createdAt id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } } userErrors { code field message } } }";
    private const string RefundMutation = "mutation refundCreate($input: RefundInput!, $idempotencyKey: String!) { refundCreate(input: $input) @idempotent(key: $idempotencyKey) { refund { transactions(first: 10) { nodes { id kind status gateway errorCode test amountSet { shopMoney { amount currencyCode } } paymentDetails { ... on CardPaymentDetails { avsResultCode cvvResultCode bin company number } } } } } userErrors { field message } } }";

    /// <summary>
    /// Private, so Plan is the only way to build an instance.
    /// </summary>
    private TransactionRequest(string mutation, string field, JObject variables, string parentGid)
    {
      Mutation = mutation;
      Field = field;
      Variables = variables;
      ParentGid = parentGid;
    }

    internal string Mutation { get; }
    /// <summary>
    /// Names the mutation's result field and also drives the switch in Recorded.
    /// </summary>
    internal string Field { get; }
    internal JObject Variables { get; }
    /// <summary>
    /// Null for SALE; for the other kinds it is the transaction being captured, voided or refunded.
    /// </summary>
    internal string ParentGid { get; }

    /// <summary>
    /// CAPTURE and refunds need a non-null Amount, because Amount.Value throws otherwise. Throws
    /// ShopifyException when no parent can be found.
    /// </summary>
    internal static TransactionRequest Plan(TransactionRecord record, JObject order)
    {
      switch (record.Kind)
      {
        case "CAPTURE":
          {
            // An explicit ParentGid wins; otherwise the first capturable entry of the order is
            // used.
            string parent = record.ParentGid ?? Capturable(record, order, "capture");
            JObject input = new JObject(new JProperty("id", record.OrderGid), new JProperty("parentTransactionId", parent),
              new JProperty("amount", Amount(record.Amount.Value)));
            // Optional fields are added only when set, so they are absent from the input rather
            // than null.
            if (record.Currency != null) input.Add(new JProperty("currency", record.Currency));
            if (record.FinalCapture.HasValue) input.Add(new JProperty("finalCapture", record.FinalCapture.Value));
            return new TransactionRequest(CaptureMutation, "orderCapture", new JObject(new JProperty("input", input)), parent);
          }
        case "VOID":
          {
            string parent = record.ParentGid ?? Capturable(record, order, "void");
            return new TransactionRequest(VoidMutation, "transactionVoid", new JObject(new JProperty("parentTransactionId", parent)), parent);
          }
        case "SALE":
          {
            // The SALE variables are not wrapped in "input", because this mutation declares $id,
            // $amount, $paymentMethodName and $processedAt as separate variables.
            JObject input = new JObject(new JProperty("id", record.OrderGid));
            // Currency falls back to the order's currencyCode, and to null when the order is also
            // null.
            if (record.Amount != null)
              input.Add(new JProperty("amount", new JObject(new JProperty("amount", Amount(record.Amount.Value)),
                new JProperty("currencyCode", record.Currency ?? (string)order?["currencyCode"]))));
            if (record.Gateway != null) input.Add(new JProperty("paymentMethodName", record.Gateway));
            if (record.ProcessedAt != null) input.Add(new JProperty("processedAt", record.ProcessedAt));
            return new TransactionRequest(OrderPaymentMutation, "orderCreateManualPayment", input, null);
          }
        // Any kind not matched above, including unexpected ones, becomes a refund.
        default:
          {
            // The lookup runs only when ParentGid is null; Refundable then either returns a match
            // or throws, so the indexer on the next line never sees null.
            JToken refundable = record.ParentGid == null ? Refundable(record, order) : null;
            string parent = record.ParentGid ?? (string)refundable["id"];
            // Gateway falls back from the record, to the chosen refundable transaction, to the
            // order transaction whose id equals parent, and may end up null.
            string gateway = record.Gateway ?? (string)refundable?["gateway"] ??
              (string)order?["transactions"]?.FirstOrDefault(candidate => (string)candidate["id"] == parent)?["gateway"];
            JObject transaction = new JObject(new JProperty("orderId", record.OrderGid), new JProperty("parentId", parent),
              new JProperty("amount", Amount(record.Amount.Value)), new JProperty("gateway", gateway), new JProperty("kind", "REFUND"));
            JObject input = new JObject(new JProperty("orderId", record.OrderGid));
            if (record.Currency != null) input.Add(new JProperty("currency", record.Currency));
            if (record.Note != null) input.Add(new JProperty("note", record.Note));
            if (record.Notify.HasValue) input.Add(new JProperty("notify", record.Notify.Value));
            if (record.ProcessedAt != null) input.Add(new JProperty("processedAt", record.ProcessedAt));
            input.Add(new JProperty("transactions", new JArray(transaction)));
            // A new GUID is made on each Plan call, so planning the same record again yields a
            // different idempotency key; only resending this instance's Variables reuses it.
            return new TransactionRequest(RefundMutation, "refundCreate",
              new JObject(new JProperty("input", input), new JProperty("idempotencyKey", Guid.NewGuid().ToString())), parent);
          }
      }
    }

    /// <summary>
    /// The payload is the object found under Field; returns null when the payload is null or
    /// nothing matches.
    /// </summary>
    internal JObject Recorded(JObject payload)
    {
      switch (Field)
      {
        case "orderCreateManualPayment":
          // The manual payment returns all order transactions, so the newest SALE by createdAt is
          // taken; entries without createdAt sort last in descending order.
          return (payload?.SelectTokens("order.transactions[*]")
            .Where(transaction => (string)transaction["kind"] == "SALE")
            .OrderByDescending(transaction => (DateTime?)transaction["createdAt"])
            .FirstOrDefault()) as JObject;
        case "refundCreate":
          return payload?.SelectToken("refund.transactions.nodes[0]") as JObject;
        default:
          // Capture and void both return their result under "transaction".
          return payload?["transaction"] as JObject;
      }
    }

    /// <summary>
    /// Takes the first capturable entry without checking amounts; the error message carries the
    /// order id and the action word ("capture" or "void").
    /// </summary>
    private static string Capturable(TransactionRecord record, JObject order, string action)
    {
      string gid = (string)order?["capturable"]?.FirstOrDefault()?["id"];
      if (gid == null)
        throw new ShopifyException(string.Format(ShopifyRsrc.TRANSACTION_NO_AUTHORIZATION, record.OrderId, action));
      return gid;
    }

    private static JToken Refundable(TransactionRecord record, JObject order)
    {
      // A missing transactions array counts as empty, which leads to the throw below.
      var refundable = ((JArray)order?["transactions"] ?? new JArray())
        .Where(transaction => ((string)transaction["kind"] == "SALE" || (string)transaction["kind"] == "CAPTURE") &&
          (string)transaction["status"] == "SUCCESS").ToList();
      // Uses list order, not the smallest fit. For a request of 30 with candidates at 20 then 50,
      // the 50 is chosen; with 20 and an unparsable one, the unparsable one is chosen; with only
      // 20, it throws.
      JToken match = refundable.FirstOrDefault(candidate => Refundable(candidate) >= record.Amount.Value) ??
        refundable.FirstOrDefault(candidate => Refundable(candidate) == null);
      if (match == null)
        throw new ShopifyException(string.Format(ShopifyRsrc.TRANSACTION_NO_REFUNDABLE, record.OrderId, Amount(record.Amount.Value)));
      return match;
    }

    private static decimal? Refundable(JToken transaction)
    {
      // A missing or unparsable maximumRefundableV2.amount yields null, which the caller treats as
      // possibly refundable.
      return decimal.TryParse((string)transaction.SelectToken("maximumRefundableV2.amount"),
        NumberStyles.Number, CultureInfo.InvariantCulture, out decimal remaining) ? remaining : (decimal?)null;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on any machine, e.g. 12.5m becomes
    /// "12.5".
    /// </summary>
    private static string Amount(decimal amount) => amount.ToString(CultureInfo.InvariantCulture);
  }
}
