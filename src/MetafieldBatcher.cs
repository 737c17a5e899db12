using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify {
  /// <summary>
  /// Groups metafield writes into metafieldsSet and metafieldsDelete calls of
  /// at most BATCH_SIZE metafields.
  /// </summary>
  /// <remarks>
  /// A rejected metafield never causes the rest of its batch to fail. It is
  /// reported and the remaining writes are resent.
  /// </remarks>
  internal sealed class MetafieldBatcher {
    internal const int BATCH_SIZE = 25;
    internal const string SET_MUTATION = "metafieldsSet";
    internal const string DELETE_MUTATION = "metafieldsDelete";
    internal const string SET_REQUEST = "mutation metafieldsSet($metafields: [MetafieldsSetInput!]!) { metafieldsSet(metafields: $metafields) { userErrors { field message code elementIndex } } }";
    internal const string SET_REQUEST_READING_IDS = "mutation metafieldsSet($metafields: [MetafieldsSetInput!]!) { metafieldsSet(metafields: $metafields) { metafields { id namespace key owner { ... on Node { id } } } userErrors { field message code elementIndex } } }";
    internal const string DELETE_REQUEST = "mutation metafieldsDelete($metafields: [MetafieldIdentifierInput!]!) { metafieldsDelete(metafields: $metafields) { userErrors { field message } } }";

    private sealed class InFlightBatch {
      public InFlightBatch(List<MetafieldWrite> writes, Task task) { Writes = writes; Task = task; }
      public List<MetafieldWrite> Writes { get; }
      public Task Task { get; }
    }

    private readonly Func<string, string> _post;
    private readonly int _maxConcurrentRequests;
    private readonly bool _readIds;
    private List<MetafieldWrite> _pending = new List<MetafieldWrite>();
    private readonly List<InFlightBatch> _inFlight = new List<InFlightBatch>();
    private List<MetafieldWrite> _completed = new List<MetafieldWrite>();
    private bool _hasSent;

    public MetafieldBatcher(Func<string, string> post, int maxConcurrentRequests, bool readIds) {
      _post = post;
      // A zero or negative limit becomes 1, which makes every send synchronous.
      _maxConcurrentRequests = Math.Max(1, maxConcurrentRequests);
      _readIds = readIds;
    }

    public void Add(MetafieldWrite write) {
      // A request never carries two writes to one metafield: the earlier write is dispatched
      // first, and Dispatch then holds the later batch until that request has finished.
      if (_pending.Any(pending => pending.IsSameMetafield(write))) {
        Dispatch();
      }
      _pending.Add(write);
      if (_pending.Count == BATCH_SIZE) {
        Dispatch();
      }
    }

    /// <summary>Returns the writes whose requests have completed since the last call.</summary>
    public List<MetafieldWrite> TakeCompleted() {
      // ToList is needed because Await removes entries from _inFlight. Writes of batches still
      // running are not returned.
      foreach (var batch in _inFlight.Where(batch => batch.Task.IsCompleted).ToList()) {
        Await(batch);
      }
      var completed = _completed;
      _completed = new List<MetafieldWrite>();
      return completed;
    }

    public void Flush() {
      Dispatch();
      WaitForRequests();
    }

    public void WaitForRequests() {
      while (_inFlight.Count > 0) {
        Await(_inFlight[0]);
      }
    }

    private void Dispatch() {
      if (_pending.Count == 0) {
        return;
      }
      var batch = _pending;
      _pending = new List<MetafieldWrite>();

      // The first batch ever sent, and every batch when only one request may run, is sent on the
      // calling thread and is complete when Dispatch returns.
      if (_maxConcurrentRequests == 1 || !_hasSent) {
        Send(batch);
        _hasSent = true;
        _completed.AddRange(batch);
        return;
      }

      // Two writes to the same metafield must not sit in different requests
      // that arrive in whichever order the network decides. Other writes may
      // continue to send.
      foreach (var earlier in _inFlight.Where(inFlight => inFlight.Writes.Any(sent => batch.Any(sent.IsSameMetafield))).ToList()) {
        Await(earlier);
      }
      // At the limit, the oldest request is waited on first.
      while (_inFlight.Count >= _maxConcurrentRequests) {
        Await(_inFlight[0]);
      }

      // The batch list now belongs to the task alone, since _pending was replaced above.
      _inFlight.Add(new InFlightBatch(batch, Task.Run(() => Send(batch))));
    }

    private void Await(InFlightBatch batch) {
      // Error and MetafieldId are set on the worker thread, so writes reach _completed only after
      // their task has finished.
      batch.Task.Wait();
      _inFlight.Remove(batch);
      _completed.AddRange(batch.Writes);
    }

    private void Send(List<MetafieldWrite> batch) {
      // Sets and deletes go in separate mutations, sets first. An empty half sends nothing.
      Settle(batch.Where(write => !write.IsDelete).ToList(), SET_MUTATION, _readIds ? SET_REQUEST_READING_IDS : SET_REQUEST, SetInput);
      Settle(batch.Where(write => write.IsDelete).ToList(), DELETE_MUTATION, DELETE_REQUEST, DeleteInput);
    }

    /// <summary>
    /// Sends the writes until every one is accepted or reported failed. A
    /// request that throws fails every write still unsettled.
    /// </summary>
    private void Settle(List<MetafieldWrite> writes, string mutation, string request, Func<MetafieldWrite, JObject> input) {
      var unsettled = writes;
      // The loop ends because every pass either settles all writes or drops at least one rejected
      // write from the next attempt.
      while (unsettled.Count > 0) {
        try {
          unsettled = SendOnce(unsettled, mutation, request, input);
        } catch (Exception ex) {
          // Only writes in the failing attempt take this message. Writes rejected earlier keep
          // their own error.
          unsettled.ForEach(write => write.Error = ex.Message);
          return;
        }
      }
    }

    /// <summary>
    /// Sends the writes once, records the failed ones and returns the writes
    /// that still need sending.
    /// </summary>
    private List<MetafieldWrite> SendOnce(List<MetafieldWrite> writes, string mutation, string request, Func<MetafieldWrite, JObject> input) {
      var reply = Payload(_post(new JObject(
        new JProperty("query", request),
        new JProperty("variables", new JObject(
          new JProperty("metafields", new JArray(writes.Select(input)))))).ToString(Formatting.None)), mutation);

      var userErrors = reply["userErrors"] as JArray;
      if (userErrors == null || userErrors.Count == 0) {
        ReadIds(writes, reply["metafields"] as JArray);
        return new List<MetafieldWrite>();
      }

      var rejected = new Dictionary<int, List<string>>();
      foreach (var userError in userErrors) {
        // elementIndex counts within the writes sent in this attempt, which after a resend is a
        // shorter list than the batch, so it is checked against writes.Count here.
        var index = ElementIndex(userError);
        if (index == null || index < 0 || index >= writes.Count) {
          // Not attributable to one metafield, so fail every one of them.
          var message = string.Join("; ", userErrors.Select(error => (string)error["message"]));
          writes.ForEach(write => write.Error = message);
          return new List<MetafieldWrite>();
        }
        List<string> reasons;
        // Several errors for one element are joined into one message.
        if (!rejected.TryGetValue(index.Value, out reasons)) {
          rejected.Add(index.Value, reasons = new List<string>());
        }
        reasons.Add((string)userError["message"]);
      }

      foreach (var failure in rejected) {
        writes[failure.Key].Error = string.Join("; ", failure.Value);
      }
      // Resend the writes that were not rejected. If those changed anything
      // already, changing it again has no effect.
      return writes.Where((write, index) => !rejected.ContainsKey(index)).ToList();
    }

    private static JObject Payload(string reply, string mutation) {
      var envelope = JObject.Parse(reply);
      var graphQLErrors = envelope["errors"] as JArray;
      // Top-level errors throw, and Settle turns them into a failure of every unsettled write.
      if (graphQLErrors != null && graphQLErrors.Count > 0) {
        throw new ShopifyGraphQLException(string.Join("; ", graphQLErrors.Select(error => (string)error["message"])));
      }
      var payload = envelope["data"]?[mutation] as JObject;
      if (payload == null) {
        throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.METAFIELD_NO_REPLY, mutation));
      }
      return payload;
    }

    internal static int? ElementIndex(JToken userError) {
      var elementIndex = (int?)userError["elementIndex"];
      // elementIndex wins over field when both are present.
      if (elementIndex != null) {
        return elementIndex;
      }
      // Without it, the position is read from field, as this array:
      // ["metafields", "0", "value"].
      var field = userError["field"] as JArray;
      int index;
      if (field != null && field.Count > 1 && (string)field[0] == "metafields" && int.TryParse((string)field[1], out index)) {
        return index;
      }
      return null;
    }

    /// <summary>Stores the id Shopify created, where it reported one.</summary>
    internal static void ReadIds(IEnumerable<MetafieldWrite> writes, JArray metafields) {
      if (metafields == null) {
        return;
      }
      foreach (var metafield in metafields) {
        // Matching ignores case. Add keeps each metafield to one write per batch, so the first
        // match is the only one.
        var write = writes.FirstOrDefault(candidate => candidate.Matches(
          (string)metafield["owner"]?["id"], (string)metafield["namespace"], (string)metafield["key"]));
        ShopifyId id;
        // Metafields with no matching write or an unparsable id are skipped.
        if (write != null && ShopifyId.TryParse((string)metafield["id"], out id)) {
          write.MetafieldId = id.Id;
        }
      }
    }

    internal static JObject SetInput(MetafieldWrite write) {
      var input = DeleteInput(write);
      input.Add(new JProperty("value", write.Value));
      // The type is left out when none was given.
      if (write.Type != null) {
        input.Add(new JProperty("type", write.Type));
      }
      return input;
    }

    internal static JObject DeleteInput(MetafieldWrite write) {
      var input = new JObject();
      input.Add(new JProperty("ownerId", write.OwnerId));
      input.Add(new JProperty("namespace", write.Namespace));
      input.Add(new JProperty("key", write.Key));
      return input;
    }
  }

  /// <summary>A single metafield to write, or to delete when the value is null.</summary>
  internal sealed class MetafieldWrite {
    public MetafieldWrite(string ownerId, string metafieldNamespace, string key, string type, string value, object owner) {
      OwnerId = ownerId;
      Namespace = metafieldNamespace;
      Key = key;
      Type = type;
      Value = value;
      Owner = owner;
    }

    public string OwnerId { get; }
    public string Namespace { get; }
    public string Key { get; }
    public string Type { get; }
    public string Value { get; }
    /// <summary>The record that supplied this write, carried so a failure can be reported against that record.</summary>
    public object Owner { get; }
    /// <summary>
    /// Readers turn a blank or whitespace value into null, so a blank value deletes.
    /// </summary>
    public bool IsDelete { get { return Value == null; } }

    /// <summary>Set by the batcher when this metafield fails to write.</summary>
    public string Error { get; set; }

    /// <summary>The id Shopify assigned, where it reported one.</summary>
    public long? MetafieldId { get; set; }

    /// <summary>Whether both writes refer to the same metafield of the same record.</summary>
    public bool IsSameMetafield(MetafieldWrite other) {
      return Matches(other.OwnerId, other.Namespace, other.Key);
    }

    public bool Matches(string ownerId, string metafieldNamespace, string key) {
      // Case is ignored on all three parts, as it is in MetafieldSlots.CheckDistinct.
      return string.Equals(OwnerId, ownerId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Namespace, metafieldNamespace, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(Key, key, StringComparison.OrdinalIgnoreCase);
    }
  }
}
