using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pelrobex.Resources;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>Writes held customer records through Shopify bulk operations: the customers,
    /// their addresses, email marketing consent, account invites and metafields, each step
    /// as one bulk mutation over the records that reached it.</summary>
    internal sealed class CustomerBulkSetter
    {
        #region Constructors

        /// <param name="updateOperation">The job's update flags.</param>
        /// <param name="client">The client the bulk operations run on.</param>
        /// <param name="settings">The bulk-run settings; each staged step sets its file line cap on them.</param>
        /// <param name="reporter">Where outcomes are reported.</param>
        /// <param name="cancellation">The job's cancellation.</param>
        public CustomerBulkSetter(eERPUpdateOperation updateOperation,
                                  BulkOperationClient client,
                                  BulkRunSettings settings,
                                  BulkRecordReporter reporter,
                                  CancellationToken cancellation)
        {
            _updateOperation = updateOperation;
            _client = client;
            _runner = new BulkMutationRunner(client, settings);
            _metafields = new BulkMetafieldWriter(client, settings, false, cancellation);
            _settings = settings;
            _reporter = reporter;
            _cancellation = cancellation;
        }

        #endregion

        #region Internal Methods

        /// <summary>Runs the held batch: identifies the customers, writes them in rounds and
        /// reports every record's outcome.</summary>
        /// <param name="held">Every held record.</param>
        internal void Run(IReadOnlyList<HeldCustomer> held)
        {
            // The full batch is kept so that StopReason can see failures from identification or
            // from any earlier round.
            _all = held;

            if (Identify())
            {
                // Only records still pending after identification are placed in rounds. Records
                // failed or not sent there are only reported.
                var rounds = Rounds(held.Where(customer => customer.Outcome == HeldCustomerOutcome.Pending));

                for (int index = 0; index < rounds.Count; index++)
                {
                    //A round that stopped leaves its pending customers and every later round unsent.
                    if (!Send(rounds[index]))
                    {
                        // This skips from the current index, so the round that stopped is included
                        // along with every later one.
                        rounds.Skip(index).SelectMany(round => round).ToList()
                              .ForEach(customer => customer.NotSend(StopReason()));
                        break;
                    }
                }
            }

            foreach (var customer in held)
                Report(customer);

            // Cancellation is raised only after every record has been reported. When it is raised,
            // Finish is not called.
            _cancellation.ThrowIfCancellationRequested();
            _reporter.Finish();
        }

        #endregion

        #region Private Methods

        /// <summary>Reads the shop's customer emails when any record needs an email check,
        /// then resolves the identifier of every pending record.</summary>
        /// <returns>false when the lookup was cancelled; otherwise true.</returns>
        private bool Identify()
        {
            // This stays null when no record needs the email check or when the lookup failed.
            HashSet<string> emails = null;

            if (_all.Any(customer => CustomerGraphQlWriter.NeedsEmailCheck(customer.Record, _updateOperation)))
            {
                try
                {
                    var query = new BulkQueryRunner(_client, _settings).Run(EMAIL_QUERY, _cancellation);

                    // Emails are trimmed, nulls are dropped and matching ignores case. The lookup
                    // below trims as well, so surrounding spaces never cause a mismatch.
                    emails = new HashSet<string>(query.Objects.Select(item => ((string)item.SelectToken("defaultEmailAddress.emailAddress"))?.Trim())
                                                      .Where(email => email != null), StringComparer.OrdinalIgnoreCase);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled lookup marks every record as not sent and skips all rounds.
                    _all.ToList().ForEach(customer => customer.NotSend(ShopifyRsrc.BULK_LINE_CANCELLED));
                    return false;
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    //A failed lookup fails the records that needed it, not the whole run.
                    var failedMessage = string.Format(ShopifyRsrc.CUSTOMER_BULK_EMAIL_READ_FAILED, ex.Message);
                    _all.Where(customer => CustomerGraphQlWriter.NeedsEmailCheck(customer.Record, _updateOperation))
                        .ToList().ForEach(customer => customer.Fail(failedMessage));
                }
            }

            foreach (var customer in _all.Where(customer => customer.Outcome == HeldCustomerOutcome.Pending))
            {
                try
                {
                    customer.Identifier = CustomerGraphQlWriter.Identifier(customer.Record, _updateOperation, email => emails.Contains(email.Trim()));
                }
                catch (ShopifyException ex)
                {
                    //An identifier problem fails this record only.
                    customer.Fail(ex.Message);
                }
            }

            return true;
        }

        /// <summary>Splits the customers into rounds so that no two records with the same id
        /// or email are written in the same round.</summary>
        private static List<List<HeldCustomer>> Rounds(IEnumerable<HeldCustomer> customers)
        {
            // Counts how many earlier customers had each key. That count is the round a customer
            // goes into.
            var identifiersSeen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var rounds = new List<List<HeldCustomer>>();

            foreach (var customer in customers)
            {
                // The key is the identifier's id if there is one, otherwise the trimmed email with
                // an "email:" prefix that keeps it apart from ids. A customer with neither always
                // lands in round 0.
                var key = (string)customer.Identifier?["id"] ?? (customer.Record.Email == null ? null : "email:" + customer.Record.Email.Trim());
                var priorCount = 0;

                if (key != null)
                {
                    identifiersSeen.TryGetValue(key, out priorCount);
                    identifiersSeen[key] = priorCount + 1;
                }

                // A key's count grows by one per customer, so it is never more than one past the
                // last round. For example, three records with the same email go to rounds 0, 1 and
                // 2.
                if (priorCount == rounds.Count)
                    rounds.Add(new List<HeldCustomer>());

                rounds[priorCount].Add(customer);
            }

            return rounds;
        }

        /// <summary>Writes the round's customers, their addresses, consent, invites and
        /// metafields, and marks each record Applied once everything asked of it has been written.</summary>
        private bool Send(List<HeldCustomer> round)
        {
            if (!Stage(round,
                       CustomerGraphQlWriter.CustomerSetMutation(round.Any(customer => customer.Record.MatchesAddresses)), CUSTOMER_STEP,
                       customer => CustomerGraphQlWriter.CustomerSetVariables(customer.Record, customer.Identifier),
                       CustomerSet, (customer, detail) => string.Format(ShopifyRsrc.CUSTOMER_SET_ERROR, Environment.NewLine, detail)))
            {
                return false;
            }

            //One bulk step per address position.
            int slots = round.Max(customer => customer.Record.Addresses.Count);

            for (int slot = 0; slot < slots; slot++)
            {
                if (!SendAddresses(round, slot))
                    return false;
            }

            // The steps short-circuit: once a step stops, the later steps are not staged.
            if (!Stage(round, EMAIL_CONSENT_MUTATION, "email marketing consent", customer => CustomerGraphQlWriter.ConsentVariables(customer.Record, customer.Customer, customer.CustomerGid), null, StepError("email marketing consent")) ||
                !Stage(round, INVITE_MUTATION, "account invite", customer => CustomerGraphQlWriter.SendsInvite(customer.Record, customer.Customer) ? CustomerGraphQlWriter.InviteVariables(customer.CustomerGid) : null, null, StepError("account invite")) ||
                !SendMetafields(round))
            {
                return false;
            }

            // Only customers still pending are marked Applied. Those that failed or went unsent in
            // any step keep that outcome.
            round.Where(customer => customer.Outcome == HeldCustomerOutcome.Pending)
                 .ToList().ForEach(customer => customer.Apply());

            return true;
        }

        private void CustomerSet(HeldCustomer customer, BulkLine line)
        {
            var payload = line.Payload?[CUSTOMER_STEP];
            // A missing payload, a null payload or an empty id all fail the record.
            var id = CustomerGraphQlWriter.IsNull(payload) ? null : (string)payload["id"];

            if (string.IsNullOrEmpty(id))
                customer.Fail(ShopifyRsrc.CUSTOMER_NO_ID_RETURNED);
            else
            {
                customer.Written(payload, id);
                CustomerGraphQlWriter.WriteBack(customer.Record.Transaction, "id", customer.CustomerId);
            }
        }

        /// <summary>Writes the address at one position for every pending round-mate that has
        /// one; each planned request is staged as a create or an update.</summary>
        private bool SendAddresses(List<HeldCustomer> round, int slot)
        {
            var requests = new Dictionary<HeldCustomer, AddressRequest>();

            foreach (var customer in round.Where(customer => customer.Outcome == HeldCustomerOutcome.Pending && slot < customer.Record.Addresses.Count))
            {
                var request = customer.Addresses.Plan(customer.Record.Addresses[slot], customer.CustomerGid);

                // A plan with no mutation needs no request, so the address is recorded as written
                // at once.
                if (request.Mutation == null)
                    AddressWritten(customer, slot, request, null);
                else
                    requests[customer] = request;
            }

            const string CREATE = "mutation customerAddressCreate($customerId: ID!, $address: MailingAddressInput!, $setAsDefault: Boolean) { customerAddressCreate(customerId: $customerId, address: $address, setAsDefault: $setAsDefault) { address { id } userErrors { field message } } }";

            const string UPDATE = "mutation customerAddressUpdate($customerId: ID!, $addressId: ID!, $address: MailingAddressInput!, $setAsDefault: Boolean) { customerAddressUpdate(customerId: $customerId, addressId: $addressId, address: $address, setAsDefault: $setAsDefault) { address { id } userErrors { field message } } }";

            // Creates are staged before updates, each as its own bulk step. An empty group sends
            // nothing and does not stop the round.
            foreach (var mutation in new[] { CREATE, UPDATE })
            {
                var stage = requests.Where(request => request.Value.Mutation == mutation).Select(request => request.Key).ToList();

                if (!Stage(stage, mutation, "address", customer => requests[customer].Variables,
                           (customer, line) => AddressWritten(customer, slot, requests[customer], line.Payload), StepError("address")))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Records a written address and, for the default address, writes its id
        /// back to the record.</summary>
        private static void AddressWritten(HeldCustomer customer, int slot, AddressRequest request, JObject payload)
        {
            var address = customer.Record.Addresses[slot];
            var addressGid = customer.Addresses.Written(address, request, payload);

            if (address.IsDefaultAddress)
                CustomerGraphQlWriter.WriteBack(customer.Record.Transaction, "def_addressid", CustomerGraphQlWriter.NumericId(addressGid));
        }

        /// <summary>Sends every pending round-mate's metafields through the bulk metafield
        /// writer and resolves the results per customer.</summary>
        private bool SendMetafields(List<HeldCustomer> round)
        {
            var customers = round.Where(customer => customer.Outcome == HeldCustomerOutcome.Pending && customer.Record.Metafields.Count > 0).ToList();

            if (customers.Count == 0)
                return true;

            var stop = StopReason();
            if (stop != null)
            {
                customers.ForEach(customer => customer.NotSend(stop));
                return false;
            }

            var writes = customers.SelectMany(customer => customer.Record.Metafields.Select(slot => new MetafieldWrite(customer.CustomerGid, slot.Namespace, slot.Key, slot.Type, slot.Value,
                                                                                                                        customer))).ToList();
            _metafields.Run(writes);

            foreach (var group in writes.GroupBy(write => (HeldCustomer)write.Owner))
            {
                var slotErrors = group.Where(write => write.Error != null).ToList();

                if (slotErrors.Count == 0)
                {
                    group.Key.Sent(METAFIELD_STEP);
                    continue;
                }

                var detail = string.Join(Environment.NewLine, slotErrors.Select(write => string.Format(ShopifyRsrc.METAFIELD_SLOT_WRITE_ERROR, CUSTOMER_STEP, write.Namespace, write.Key,
                                                                                                         write.OwnerId, write.Error)));

                // If every error is a not-sent or cancelled marker, the customer is left not sent
                // rather than failed.
                if (slotErrors.All(write => write.Error == ShopifyRsrc.BULK_LINE_NOT_SENT || write.Error == ShopifyRsrc.BULK_LINE_CANCELLED))
                    group.Key.NotSend(detail);
                else
                    group.Key.Fail(detail);
            }

            return true;
        }

        /// <summary>Stages a step's mutation over the pending customers that have variables
        /// for it, runs it and resolves each line's outcome.</summary>
        /// <param name="failure">Turns a failed line's detail into the customer's failure message.</param>
        private bool Stage(IEnumerable<HeldCustomer> customers, string mutation, string step, Func<HeldCustomer, JObject> variables, Action<HeldCustomer, BulkLine> applied, Func<HeldCustomer, string, string> failure)
        {
            var stage = customers.Where(customer => customer.Outcome == HeldCustomerOutcome.Pending).ToList();
            // A customer whose variables are null has nothing to send in this step and stays
            // pending.
            var lines = stage.Select(customer => new { Customer = customer, Variables = variables(customer) })
                             .Where(item => item.Variables != null)
                             .Select(item => new BulkLine(item.Variables, item.Customer)).ToList();

            if (lines.Count == 0)
                return true;

            // The stop check runs only when there are lines, so a step with nothing to send never
            // halts the round.
            var stop = StopReason();
            if (stop != null)
            {
                stage.ForEach(customer => customer.NotSend(stop));
                return false;
            }

            // Caps lines per file at the ceiling of lines over MaxOperations, with a minimum of 1.
            // For example, 250 lines with MaxOperations 100 gives 3.
            _settings.MaxFileLines = Math.Max(1, (lines.Count + _settings.MaxOperations - 1) / _settings.MaxOperations);
            _runner.Run(mutation, lines, _cancellation);

            foreach (var line in lines)
            {
                var customer = (HeldCustomer)line.Owner;

                if (line.Outcome == BulkLineOutcome.Applied)
                {
                    customer.Sent(step);
                    applied?.Invoke(customer, line);
                }
                else if (line.Outcome == BulkLineOutcome.NotSent)
                    customer.NotSend(line.Message);
                else
                    customer.Fail(failure(customer, line.UserErrors != null && line.UserErrors.Count > 0 ? CustomerGraphQlWriter.Describe(line.UserErrors) : line.Message));
            }

            return true;
        }

        /// <summary>The failure prefix the per-record path puts on its own step failures.</summary>
        private static Func<HeldCustomer, string, string> StepError(string step) => (customer, detail) => CustomerGraphQlWriter.StepError(customer.CustomerId, step).Invoke(detail);

        /// <summary>Why the run stops: cancellation, or a failed record when the settings stop
        /// after a failure — null while the run can continue.</summary>
        private string StopReason()
        {
            if (_cancellation.IsCancellationRequested)
                return ShopifyRsrc.BULK_LINE_CANCELLED;

            // Any failed record in the whole batch counts here, including one from identification
            // or an earlier round.
            return _settings.StopAfterFailure && _all.Any(customer => customer.Outcome == HeldCustomerOutcome.Failed) ? ShopifyRsrc.BULK_LINE_NOT_SENT : null;
        }

        /// <summary>Reports one held customer's outcome.</summary>
        private void Report(HeldCustomer customer)
        {
            switch (customer.Outcome)
            {
                case HeldCustomerOutcome.Applied:
                    _reporter.Applied(customer.Record.Transaction, false);
                    break;
                case HeldCustomerOutcome.Failed:
                    _reporter.Failed(customer.Record.Transaction, customer.Message);
                    break;
                // This covers not-sent records and any still left pending.
                default:
                    _reporter.NotSent(customer.Record.Transaction, customer.Message);
                    break;
            }
        }

        #endregion

        #region Constants

        internal const string EMAIL_QUERY = "{ customers { edges { node { id defaultEmailAddress { emailAddress } } } } }";

        const string EMAIL_CONSENT_MUTATION = "mutation customerEmailMarketingConsentUpdate($input: CustomerEmailMarketingConsentUpdateInput!) { customerEmailMarketingConsentUpdate(input: $input) { userErrors { code field message } } }";
        const string INVITE_MUTATION = "mutation customerSendAccountInviteEmail($customerId: ID!) { customerSendAccountInviteEmail(customerId: $customerId) { userErrors { code field message } } }";

        const string CUSTOMER_STEP = "customer";
        const string METAFIELD_STEP = "metafields";

        #endregion

        #region Private Fields

        readonly eERPUpdateOperation _updateOperation;
        readonly BulkOperationClient _client;
        readonly BulkMutationRunner _runner;
        readonly BulkMetafieldWriter _metafields;
        readonly BulkRunSettings _settings;
        readonly BulkRecordReporter _reporter;
        readonly CancellationToken _cancellation;

        IReadOnlyList<HeldCustomer> _all;

        #endregion
    }
}
