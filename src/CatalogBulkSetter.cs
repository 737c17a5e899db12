/*
 * Applies catalog membership to company locations in bulk: each held record names a catalog, by ID
 * or by name, and the locations it should hold. Run resolves each record's catalog and caches its
 * current location set, then splits records into rounds. For each round it builds add entries, and
 * in sync also remove entries, then stages each list as bulk mutation lines and settles every
 * line's outcome back onto the entries. The per-catalog location sets are shared state: they seed
 * each round's differences and are updated as entries apply. Every record is reported at the end,
 * unless cancellation throws first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;

namespace Pelrobex.Connectors.Shopify {
  // Bulk application of catalog membership, one staged operation per step and chunks of a step's
  // locations per catalog. In update it only adds the locations a catalog lacks. In sync each round
  // also removes the locations a catalog holds that its record no longer wants.
  internal sealed class CatalogBulkSetter {
    /// <summary>
    /// Each bulk line supplies catalogId and exactly one of contextsToAdd or contextsToRemove, so
    /// one mutation text serves both steps.
    /// </summary>
    internal const string MUTATION =
      "mutation catalogContextUpdate($catalogId: ID!, $contextsToAdd: CatalogContextInput, $contextsToRemove: CatalogContextInput) { " +
      "catalogContextUpdate(catalogId: $catalogId, contextsToAdd: $contextsToAdd, contextsToRemove: $contextsToRemove) { " +
      "userErrors { field message code } } }";

    private readonly bool _isSync;
    private readonly int _chunkSize;
    private readonly Func<string,HashSet<string>> _readCatalog;
    private readonly Func<string,string> _findCatalog;
    private readonly BulkMutationRunner _runner;
    private readonly BulkRunSettings _settings;
    private readonly BulkRecordReporter _reporter;
    private readonly CancellationToken _cancellation;
    /// <summary>
    /// Catalog ID to the location IDs it currently holds, read once per catalog and then kept
    /// current by Apply.
    /// </summary>
    private readonly Dictionary<string,HashSet<string>> _catalogs = new Dictionary<string,HashSet<string>>(StringComparer.Ordinal);
    /// <summary>
    /// Catalog name to resolved ID, caching empty results too, so a missing name is looked up only
    /// once.
    /// </summary>
    private readonly Dictionary<string,string> _named = new Dictionary<string,string>(StringComparer.Ordinal);
    private IReadOnlyList<HeldCatalog> _all;

    public CatalogBulkSetter(bool isSync, int chunkSize, Func<string,HashSet<string>> readCatalog, Func<string,string> findCatalog, BulkOperationClient client,
        BulkRunSettings settings, BulkRecordReporter reporter, CancellationToken cancellation) {
      _isSync = isSync;
      _chunkSize = chunkSize;
      _readCatalog = readCatalog;
      _findCatalog = findCatalog;
      _runner = new BulkMutationRunner(client,settings);
      _settings = settings;
      _reporter = reporter;
      _cancellation = cancellation;
    }

    internal void Run(IReadOnlyList<HeldCatalog> held) {
      // Must be set before Resolve runs, because StopReason scans it for failed records.
      _all = held;
      // ToList forces Resolve on every record here, so lookups, write-backs and catalog reads all
      // finish before any round is sent.
      List<List<HeldCatalog>> rounds = Rounds(held.Where(Resolve).ToList());
      for (int n = 0; n < rounds.Count; n++) {
        string stop = StopReason();
        if (stop != null) {
          // Marks every record in this and later rounds, so none is left without an outcome.
          foreach (HeldCatalog catalog in rounds.Skip(n).SelectMany(round => round)) catalog.NotSend(stop);
          break;
        }
        Send(rounds[n]);
      }
      foreach (HeldCatalog catalog in held) Report(catalog);
      // Cancellation throws only after every record has been reported, and then Finish is skipped.
      _cancellation.ThrowIfCancellationRequested();
      _reporter.Finish();
    }

    /// <summary>
    /// Returns false, after giving the record an outcome, when it is stopped, its catalog name
    /// finds no ID, or a lookup or read throws.
    /// </summary>
    private bool Resolve(HeldCatalog catalog) {
      string stop = StopReason();
      if (stop != null) {
        catalog.NotSend(stop);
        return false;
      }
      try {
        if (catalog.CatalogId == null) {
          // A null name is cached under the empty string, but the lookup still receives the
          // original name.
          string name = catalog.CatalogName ?? string.Empty;
          if (!_named.TryGetValue(name,out string id)) _named.Add(name,id = _findCatalog(catalog.CatalogName));
          if (string.IsNullOrWhiteSpace(id)) {
            catalog.Fail(string.Format(ShopifyRsrc.CATALOG_NOT_FOUND,catalog.CatalogName));
            return false;
          }
          catalog.CatalogId = id;
          // Writes the resolved ID back onto the source record.
          CompanyLocationWriter.WriteBack(catalog.Record,"CatalogId",id);
        }
        if (!_catalogs.ContainsKey(catalog.CatalogId)) _catalogs.Add(catalog.CatalogId,new HashSet<string>(_readCatalog(catalog.CatalogId),StringComparer.Ordinal));
        return true;
      } catch (Exception ex) when (!(ex is OutOfMemoryException)) {
        catalog.Fail(ex.Message);
        return false;
      }
    }

    // In sync each round holds at most one record per catalog, so its removals follow that record
    // alone; update only adds and keeps a single round.
    private List<List<HeldCatalog>> Rounds(List<HeldCatalog> catalogs) {
      // A single round lets several records share one catalog; the add entries they share are
      // merged in Send.
      if (!_isSync) return new List<List<HeldCatalog>> { catalogs };
      Dictionary<string,int> seen = new Dictionary<string,int>(StringComparer.Ordinal);
      List<List<HeldCatalog>> rounds = new List<List<HeldCatalog>>();
      foreach (HeldCatalog catalog in catalogs) {
        // n counts the earlier records for this catalog, so the nth record for a catalog lands in
        // round n. For example, A(cat1), B(cat1), C(cat2) give rounds [A, C] and [B].
        seen.TryGetValue(catalog.CatalogId,out int n);
        seen[catalog.CatalogId] = n + 1;
        if (n == rounds.Count) rounds.Add(new List<HeldCatalog>());
        rounds[n].Add(catalog);
      }
      return rounds;
    }

    // Entries consolidate per catalog and location within a round; additions are staged before
    // removals.
    private void Send(List<HeldCatalog> round) {
      List<ContextEntry> add = new List<ContextEntry>();
      List<ContextEntry> remove = new List<ContextEntry>();
      foreach (IGrouping<string,HeldCatalog> group in round.GroupBy(held => held.CatalogId)) {
        // The set as of this round, so later rounds see the adds and removes applied by earlier
        // ones.
        HashSet<string> existing = _catalogs[group.Key];
        Dictionary<string,ContextEntry> entries = new Dictionary<string,ContextEntry>(StringComparer.Ordinal);
        foreach (HeldCatalog catalog in group) {
          // Only locations the catalog lacks become adds; two records in one group wanting the
          // same location share one entry, and both own it.
          foreach (string locationId in catalog.LocationIds.Where(id => !existing.Contains(id))) {
            if (!entries.TryGetValue(locationId,out ContextEntry entry)) {
              entries.Add(locationId,entry = new ContextEntry(group.Key,locationId,"add"));
              add.Add(entry);
            }
            entry.Own(catalog);
          }
        }
        if (!_isSync) continue;
        // Rounds built in sync mode put one record per catalog into each round, so Single holds.
        HeldCatalog held = group.Single(); // one member per round
        HashSet<string> desired = new HashSet<string>(held.LocationIds,StringComparer.Ordinal);
        // Removals are built here, before any staging, so Apply changing this set cannot disturb
        // the enumeration.
        foreach (string locationId in existing.Where(id => !desired.Contains(id))) {
          ContextEntry entry = new ContextEntry(group.Key,locationId,"remove");
          entry.Own(held);
          remove.Add(entry);
        }
      }
      Stage(add,"contextsToAdd");
      Stage(remove,"contextsToRemove");
    }

    // Entries rejected while their catalog is locked are resent after the next delay, until the
    // delays run out.
    private void Stage(List<ContextEntry> entries,string property) {
      // Indexes LOCKED_DELAYS; once it reaches their length, locked errors are no longer held back
      // for resending.
      int lockedDelay = 0;
      while (entries.Count > 0) {
        string stop = StopReason();
        if (stop != null) {
          entries.ForEach(entry => entry.NotSend(stop));
          return;
        }
        // Each pass resends only the entries the previous pass left pending.
        entries = Send(entries,property,lockedDelay < CatalogUpdateWriter.LOCKED_DELAYS.Length,out bool locked);
        if (locked && entries.Count > 0) CatalogUpdateWriter.WaitOutLock(CatalogUpdateWriter.LOCKED_DELAYS[lockedDelay++],_cancellation);
      }
    }

    // Returns the entries left pending by a locked catalog, to be resent.
    private List<ContextEntry> Send(List<ContextEntry> entries,string property,bool mayResendLocked,out bool locked) {
      locked = false;
      // Groups by catalog, then cuts each group into chunks of _chunkSize, so 7 entries for one
      // catalog with a size of 3 give lines of 3, 3 and 1. The chunk array rides along as the
      // line's owner.
      List<BulkLine> lines = entries
        .GroupBy(entry => entry.CatalogId)
        .SelectMany(group => group.Chunk(_chunkSize))
        .Select(chunk => new BulkLine(new JObject {
          ["catalogId"] = chunk[0].CatalogId,
          [property] = new JObject { ["companyLocationIds"] = new JArray(chunk.Select(entry => entry.LocationId)) },
        },chunk))
        .ToList();
      // Ceiling of lines over MaxOperations, with a floor of 1: 250 lines with MaxOperations 100
      // give 3, and zero lines give 1.
      _settings.MaxFileLines = Math.Max(1,(lines.Count + _settings.MaxOperations - 1)/_settings.MaxOperations);
      _runner.Run(MUTATION,lines,_cancellation);
      List<ContextEntry> retry = new List<ContextEntry>();
      foreach (BulkLine line in lines) {
        ContextEntry[] chunk = (ContextEntry[])line.Owner;
        // Applied and NotSent outcomes cover the whole chunk; any other outcome without user
        // errors fails the whole chunk with the line's message.
        if (line.Outcome == BulkLineOutcome.Applied) Array.ForEach(chunk,Apply);
        else if (line.Outcome == BulkLineOutcome.NotSent) Array.ForEach(chunk,entry => entry.NotSend(line.Message));
        else if (line.Outcome != BulkLineOutcome.Rejected || line.UserErrors == null || line.UserErrors.Count == 0) Array.ForEach(chunk,entry => entry.Fail(line.Message));
        else {
          // Reports locked only while resending is still allowed, so Stage waits only when a delay
          // remains.
          locked |= mayResendLocked && line.UserErrors.Any(CatalogUpdateWriter.IsLocked);
          retry.AddRange(Settle(chunk,line.UserErrors,property,mayResendLocked));
        }
      }
      return retry;
    }

    // A user error names the location it concerns; one that names none fails the whole chunk.
    // An add rejected as already assigned to the catalog settles as applied.
    private IEnumerable<ContextEntry> Settle(ContextEntry[] entries,JArray userErrors,string property,bool mayResendLocked) {
      // The chunk's location IDs, against which RejectedLocation matches each error.
      List<string> locationIds = entries.Select(entry => entry.LocationId).ToList();
      Dictionary<string,List<string>> failures = new Dictionary<string,List<string>>(StringComparer.Ordinal);
      HashSet<string> settled = new HashSet<string>(StringComparer.Ordinal);
      foreach (JToken error in userErrors) {
        // Skipped errors leave their entries Pending, which returns them to the resend list.
        if (mayResendLocked && CatalogUpdateWriter.IsLocked(error)) continue; // stay pending: comes back once the catalog unlocks
        string locationId = CatalogUpdateWriter.RejectedLocation(error,locationIds);
        if (locationId == null) {
          // The failure message joins every error in the line, locked ones included.
          string message = string.Join("; ",userErrors.Select(e => (string)e["message"]));
          Array.ForEach(entries,entry => entry.Fail(message));
          return Enumerable.Empty<ContextEntry>();
        }
        if (property == "contextsToAdd" && (string)error["code"] == "CONTEXT_ALREADY_ASSIGNED_TO_CATALOG") {
          settled.Add(locationId);
          continue;
        }
        if (!failures.TryGetValue(locationId,out List<string> messages)) failures.Add(locationId,messages = new List<string>());
        messages.Add((string)error["message"]);
      }
      foreach (ContextEntry entry in entries) {
        // A failure wins over an already-assigned settlement for the same location; entries that
        // no error names stay Pending.
        if (failures.TryGetValue(entry.LocationId,out List<string> messages)) entry.Fail(string.Join("; ",messages));
        else if (settled.Contains(entry.LocationId)) Apply(entry);
      }
      return entries.Where(entry => entry.Outcome == CatalogBulkOutcome.Pending);
    }

    // Keeps the in-memory sets in step with what was applied, for the rounds that follow.
    private void Apply(ContextEntry entry) {
      entry.Apply();
      // Any step other than "add" removes the location from the set.
      if (entry.Step == "add") _catalogs[entry.CatalogId].Add(entry.LocationId);
      else _catalogs[entry.CatalogId].Remove(entry.LocationId);
    }

    private string StopReason() {
      // Cancellation takes precedence over the stop-after-failure setting.
      if (_cancellation.IsCancellationRequested) return ShopifyRsrc.BULK_LINE_CANCELLED;
      // Any failed record, or any record with a failed entry, stops everything not yet sent.
      return _settings.StopAfterFailure && _all.Any(catalog => catalog.HasFailed) ? ShopifyRsrc.BULK_LINE_NOT_SENT : null;
    }

    /// <summary>
    /// Checks in order: the record's own outcome, then failed entries, then whether all entries
    /// applied.
    /// </summary>
    private void Report(HeldCatalog catalog) {
      if (catalog.Outcome == CatalogBulkOutcome.Failed) {
        _reporter.Failed(catalog.Record,catalog.Message);
        return;
      }
      if (catalog.Outcome == CatalogBulkOutcome.NotSent) {
        _reporter.NotSent(catalog.Record,catalog.Message);
        return;
      }
      // Groups failed entries by step and message, so one message lists all locations rejected for
      // the same reason.
      List<string> failures = catalog.Entries
        .Where(entry => entry.Outcome == CatalogBulkOutcome.Failed)
        .GroupBy(entry => (entry.Step,entry.Message))
        .Select(failure => string.Format(ShopifyRsrc.CATALOG_UPDATE_ERROR,failure.Key.Step,string.Join(", ",failure.Select(entry => entry.LocationId)),catalog.CatalogId,Environment.NewLine,failure.Key.Message))
        .ToList();
      if (failures.Count > 0) {
        _reporter.Failed(catalog.Record,string.Join(Environment.NewLine,failures));
        return;
      }
      // A record with no entries reports as applied, as in update mode when the catalog already
      // held all its locations.
      ContextEntry unsent = catalog.Entries.FirstOrDefault(entry => entry.Outcome != CatalogBulkOutcome.Applied);
      if (unsent == null) {
        _reporter.Applied(catalog.Record,true);
        return;
      }
      // For example, an applied add and an unsent remove report the remove's message plus "add" as
      // the part already sent.
      List<string> sent = catalog.Entries.Where(entry => entry.Outcome == CatalogBulkOutcome.Applied).Select(entry => entry.Step).Distinct().ToList();
      _reporter.NotSent(catalog.Record,sent.Count == 0 ? unsent.Message : unsent.Message + " " + string.Format(ShopifyRsrc.BULK_RECORD_PART_SENT,string.Join(", ",sent)));
    }
  }

  internal sealed class HeldCatalog {
    internal HeldCatalog(Transaction record,string catalogId,string catalogName,IReadOnlyList<string> locationIds) {
      Record = record;
      // An empty ID is stored as null, so Resolve looks the catalog up by name.
      CatalogId = string.IsNullOrEmpty(catalogId) ? null : catalogId;
      CatalogName = catalogName;
      LocationIds = locationIds;
    }
    internal Transaction Record { get; }
    internal string CatalogId { get; set; }
    internal string CatalogName { get; }
    internal IReadOnlyList<string> LocationIds { get; }
    internal List<ContextEntry> Entries { get; } = new List<ContextEntry>();
    internal CatalogBulkOutcome Outcome { get; private set; }
    internal string Message { get; private set; }
    /// <summary>
    /// Also counts failed entries, so a record fails even when its own outcome was never set.
    /// </summary>
    internal bool HasFailed => Outcome == CatalogBulkOutcome.Failed || Entries.Any(entry => entry.Outcome == CatalogBulkOutcome.Failed);
    internal void Fail(string message) {
      Outcome = CatalogBulkOutcome.Failed;
      Message = message;
    }
    internal void NotSend(string message) {
      Outcome = CatalogBulkOutcome.NotSent;
      Message = message;
    }
  }

  internal sealed class ContextEntry {
    internal ContextEntry(string catalogId,string locationId,string step) {
      CatalogId = catalogId;
      LocationId = locationId;
      Step = step;
    }
    internal string CatalogId { get; }
    internal string LocationId { get; }
    internal string Step { get; }
    internal CatalogBulkOutcome Outcome { get; private set; }
    internal string Message { get; private set; }
    /// <summary>
    /// In update mode one entry can be owned by several records, so its outcome is reported under
    /// each of them.
    /// </summary>
    internal void Own(HeldCatalog catalog) => catalog.Entries.Add(this);
    internal void Apply() => Outcome = CatalogBulkOutcome.Applied;
    internal void Fail(string message) {
      Outcome = CatalogBulkOutcome.Failed;
      Message = message;
    }
    internal void NotSend(string message) {
      Outcome = CatalogBulkOutcome.NotSent;
      Message = message;
    }
  }
}
