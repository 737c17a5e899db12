using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;

namespace Pelrobex.Connectors.Shopify {

  /// <summary>
  /// Creates the fulfillments for orders as bulk mutations.
  ///
  /// <para>The open fulfillment orders are read first, through one bulk query, and the
  /// fulfillments are planned against them. Fulfillments are then sent in rounds, each
  /// round one bulk operation holding at most one fulfillment of any order, so a later
  /// fulfillment of an order is planned against what the earlier ones left.</para>
  /// </summary>
  internal sealed class FulfillmentBulkSetter {

    /// <summary>
    /// The open fulfillment orders, with their assigned location, supported actions and
    /// the remaining quantity of each of their line items.
    /// </summary>
    internal const string OPEN_FULFILLMENT_ORDERS =
      "{ fulfillmentOrders(includeClosed: false) { edges { node { id orderId status " +
      "supportedActions { action } assignedLocation { location { id } } " +
      "lineItems { edges { node { id remainingQuantity lineItem { id } } } } } } } }";

    private readonly BulkOperationClient _client;
    private readonly BulkMutationRunner _runner;
    private readonly BulkRunSettings _settings;
    private readonly BulkRecordReporter _reporter;
    private readonly CancellationToken _cancellation;

    public FulfillmentBulkSetter(BulkOperationClient client, BulkRunSettings settings,
      BulkRecordReporter reporter, CancellationToken cancellation) {
      this._client = client;
      this._runner = new BulkMutationRunner(client, settings);
      this._settings = settings;
      this._reporter = reporter;
      this._cancellation = cancellation;
    }

    // Every fulfillment of the current run, so that a failure in one can stop later rounds.
    private IReadOnlyList<HeldFulfillment> _all;

    internal void Run(IReadOnlyList<HeldFulfillment> held) {
      // The open fulfillment orders are read once, before any fulfillment is sent.
      _all = held;
      Dictionary<string, List<JObject>> byOrder = ReadOpen();
      if (byOrder != null) {
        List<List<HeldFulfillment>> rounds = Rounds(held);
        // The rounds run in turn. Once one is stopped, every fulfillment of the later
        // rounds is left unsent.
        for (int index = 0; index < rounds.Count; ++index) {
          if (!Send(rounds[index], byOrder)) {
            // StopReason is asked again here. The generic not-sent message stands in when it
            // returns null.
            rounds.Skip(index + 1).SelectMany(round => round).ToList().ForEach(fulfillment =>
              fulfillment.NotSend(StopReason() ?? ShopifyRsrc.BULK_LINE_NOT_SENT));
            break;
          }
        }
      }
      // Every fulfillment is reported, including those settled in ReadOpen when the read was
      // cancelled or failed.
      foreach (HeldFulfillment fulfillment in held) {
        Report(fulfillment);
      }
      // The cancellation is thrown only after every fulfillment has been reported, and Finish is
      // then not called.
      _cancellation.ThrowIfCancellationRequested();
      _reporter.Finish();
    }

    // The open fulfillment orders, grouped by order. When the read is cancelled every
    // fulfillment is left unsent; when it fails, every fulfillment fails.
    private Dictionary<string, List<JObject>> ReadOpen() {
      BulkQueryResult result;
      try {
        result = new BulkQueryRunner(_client, _settings).Run(OPEN_FULFILLMENT_ORDERS, _cancellation);
      } catch (OperationCanceledException) {
        _all.ToList().ForEach(fulfillment => fulfillment.NotSend(ShopifyRsrc.BULK_LINE_CANCELLED));
        return null;
      } catch (Exception exception) when (!(exception is OutOfMemoryException)) {
        string message = string.Format(ShopifyRsrc.FULFILLMENT_BULK_READ_FAILED, exception.Message);
        _all.ToList().ForEach(fulfillment => fulfillment.Fail(message));
        return null;
      }
      // The line items the bulk result holds apart are gathered under "lineItems.nodes".
      return result.Roots.Select(order => {
        // The roots are cloned so that Take lowers quantities on these copies, never on the bulk
        // result itself.
        JObject flattened = (JObject)order.DeepClone();
        flattened["lineItems"] = new JObject { { "nodes",
          new JArray(result.ChildrenOf((string)order["id"]).Select(line => line.DeepClone()).ToArray()) } };
        return flattened;
      }).GroupBy(order => (string)order["orderId"]).ToDictionary(group => group.Key, group => group.ToList());
    }

    // The nth fulfillment of an order goes into the nth round, so a round holds at most one
    // fulfillment of any order.
    private static List<List<HeldFulfillment>> Rounds(IEnumerable<HeldFulfillment> fulfillments) {
      // For example, fulfillments A1, B1, A2 for orders A, B, A form rounds [A1, B1] and [A2].
      Dictionary<string, int> nextRound = new Dictionary<string, int>();
      List<List<HeldFulfillment>> rounds = new List<List<HeldFulfillment>>();
      foreach (HeldFulfillment fulfillment in fulfillments) {
        int round;
        // A missing order leaves round at 0. Since each order's count only rises by one, round
        // never exceeds rounds.Count.
        nextRound.TryGetValue(fulfillment.Record.OrderGid, out round);
        nextRound[fulfillment.Record.OrderGid] = round + 1;
        if (round == rounds.Count) {
          rounds.Add(new List<HeldFulfillment>());
        }
        rounds[round].Add(fulfillment);
      }
      return rounds;
    }

    // Plans and sends one round as a bulk operation, then settles its fulfillments.
    // Returns false when the run is stopped before the round is sent.
    private bool Send(List<HeldFulfillment> round, Dictionary<string, List<JObject>> byOrder) {
      // Checked before planning, so a stopped round marks all of its fulfillments not sent and
      // sends nothing.
      string stop = StopReason();
      if (stop != null) {
        round.ForEach(fulfillment => fulfillment.NotSend(stop));
        return false;
      }
      List<BulkLine> lines = new List<BulkLine>();
      // Fulfillments already settled are not planned again.
      foreach (HeldFulfillment fulfillment in round.Where(item => item.Outcome == HeldOrderOutcome.Pending)) {
        try {
          List<JObject> orders;
          // Planning runs against the remaining quantities left by earlier rounds. An order with
          // no open fulfillment orders is planned against an empty list.
          fulfillment.Requests = FulfillmentRequest.Plan(fulfillment.Record,
            byOrder.TryGetValue(fulfillment.Record.OrderGid, out orders) ? orders : new List<JObject>());
          lines.AddRange(fulfillment.Requests.Select(request =>
            new BulkLine(request.Variables, (fulfillment, request))));
        } catch (ShopifyException exception) {
          fulfillment.Fail(exception.Message);
        }
      }
      // A round with nothing to send still counts as done, and the later rounds proceed.
      if (lines.Count == 0) {
        return true;
      }
      // The lines are spread over at most MaxOperations files.
      _settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);
      _runner.Run("mutation fulfillmentCreate($fulfillment: FulfillmentInput!, $message: String) { " +
        "fulfillmentCreate(fulfillment: $fulfillment, message: $message) { fulfillment { id status } " +
        "userErrors { field message } } }", lines, _cancellation);
      // Each fulfillment is settled from all the lines its requests produced.
      foreach (var group in lines.GroupBy(line => (((HeldFulfillment, FulfillmentRequest))line.Owner).Item1)) {
        Settle(group.Key, group.ToList(), byOrder);
      }
      return true;
    }

    private static void Settle(HeldFulfillment fulfillment, List<BulkLine> lines,
      Dictionary<string, List<JObject>> byOrder) {
      string id = null;
      // Only applied lines lower quantities, so the next round plans against what was actually
      // fulfilled.
      foreach (BulkLine line in lines.Where(item => item.Outcome == BulkLineOutcome.Applied)) {
        FulfillmentRequest request = (((HeldFulfillment, FulfillmentRequest))line.Owner).Item2;
        // The first applied line's fulfillment id is the one kept.
        id = id ?? (string)line.Payload?.SelectToken("fulfillment.id");
        List<JObject> orders;
        Take(request, byOrder.TryGetValue(fulfillment.Record.OrderGid, out orders) ?
          orders : new List<JObject>());
      }
      // A fulfillment is applied only when every one of its lines was.
      BulkLine failure = lines.FirstOrDefault(line => line.Outcome != BulkLineOutcome.Applied);
      if (failure == null) {
        FulfillmentWriter.WriteBack(fulfillment.Record, id);
        fulfillment.Apply();
      } else if (failure.Outcome == BulkLineOutcome.NotSent && id == null) {
        fulfillment.NotSend(failure.Message);
      } else {
        // Whatever was created is still written back before the failure is recorded.
        FulfillmentWriter.WriteBack(fulfillment.Record, id);
        // The line's user errors are preferred over its message.
        string detail = failure.UserErrors?.Count > 0 ? CustomerGraphQlWriter.Describe(failure.UserErrors) : failure.Message;
        FulfillmentRequest request = (((HeldFulfillment, FulfillmentRequest))failure.Owner).Item2;
        fulfillment.Fail(id == null ? string.Format(ShopifyRsrc.FULFILLMENT_ERROR, fulfillment.Record.OrderId,
          Environment.NewLine, detail) : string.Format(ShopifyRsrc.FULFILLMENT_ERROR_AFTER,
          fulfillment.Record.OrderId, OrderGraphQlWriter.NumericId(request.LocationGid),
          OrderGraphQlWriter.NumericId(id), Environment.NewLine, detail));
      }
    }

    // Lowers the remaining quantities of the fulfillment orders an applied request drew on.
    private static void Take(FulfillmentRequest request, List<JObject> orders) {
      foreach (JToken portion in request.Variables.SelectTokens("fulfillment" +
        ".lineItemsByFulfillmentOrder[*]")) {
        JObject order = orders.FirstOrDefault(item => (string)item["id"] == (string)portion["fulfillmentOrderId"]);
        // A portion naming a fulfillment order missing from the list is skipped.
        if (order == null) {
          continue;
        }
        // Where no quantities are named, the whole remaining quantity of every line is taken.
        JToken taken = portion["fulfillmentOrderLineItems"];
        List<JToken> named = taken == null ? null : taken.ToList();
        foreach (JToken line in order.SelectTokens("lineItems.nodes[*]")) {
          // For example, remaining 5 with named quantities 2 and 1 for that line leaves 2. A line
          // that is not named has nothing taken.
          int used = named == null ? (int)line["remainingQuantity"] :
            named.Where(item => (string)item["id"] == (string)line["id"]).Sum(item => (int)item["quantity"]);
          // Clamped so a remaining quantity never goes below zero.
          line["remainingQuantity"] = Math.Max(0, (int)line["remainingQuantity"] - used);
        }
      }
    }

    /// <summary>
    /// Why nothing more of this run is to be sent: the run was cancelled, or a fulfillment
    /// failed and the settings stop after a failure. Null otherwise.
    /// </summary>
    private string StopReason() {
      if (_cancellation.IsCancellationRequested) {
        return ShopifyRsrc.BULK_LINE_CANCELLED;
      }
      // Cancellation is checked first and takes precedence. A failure anywhere in the run stops
      // later rounds only when StopAfterFailure is set.
      return _settings.StopAfterFailure && _all.Any(fulfillment => fulfillment.Outcome == HeldOrderOutcome.Failed) ?
        ShopifyRsrc.BULK_LINE_NOT_SENT : null;
    }

    private void Report(HeldFulfillment fulfillment) {
      switch (fulfillment.Outcome) {
        case HeldOrderOutcome.Applied: _reporter.Applied(fulfillment.Record.Transaction, false); break;
        case HeldOrderOutcome.Failed: _reporter.Failed(fulfillment.Record.Transaction, fulfillment.Message); break;
        default: _reporter.NotSent(fulfillment.Record.Transaction, fulfillment.Message); break;
      }
    }
  }

  /// <summary>
  /// A fulfillment held for the bulk setter, with the requests planned for it and its
  /// outcome.
  /// </summary>
  internal sealed class HeldFulfillment {

    internal HeldFulfillment(FulfillmentRecord record) {
      this.Record = record;
    }

    internal FulfillmentRecord Record { get; }

    /// <summary>
    /// What is to be asked of Shopify for this fulfillment.
    /// </summary>
    internal List<FulfillmentRequest> Requests { get; set; }

    internal HeldOrderOutcome Outcome { get; private set; }
    internal string Message { get; private set; }

    internal void Apply() {
      // Apply sets the outcome regardless of any earlier one.
      Outcome = HeldOrderOutcome.Applied;
    }

    internal void Fail(string message) {
      Settle(HeldOrderOutcome.Failed, message);
    }

    internal void NotSend(string message) {
      Settle(HeldOrderOutcome.NotSent, message);
    }

    private void Settle(HeldOrderOutcome outcome, string message) {
      // Fail and NotSend take effect only while pending, so the first of them wins and later calls
      // are ignored.
      if (Outcome == HeldOrderOutcome.Pending) {
        Outcome = outcome;
        Message = message;
      }
    }
  }
}
