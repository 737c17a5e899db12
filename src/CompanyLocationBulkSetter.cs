/*
 * Sets held company locations through Shopify bulk mutations. Run first reads every company, with
 * its contact roles and locations, into in-memory indexes. It then plans each held location as an
 * update of an indexed location or as a create under its company. Plans are sent in rounds in
 * which no two plans share a key. Send stages a create step, then update, shipping address,
 * billing address and tax settings steps, each as one bulk run; callbacks after each step put
 * returned ids and new values into the indexes, so later rounds plan against them. Finally every
 * held location is reported by its settled outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.Resources;
using Pelrobex.Utils;

namespace Pelrobex.Connectors.Shopify
{
    //========================================================================================================================
    /// <summary>
    /// The bulk run's Set step for CompanyLocation.
    /// </summary>
    //========================================================================================================================
    internal sealed class CompanyLocationBulkSetter
    {
        //--------------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// One query for all of it: every company, its contact roles and its locations.
        /// </summary>
        //--------------------------------------------------------------------------------------------------------------------
        internal const string INDEX_QUERY =
            "{ companies { edges { node { id contactRoles { edges { node { id name } } } " +
            "locations { edges { node { id externalId taxSettings { taxExemptions } } } } } } } }";

        /// <summary>
        /// A company's children are sorted by these ordinal id prefixes into contact roles and
        /// locations; any other child is ignored.
        /// </summary>
        private const string CONTACT_ROLE_PREFIX = "gid://shopify/CompanyContactRole/";
        private const string LOCATION_PREFIX = "gid://shopify/CompanyLocation/";

        private readonly IReadOnlyDictionary<string, string> _mutations;
        private readonly eERPUpdateOperation _updateOperation;
        private readonly BulkOperationClient _client;
        private readonly BulkMutationRunner _runner;
        private readonly BulkRunSettings _settings;
        private readonly BulkRecordReporter _reporter;
        private readonly System.Threading.CancellationToken _cancellation;
        /// <summary>
        /// Set at the start of Run and read by ReadIndex and StopReason, so neither may run before
        /// Run has stored it.
        /// </summary>
        private IReadOnlyList<HeldLocation> _all;
        /// <summary>
        /// Companies by gid and locations by gid across all companies, filled by ReadIndex and
        /// extended by Created.
        /// </summary>
        private readonly Dictionary<string, IndexedCompany> _companies = new Dictionary<string, IndexedCompany>(StringComparer.Ordinal);
        private readonly Dictionary<string, IndexedLocation> _locations = new Dictionary<string, IndexedLocation>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of creates whose bulk outcome was Unknown; a later plan sharing any of them fails
        /// with COMPANY_LOCATION_BULK_EARLIER_UNKNOWN instead of being sent.
        /// </summary>
        private readonly HashSet<string> _unknownCreates = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The plan each applied location was sent with, read by Report to write back its ids and
        /// admin role.
        /// </summary>
        private readonly Dictionary<HeldLocation, LocationPlan> _applied = new Dictionary<HeldLocation, LocationPlan>();

        //--------------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        //--------------------------------------------------------------------------------------------------------------------
        #region Constructor

        public CompanyLocationBulkSetter(IReadOnlyDictionary<string, string> mutations,
                                         eERPUpdateOperation updateOperation,
                                         BulkOperationClient client, BulkRunSettings settings,
                                         BulkRecordReporter reporter, System.Threading.CancellationToken cancellation)
        {
            _mutations = mutations;
            _updateOperation = updateOperation;
            _client = client;
            _runner = new BulkMutationRunner(client, settings);
            _settings = settings;
            _reporter = reporter;
            _cancellation = cancellation;
        }

        #endregion Constructor

        //--------------------------------------------------------------------------------------------------------------------
        /// <summary>
        /// Set every held location. A location can only be mutated once per import, and planning it reads the result of
        /// the previous one (a create's returned id is the location a later update targets) - so a repeat within one round
        /// waits for the next, where it sees that result.
        /// </summary>
        //--------------------------------------------------------------------------------------------------------------------
        #region Set

        internal void Run(IReadOnlyList<HeldLocation> held)
        {
            _all = held;

            // When the index read fails, ReadIndex has already settled every held location, so the
            // rounds are skipped and only the reports below run.
            if (ReadIndex())
            {
                // Each pass of the loop is one round; locations held back for a key conflict are
                // planned again next round, against the indexes as the previous round left them.
                List<HeldLocation> pending = held.ToList();

                while (pending.Count > 0)
                {
                    List<LocationPlan> round = new List<LocationPlan>();
                    List<HeldLocation> wait = new List<HeldLocation>();
                    HashSet<string> touched = new HashSet<string>(StringComparer.Ordinal);

                    foreach (HeldLocation location in pending)
                    {
                        LocationPlan plan = Plan(location);

                        if (plan == null)
                        {
                            continue; // planning failed.
                        }

                        // A plan sharing a key with a create of unknown outcome is failed at once.
                        if (plan.Keys.Any(_unknownCreates.Contains))
                        {
                            location.Fail(ShopifyRsrc.COMPANY_LOCATION_BULK_EARLIER_UNKNOWN);
                            continue;
                        }

                        // Keys are added even for a waiting location, so a third plan sharing a
                        // key with either one also waits. The first plan of a round never
                        // conflicts, so wait is always smaller than pending and the loop ends.
                        // Example: two rows for company C with external id E both have key C|E;
                        // the first creates the location, and the second waits, then next round
                        // matches it by external id as an update.
                        bool conflict = plan.Keys.Any(touched.Contains);
                        touched.UnionWith(plan.Keys);

                        if (conflict)
                        {
                            wait.Add(location);
                        }
                        else
                        {
                            round.Add(plan);
                        }
                    }

                    // If a step had to stop, this round's unsent plans and every waiting location
                    // are settled as not sent; NotSend leaves already settled locations untouched.
                    if (!Send(round))
                    {
                        round.ForEach(plan => plan.Held.NotSend(StopReason()));
                        wait.ForEach(location => location.NotSend(StopReason()));
                        break;
                    }

                    pending = wait;
                }
            }

            // Every held location is reported, including those settled by ReadIndex; cancellation
            // is thrown only after all reports, and Finish is reached only when no cancellation
            // was requested.
            foreach (HeldLocation location in held)
            {
                Report(location);
            }

            _cancellation.ThrowIfCancellationRequested();
            _reporter.Finish();
        }

        //--------------------------------------------------------------------------------------------------------------------
        // Read what is already there, without changing anything.
        //--------------------------------------------------------------------------------------------------------------------
        private bool ReadIndex()
        {
            BulkQueryResult result;

            try
            {
                result = new BulkQueryRunner(_client, _settings).Run(INDEX_QUERY, _cancellation);
            }
            catch (OperationCanceledException)
            {
                // A cancelled read settles every held location as not sent rather than failed.
                foreach (HeldLocation location in _all)
                {
                    location.NotSend(ShopifyRsrc.BULK_LINE_CANCELLED);
                }

                return(false);
            }
            catch (Exception exception) when (!(exception is OutOfMemoryException))
            {
                // Any other exception except OutOfMemoryException fails every held location with
                // its message, since no location can be planned without the index.
                foreach (HeldLocation location in _all)
                {
                    location.Fail(string.Format(ShopifyRsrc.COMPANY_LOCATION_BULK_READ_FAILED, exception.Message));
                }

                return(false);
            }

            foreach (Newtonsoft.Json.Linq.JObject companyNode in result.Roots)
            {
                string companyGid = (string) companyNode["id"];
                // One company's children are listed once and split below into contact roles and
                // locations.
                List<Newtonsoft.Json.Linq.JObject> children = result.ChildrenOf(companyGid).ToList();

                // The admin role id is the first contact role whose name IsLocationAdminRole
                // accepts, or null if none does; Report writes it back for every applied location.
                IndexedCompany company = new IndexedCompany(companyGid,
                    children.Where(child => ((string) child["id"]).StartsWith(CONTACT_ROLE_PREFIX, StringComparison.Ordinal) &&
                                            CompanyLocationWriter.IsLocationAdminRole((string) child["name"]))
                            .Select(child => (string) child["id"]).FirstOrDefault());

                _companies[companyGid] = company;

                foreach (Newtonsoft.Json.Linq.JObject locationNode in children.Where(child =>
                    ((string) child["id"]).StartsWith(LOCATION_PREFIX, StringComparison.Ordinal)))
                {
                    // Each location is registered by gid and on its company, so Plan can find it
                    // by LocationId or by external id; a location with no exemptions gets an empty
                    // list.
                    Add(new IndexedLocation((string) locationNode["id"], company, (string) locationNode["externalId"],
                        locationNode.SelectTokens("taxSettings.taxExemptions[*]")
                                    .Select(exemption => (string) exemption)));
                }
            }

            return(true);
        }

        //--------------------------------------------------------------------------------------------------------------------
        // Work out what one location needs.
        //--------------------------------------------------------------------------------------------------------------------
        private LocationPlan Plan(HeldLocation location)
        {
            CompanyLocationWriter.LocationRow row = location.Row;
            IndexedCompany company;

            // company stays null when the held company gid is not in the index; each branch below
            // deals with that case.
            _companies.TryGetValue(location.CompanyGid, out company);

            try
            {
                // A given location id must be in the index and belong to the held company; the
                // reference test also fails when company is null, and no external id or insert
                // check applies on this path.
                if (row.LocationId != null)
                {
                    // the folder is told which location this is.
                    if (!_locations.TryGetValue(CompanyLocationWriter.LocationGid(row), out IndexedLocation given))
                    {
                        throw new ShopifyException(string.Format(
                            ShopifyRsrc.COMPANY_LOCATION_NOT_FOUND, row.LocationId));
                    }

                    if (!ReferenceEquals(given.Company, company))
                    {
                        throw new ShopifyException(string.Format(ShopifyRsrc.COMPANY_LOCATION_WRONG_COMPANY,
                            row.LocationId, given.Company.Id, row.CompanyId));
                    }

                    return(new LocationPlan(location, given, company));
                }

                if (company == null)
                {
                    throw new ShopifyException(string.Format(
                        ShopifyRsrc.COMPANY_LOCATION_COMPANY_NOT_FOUND, row.CompanyId));
                }

                if (row.ExternalId != null)
                {
                    // Ordinal external id match within this company only: more than one match is
                    // ambiguous, exactly one becomes an update, and none falls through to a
                    // create.
                    List<IndexedLocation> matches = company.Locations.Where(candidate =>
                        string.Equals(candidate.ExternalId, row.ExternalId, StringComparison.Ordinal)).ToList();

                    if (matches.Count > 1)
                    {
                        throw new ShopifyException(string.Format(
                            ShopifyRsrc.COMPANY_LOCATION_EXTERNAL_ID_AMBIGUOUS,
                            row.CompanyId, matches.Count, row.ExternalId));
                    }

                    if (matches.Count == 1)
                    {
                        // Any ShopifyException from RequireUpdate is caught below and fails the
                        // location like the other checks.
                        CompanyLocationWriter.RequireUpdate(_updateOperation, matches[0].Id);
                        return(new LocationPlan(location, matches[0], company));
                    }
                }

                // A create is planned only when the update operation allows Insert; its Existing
                // is null, and LocationId stays null until Created sets it.
                if (!CompanyLocationWriter.Allows(_updateOperation, eERPUpdateOperation.Insert))
                {
                    throw new ShopifyException(string.Format(
                        ShopifyRsrc.COMPANY_LOCATION_INSERT_NOT_ALLOWED, row.CompanyId));
                }

                return(new LocationPlan(location, null, company));
            }
            catch (ShopifyException exception)
            {
                // Every planning failure settles the location here, and null tells Run to skip it.
                location.Fail(exception.Message);
                return(null);
            }
        }

        //--------------------------------------------------------------------------------------------------------------------
        // Send the locations one step at a time.
        //--------------------------------------------------------------------------------------------------------------------
        private bool Send(List<LocationPlan> round)
        {
            // A create owns its address and tax settings; only an update has them changed in two steps.
            if (!Stage(round.Where(plan => plan.Existing == null),
                "CompanyLocationCreate", "create",
                plan => CompanyLocationWriter.CreateVariables(plan.Row, plan.Company.Id),
                Created,
                plan => _unknownCreates.UnionWith(plan.Keys)))
            {
                return(false);
            }

            // A location created here is done, whatever the update steps below do.
            foreach (LocationPlan plan in round.Where(plan => plan.Existing == null && plan.Held.Outcome == HeldLocationOutcome.Pending))
            {
                // Created may have failed a create that returned no id, so only creates still
                // pending are applied; Unknown create outcomes have already added their keys to
                // _unknownCreates.
                plan.Held.Apply();
                _applied[plan.Held] = plan;
            }

            // All update steps share one list; Stage skips any plan an earlier step failed or left
            // unsent, so a failed step stops the later steps only for that location.
            List<LocationPlan> updates = round.Where(plan => plan.Existing != null).ToList();

            // The steps run in this order and && stops at the first Stage that returns false. Both
            // address steps use one mutation and the step name address, which NotSend lists once.
            // Tax settings start from the exemptions the index holds for the location.
            if (!(Stage(updates,
                       "CompanyLocationUpdate", "update",
                       plan => CompanyLocationWriter.UpdateVariables(plan.Row, plan.LocationId),
                       Updated) &&
                   Stage(updates,
                       "CompanyLocationAssignAddress", "address",
                       plan => CompanyLocationWriter.ShippingAddressVariables(plan.Row, plan.LocationId), null) &&
                   Stage(updates,
                       "CompanyLocationAssignAddress", "address",
                       plan => CompanyLocationWriter.BillingAddressVariables(plan.Row, plan.LocationId), null) &&
                   Stage(updates,
                       "CompanyLocationTaxSettingsUpdate", "tax settings",
                       plan => CompanyLocationWriter.TaxSettingsVariables(plan.Row, plan.LocationId,
                                                                          plan.Existing.TaxExemptions),
                       TaxSettingsSet)))
            {
                return(false);
            }

            // A plan still pending passed every step it had lines for; a plan whose variables were
            // null for every step is applied with no request sent.
            foreach (LocationPlan plan in round.Where(plan => plan.Held.Outcome == HeldLocationOutcome.Pending))
            {
                plan.Held.Apply();
                _applied[plan.Held] = plan;
            }

            return(true);
        }

        //--------------------------------------------------------------------------------------------------------------------
        // One step for the locations that still want it - returns false when the run has to stop.
        //--------------------------------------------------------------------------------------------------------------------
        private bool Stage(IEnumerable<LocationPlan> plans, string importId, string step,
                           Func<LocationPlan, Newtonsoft.Json.Linq.JObject> variables,
                           Action<LocationPlan, Newtonsoft.Json.Linq.JObject> applied,
                           Action<LocationPlan> unknown = null)
        {
            // Only pending plans take part; a plan whose variables come back null is left out of
            // this step but stays pending.
            List<LocationPlan> pending = plans.Where(plan => plan.Held.Outcome == HeldLocationOutcome.Pending).ToList();
            List<BulkLine> lines = pending.Select(plan => new { plan, variables = variables(plan) })
                .Where(item => item.variables != null).Select(item => new BulkLine(item.variables, item.plan)).ToList();

            // With nothing to send, the step succeeds without checking StopReason.
            if (lines.Count == 0)
            {
                return(true);
            }

            // The stop check runs before each step, so a failure in any earlier step or location
            // can halt later steps; every pending plan, including those without a line, is then
            // settled as not sent.
            string stop = StopReason();

            if (stop != null)
            {
                pending.ForEach(plan => plan.Held.NotSend(stop));
                return(false);
            }

            // MaxFileLines is set on the settings to the ceiling of lines over MaxOperations, at
            // least 1: 2500 lines with MaxOperations 1000 give (2500 + 999) / 1000 = 3, and 1 line
            // gives 1.
            _settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);

            _runner.Run(_mutations[importId], lines, _cancellation);

            foreach (BulkLine line in lines)
            {
                LocationPlan plan = (LocationPlan) line.Owner;

                // An applied line records the step on the held location, then passes the returned
                // payload to the step's callback, if any.
                if (line.Outcome == BulkLineOutcome.Applied)
                {
                    plan.Held.Sent(step);
                    applied?.Invoke(plan, line.Payload);
                    continue;
                }

                if (line.Outcome == BulkLineOutcome.NotSent)
                {
                    plan.Held.NotSend(line.Message);
                    continue;
                }

                // An Unknown outcome runs the unknown callback and is then failed like an error;
                // only the create step passes such a callback.
                if (line.Outcome == BulkLineOutcome.Unknown)
                {
                    unknown?.Invoke(plan);
                }

                plan.Held.Fail(string.Format(ShopifyRsrc.COMPANY_LOCATION_REQUEST_ERROR, plan.Row.CompanyId,
                    step, Environment.NewLine, line.Message));
            }

            return(true);
        }

        //--------------------------------------------------------------------------------------------------------------------

        private void Created(LocationPlan plan, Newtonsoft.Json.Linq.JObject payload)
        {
            // The new gid is read from companyLocation.id; a missing payload or id fails the
            // location even though its line was applied.
            string locationId = (string) payload?.SelectToken("companyLocation.id");

            if (string.IsNullOrEmpty(locationId))
            {
                plan.Held.Fail(string.Format(ShopifyRsrc.COMPANY_LOCATION_NO_ID_RETURNED, plan.Row.CompanyId));
                return;
            }

            // The created location is indexed under its company with the row's external id, so a
            // waiting row with the same key finds it next round as an update.
            plan.LocationId = locationId;
            Add(new IndexedLocation(locationId, plan.Company, plan.Row.ExternalId, plan.Row.TaxExemptions ?? Enumerable.Empty<string>()));
        }

        private void Updated(LocationPlan plan, Newtonsoft.Json.Linq.JObject payload)
        {
            // The index keeps the external id just sent, so later rounds match on it; a row
            // without one leaves the indexed value unchanged.
            if (plan.Row.ExternalId != null)
            {
                plan.Existing.ExternalId = plan.Row.ExternalId;
            }
        }

        private void TaxSettingsSet(LocationPlan plan, Newtonsoft.Json.Linq.JObject payload)
        {
            // A copy of the row's exemptions replaces the indexed list for later tax settings
            // steps on this location; null leaves the list unchanged.
            if (plan.Row.TaxExemptions != null)
            {
                plan.Existing.TaxExemptions = plan.Row.TaxExemptions.ToList();
            }
        }

        private void Add(IndexedLocation location)
        {
            // Both lookups Plan relies on are filled here: the gid index and the company's own
            // list.
            _locations[location.Id] = location;
            location.Company.Locations.Add(location);
        }

        //--------------------------------------------------------------------------------------------------------------------
        private string StopReason()
        {
            // Cancellation is checked first, so a cancelled run gives BULK_LINE_CANCELLED even
            // when a failure exists; otherwise a failed held location, from planning or a step,
            // stops the run only when StopAfterFailure is set.
            if (_cancellation.IsCancellationRequested)
            {
                return(ShopifyRsrc.BULK_LINE_CANCELLED);
            }

            return(_settings.StopAfterFailure && _all.Any(location => location.Outcome == HeldLocationOutcome.Failed)
                ? ShopifyRsrc.BULK_LINE_NOT_SENT : null);
        }

        //--------------------------------------------------------------------------------------------------------------------
        private void Report(HeldLocation location)
        {
            switch (location.Outcome)
            {
                case HeldLocationOutcome.Applied:
                    // Send stores a plan in _applied for every location it applies.
                    LocationPlan plan = _applied[location];

                    // location_id is written back for a create and for an update matched by
                    // external id; a row that named its location already has it.
                    if (plan.Existing == null || location.Row.LocationId == null)
                    {
                        CompanyLocationWriter.WriteBack(location.Record, "location_id", plan.LocationId);
                    }

                    // The admin role id may be null when no contact role matched; the flag tells
                    // the reporter whether an existing location was updated.
                    CompanyLocationWriter.WriteBack(location.Record, "location_admin_role_id", plan.Company.AdminRoleId);
                    _reporter.Applied(location.Record, plan.Existing != null);
                    break;

                case HeldLocationOutcome.Failed:
                    _reporter.Failed(location.Record, location.Message);
                    break;

                // Not sent and any other outcome are reported as not sent with the stored message.
                default:
                    _reporter.NotSent(location.Record, location.Message);
                    break;
            }
        }

        #endregion Set

        //====================================================================================================================
        private sealed class IndexedCompany
        {
            /// <summary>
            /// Locations starts empty and grows as Add registers both read and created locations.
            /// </summary>
            internal IndexedCompany(string id, string adminRoleId)
            {
                Id = id;
                AdminRoleId = adminRoleId;
            }

            internal string Id { get; }
            internal string AdminRoleId { get; }
            internal List<IndexedLocation> Locations { get; } = new List<IndexedLocation>();
        }

        //====================================================================================================================
        private sealed class IndexedLocation
        {
            internal IndexedLocation(string id, IndexedCompany company, string externalId, IEnumerable<string> taxExemptions)
            {
                Id = id;
                Company = company;
                ExternalId = externalId;
                TaxExemptions = taxExemptions.ToList();
            }

            internal string Id { get; }
            internal IndexedCompany Company { get; }
            /// <summary>
            /// Settable so Updated and TaxSettingsSet can bring the index up to date after a step.
            /// </summary>
            internal string ExternalId { get; set; }
            internal List<string> TaxExemptions { get; set; }
        }

        //====================================================================================================================
        private sealed class LocationPlan
        {
            /// <summary>
            /// LocationId starts as the existing location's id and is null for a create until
            /// Created fills it.
            /// </summary>
            internal LocationPlan(HeldLocation held, IndexedLocation existing, IndexedCompany company)
            {
                Held = held;
                Existing = existing;
                Company = company;
                LocationId = existing?.Id;

                // Keys name what a plan touches: the existing location's gid and, when the row has
                // an external id, the company gid joined to it by a bar; plans sharing any key are
                // never sent in the same round.
                List<string> keys = new List<string>();

                if (existing != null)
                {
                    keys.Add(existing.Id);
                }

                if (held.Row.ExternalId != null)
                {
                    keys.Add(company.Id + "|" + held.Row.ExternalId); // a company has at most one location with an id
                }

                Keys = keys;
            }

            internal HeldLocation Held { get; }
            internal CompanyLocationWriter.LocationRow Row => Held.Row;
            internal IndexedLocation Existing { get; }
            internal IndexedCompany Company { get; }
            internal string LocationId { get; set; }
            internal IReadOnlyList<string> Keys { get; }
        }
    }
}
