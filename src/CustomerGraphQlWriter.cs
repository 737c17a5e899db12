// Pages customers into Shopify through the Admin GraphQL API.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Pelrobex.Connectors.Shopify
{
	using Pelrobex.Data.Transform;
	using Pelrobex.JobDefinition;
	using Pelrobex.Resources;
	using Pelrobex.Utils.Services;

	/// <summary>
	/// Pages customers into Shopify through the Admin GraphQL API: one
	/// customerSet mutation per transaction, followed by its addresses, email
	/// marketing consent, account invite and metafields - or, under bulk
	/// mode, held for one bulk operation run at Complete.
	/// </summary>
	internal sealed class CustomerGraphQlWriter : IOutputWriter, IDeferredOutputWriter
	{
		// === customer ===

		/// <summary>
		/// The customer mutation: matches on the identifier given and upserts
		/// in one call.
		/// </summary>
		internal const string CUSTOMER_SET =
			"mutation customerSet($identifier: CustomerSetIdentifiers, $input: CustomerSetInput!) {"
		  + " customerSet(identifier: $identifier, input: $input) {"
		  + " customer { id state defaultEmailAddress { marketingState } defaultAddress { id } }"
		  + " userErrors { code field message } } }";

		/// <summary>
		/// The same customerSet, with the addresses the customer already has
		/// on it, so addresses can be matched to them.
		/// </summary>
		internal const string CUSTOMER_SET_READING_ADDRESSES =
			"mutation customerSet($identifier: CustomerSetIdentifiers, $input: CustomerSetInput!) {"
		  + " customerSet(identifier: $identifier, input: $input) {"
		  + " customer { id state defaultEmailAddress { marketingState } defaultAddress { id }"
		  + " addressesV2(first: 250) { nodes { id address1 address2 city company country countryCodeV2"
		  + " province provinceCode firstName lastName phone zip } } }"
		  + " userErrors { code field message } } }";

		// ==================================================================
		// Addresses
		// ==================================================================

		/// <summary>
		/// Each address is applied separately - customerAddressCreate for an
		/// address the customer does not have, customerAddressUpdate for one
		/// they do.
		/// </summary>
		internal const string ADDRESS_CREATE =
			"mutation customerAddressCreate($customerId: ID!, $address: MailingAddressInput!, $setAsDefault: Boolean) {"
		  + " customerAddressCreate(customerId: $customerId, address: $address, setAsDefault: $setAsDefault) {"
		  + " address { id } userErrors { field message } } }";

		/// <summary>See <see cref="ADDRESS_CREATE" />.</summary>
		internal const string ADDRESS_UPDATE =
			"mutation customerAddressUpdate($customerId: ID!, $addressId: ID!, $address: MailingAddressInput!, $setAsDefault: Boolean) {"
		  + " customerAddressUpdate(customerId: $customerId, addressId: $addressId, address: $address, setAsDefault: $setAsDefault) {"
		  + " address { id } userErrors { field message } } }";

		/// <summary>
		/// The email marketing consent call, sent only when it would change
		/// something.
		/// </summary>
		internal const string CONSENT_UPDATE =
			"mutation customerEmailMarketingConsentUpdate($input: CustomerEmailMarketingConsentUpdateInput!) {"
		  + " customerEmailMarketingConsentUpdate(input: $input) { userErrors { code field message } } }";

		/// <summary>
		/// The account invite, sent only where the record asks for it and the
		/// customer is still awaiting the invite.
		/// </summary>
		internal const string SEND_INVITE =
			"mutation customerSendAccountInviteEmail($customerId: ID!) {"
		  + " customerSendAccountInviteEmail(customerId: $customerId) { userErrors { code field message } } }";

		/// <summary>
		/// The email lookup run up front where the update operation needs to
		/// know whether the customer exists.
		/// </summary>
		internal const string FIND_BY_EMAIL =
			"query customerByIdentifier($identifier: CustomerIdentifierInput!) {"
		  + " customerByIdentifier(identifier: $identifier) { id } }";

		/// <summary>
		/// The customer fields read back.
		/// </summary>
		private const string CUSTOMER_SELECTION =
			"id state defaultEmailAddress { marketingState } defaultAddress { id }";

		/// <summary>
		/// The step names a customer's additional work is reported under.
		/// </summary>
		internal const string ADDRESS_STEP = "address";

		/// <summary>See <see cref="ADDRESS_STEP" />.</summary>
		internal const string CONSENT_STEP = "email marketing consent";

		/// <summary>See <see cref="ADDRESS_STEP" />.</summary>
		internal const string INVITE_STEP = "account invite";

		private const string SUBSCRIBED = "SUBSCRIBED";

		private const string UNSUBSCRIBED = "UNSUBSCRIBED";

		private const string NOT_SUBSCRIBED = "NOT_SUBSCRIBED";

		private const string SINGLE_OPT_IN = "SINGLE_OPT_IN";

		/// <summary>
		/// The customer state SendsInvite treats as still awaiting the account invite; the
		/// comparison is exact, so any other or missing state sends no invite.
		/// </summary>
		private const string NOT_INVITED_STATE = "DISABLED";

		private readonly int _maxConcurrentRequests;

		private readonly BulkModeSwitch _bulkMode;

		private readonly int _maxBulkOperations;

		private readonly CancellationToken _cancellation;

		private TransformDefinition _tfmDef;

		private ShopifyIOControllerAdapter _adapter;

		private ITransformAuditController _auditController;

		private eERPUpdateOperation _updateOperation;

		private MetafieldSlots _slots;

		/// <summary>
		/// Whether the current transaction runs as a bulk operation.
		/// </summary>
		private bool _bulk;

		/// <summary>
		/// The transaction's Addresses and CustomerMetafields rows, held for
		/// Commit.
		/// </summary>
		private readonly List<Transaction> _addressRows = new List<Transaction>();

		private readonly List<Transaction> _metafieldRows = new List<Transaction>();

		/// <summary>
		/// The customers set aside for the job's bulk customerSet operation.
		/// </summary>
		private readonly List<HeldCustomer> _held = new List<HeldCustomer>();

		public CustomerGraphQlWriter(
			int maxConcurrentRequests,
			BulkModeSwitch bulkMode,
			int maxBulkOperations,
			CancellationToken cancellation
		)
		{
			_maxConcurrentRequests = maxConcurrentRequests;
			_bulkMode = bulkMode;
			_maxBulkOperations = maxBulkOperations;
			_cancellation = cancellation;
		}

		/// <param name="tfmDefinition">The transform; its update operation option is read here.</param>
		/// <param name="ioController">The Shopify adapter.</param>
		/// <param name="transactionExportSequence">Unused.</param>
		/// <param name="wrcRecordCache">Unused.</param>
		/// <param name="auditController">Transform/Transactions audit recorder.</param>
		public void InitClass(
			TransformDefinition tfmDefinition,
			IOControllerAdapter ioController,
			List<string> transactionExportSequence,
			WriteRecordCache wrcRecordCache,
			ITransformAuditController auditController
		)
		{
			_tfmDef = tfmDefinition;
			_adapter = (ShopifyIOControllerAdapter)ioController;
			_auditController = auditController;

			// Read once per InitClass; CheckKeys, Identifier and the bulk setter all decide from
			// this one value.
			_updateOperation =
				_tfmDef.Options.GetProperty<eERPUpdateOperation>(GlobalResources.SYS_CONNECT_UPDATE_OP_OPT);
		}

		/// <summary>
		/// Resets for a new transaction.
		/// </summary>
		public void BeginTransaction()
		{
			_addressRows.Clear();
			_metafieldRows.Clear();
		}

		/// <param name="output">
		/// Addresses and CustomerMetafields rows are held for Commit to apply,
		/// each row's data once; any other row decides whether the
		/// transaction runs as a bulk operation.
		/// </param>
		public void WriteRecord(Transaction output)
		{
			// Addresses and CustomerMetafields rows are child rows held for Commit; every other
			// TransactionId counts as the customer row.
			List<Transaction> rows =
				output.TransactionId == "Addresses" ? _addressRows
				: output.TransactionId == "CustomerMetafields" ? _metafieldRows
				: null;

			if (rows == null)
			{
				// Only customer rows set this, and BeginTransaction does not clear it, so a
				// transaction without a customer row keeps the previous transaction's setting.
				_bulk = _bulkMode.IsBulk(output);
			}
			else if (!rows.Any(row => ReferenceEquals(row.Data, output.Data)))
			{
				rows.Add(output);
			}
		}

		/// <param name="beingComitted">The transaction.</param>
		/// <param name="configurationServices">Unused.</param>
		public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
		{
			CommitInternal(beingComitted);
		}

		/// <summary>
		/// No WriteRecord cache - records are sent at Commit.
		/// </summary>
		public void WriteCachedRecords() { }

		/// <summary>
		/// No WriteRecord cache - records are sent at Commit, so there are
		/// none here.
		/// </summary>
		public int RecordCount => 0;

		/// <param name="transactionId">Unused.</param>
		public void MoveChild(string transactionId) { }

		public void MoveNextRecord() { }

		public void MoveParent() { }

		/// <summary>
		/// Completes the metafield slots, then runs the held customers as
		/// the job's bulk customerSet operation. With no held customers there
		/// is no operation to run.
		/// </summary>
		public void Complete()
		{
			// The slots are completed before the bulk run, so metafields sent by non-bulk commits
			// are finished first.
			_slots?.Complete();

			if (_held.Count == 0)
			{
				return;
			}

			BulkRunSettings settings = new BulkRunSettings
			{
				MaxOperations = _maxBulkOperations,
				StopAfterFailure = _tfmDef.AuditDefinition.ErrorAction
					== eTransformErrorAction.ABORT_OUT_OF_RETRIES,
				Progress = new BulkProgressLog(_tfmDef, _auditController).Write,
			};

			// This runs once, after every commit, over all customers held across the job's
			// transactions.
			new CustomerBulkSetter(
				_updateOperation,
				new BulkOperationClient(_adapter),
				settings,
				new BulkRecordReporter(_tfmDef, _auditController),
				_cancellation
			).Run(_held);
		}

		public void Abandon()
		{
			_slots?.Abandon();
		}

		/// <summary>
		/// One customer - through to the result and its write-backs, or one
		/// held for the customerSet bulk operation.
		/// </summary>
		private void CommitInternal(Transaction transaction)
		{
			CustomerRecord record = CustomerRecord.Read(
				transaction,
				_addressRows,
				_metafieldRows
			);

			// Keys are checked now so that a record the update operation cannot accept fails at
			// its own commit rather than inside the bulk run. Held records get no write-back or
			// audit entry here.
			if (_bulk)
			{
				CheckKeys(record, _updateOperation);
				_held.Add(new HeldCustomer(record));
				return;
			}

			// The customer's existing addresses are read back only for records that match
			// addresses; every other record uses the shorter mutation.
			bool readAddresses = record.MatchesAddresses;

			// This can throw, or post an email lookup, before customerSet is sent.
			JObject identifier = Identifier(
				record,
				_updateOperation,
				EmailExists
			);

			JObject result =
				Post(CustomerSetMutation(readAddresses), CustomerSetVariables(record, identifier), "customerSet", detail =>
						string.Format(ShopifyRsrc.CUSTOMER_SET_ERROR, Environment.NewLine, detail)
				) as JObject;

			// The result is null when the response has no object at data.customerSet.
			JToken customerToken = result == null ? null : result["customer"];
			string customerGid = IsNull(customerToken) ? null : (string)customerToken["id"];

			// Nothing has been written back yet, so a response without an id leaves the record
			// untouched.
			if (string.IsNullOrEmpty(customerGid))
			{
				throw new ShopifyGraphQLException(ShopifyRsrc.CUSTOMER_NO_ID_RETURNED);
			}

			string customerId = NumericId(customerGid);

			// The id is written back before the later steps, so a failure in one of them still
			// leaves the id on the record.
			WriteBack(transaction, "id", customerId);

			// Addresses go before consent and the invite. A failing address stops the remaining
			// steps, and that failure names the customer and the address step.
			WriteAddresses(record, customerToken, customerGid, customerId);

			// Email marketing consent: only where the record asked, and the
			// customer is not already in the asked-for state.
			JObject consentInput = ConsentVariables(record, customerToken, customerGid);

			if (consentInput != null)
			{
				Post(CONSENT_UPDATE, consentInput, "customerEmailMarketingConsentUpdate",
					StepError(customerId, CONSENT_STEP)
				);
			}

			// The account invite: only for a customer that is still awaiting the
			// invite.
			if (SendsInvite(record, customerToken))
			{
				Post(SEND_INVITE, InviteVariables(customerGid), "customerSendAccountInviteEmail",
					StepError(customerId, INVITE_STEP)
				);
			}

			// The slots are only created here, so a job where no record has metafields never
			// creates them.
			if (record.Metafields.Count > 0)
			{
				Slots.Send(record.Metafields, customerGid, transaction);
			}

			// Once the slots exist, every later record is reported through them, including records
			// with no metafields of their own.
			_slots?.Report(transaction);

			// Recorded as an insert whether customerSet created the customer or matched an
			// existing one.
			_auditController.OnInsert(_tfmDef.TransformId, transaction);
		}

		/// <summary>
		/// Fails a record whose keys the update operation does not allow: a
		/// customer id where updates are not allowed, or no GID and no email
		/// where inserts are not allowed.
		/// </summary>
		internal static void CheckKeys(CustomerRecord record, eERPUpdateOperation updateOperation)
		{
			// Any customer id is refused when updates are not allowed, even if no customer with
			// that id exists.
			if (!Allows(updateOperation, eERPUpdateOperation.UPDATE) && record.CustomerId != null)
			{
				throw new ShopifyException(
					string.Format(ShopifyRsrc.CUSTOMER_INSERT_NOT_ALLOWED, record.CustomerId)
				);
			}

			// With inserts not allowed, a GID or an email is needed to match an existing customer.
			if (
				!Allows(updateOperation, eERPUpdateOperation.INSERT) &&
				record.CustomerGid == null &&
				record.Email == null
			)
			{
				throw new ShopifyException(ShopifyRsrc.CUSTOMER_UPDATE_NEEDS_KEY);
			}
		}

		/// <summary>
		/// Which identifier customerSet matches the customer on: none where
		/// updates are not allowed, else the customer's GID, else its email -
		/// looked up first where the update operation needs the customer to
		/// exist.
		/// </summary>
		internal static JObject Identifier(
			CustomerRecord record,
			eERPUpdateOperation updateOperation,
			Func<string, bool> emailExists
		)
		{
			// Checked again here so that a disallowed key throws before any request, including the
			// email lookup, is sent.
			CheckKeys(record, updateOperation);

			// Without an identifier, customerSet is given nothing to match on.
			if (!Allows(updateOperation, eERPUpdateOperation.UPDATE))
			{
				return null;
			}

			// The GID takes precedence over the email when the record has both.
			if (record.CustomerGid != null)
			{
				return new JObject { new JProperty("id", record.CustomerGid) };
			}

			// Only reached when inserts are allowed, because CheckKeys has already thrown for a
			// record with neither key otherwise.
			if (record.Email == null)
			{
				return null;
			}

			// The lookup runs only when inserts are not allowed; otherwise customerSet is left to
			// match on the email alone.
			if (NeedsEmailCheck(record, updateOperation) && !emailExists(record.Email))
			{
				throw new ShopifyException(
					string.Format(ShopifyRsrc.CUSTOMER_UPDATE_NOT_FOUND, record.Email)
				);
			}

			return new JObject { new JProperty("email", record.Email) };
		}

		/// <param name="email">The email customerByIdentifier looks for.</param>
		private bool EmailExists(string email)
		{
			// True when data.customerByIdentifier is non-null. A failed lookup throws rather than
			// returning false.
			return !IsNull(
				Post(
					FIND_BY_EMAIL,
					new JObject
					{
						new JProperty(
							"identifier",
							new JObject { new JProperty("emailAddress", email) }
						)
					},
					"customerByIdentifier",
					detail =>
						string.Format(
							ShopifyRsrc.CUSTOMER_LOOKUP_ERROR,
							email,
							Environment.NewLine,
							detail
						)
				)
			);
		}

		/// <summary>Email lookup only where inserts are not allowed and only the email identifies the customer.</summary>
		internal static bool NeedsEmailCheck(CustomerRecord record, eERPUpdateOperation updateOperation)
		{
			return !Allows(updateOperation, eERPUpdateOperation.INSERT)
				&& record.CustomerGid == null
				&& record.Email != null;
		}

		/// <summary>The customerSet mutation a record of this shape sends.</summary>
		internal static string CustomerSetMutation(bool readAddresses)
		{
			return readAddresses ? CUSTOMER_SET_READING_ADDRESSES : CUSTOMER_SET;
		}

		/// <summary>The customerSet variables: the identifier and the input.</summary>
		internal static JObject CustomerSetVariables(CustomerRecord record, JObject identifier)
		{
			return new JObject
			{
				new JProperty("identifier", identifier),
				new JProperty("input", record.Input),
			};
		}

		/// <summary>
		/// Applies the record's addresses to the customer, writing the default
		/// address's id back to the record.
		/// </summary>
		private void WriteAddresses(CustomerRecord record, JToken customer, string customerGid, string customerId)
		{
			CustomerAddressBook addresses = new CustomerAddressBook(customer);
			Func<string, string> describe = StepError(customerId, ADDRESS_STEP);

			foreach (CustomerAddress input in record.Addresses)
			{
				AddressRequest request = addresses.Plan(input, customerGid);

				// Plan can return no mutation for an address; Written is then given a null
				// payload.
				JToken payload = request.Mutation == null
					? null
					: Post(request.Mutation, request.Variables, request.Field, describe);

				string stored = addresses.Written(input, request, payload);

				// Every input marked as default is written back, so when several are marked, the
				// last one's id stays.
				if (input.IsDefaultAddress)
				{
					WriteBack(record.Transaction, "def_addressid", NumericId(stored));
				}
			}
		}

		/// <summary>
		/// The consent update the record needs, if any: none where the record
		/// does not say, the customer has no email address, or the customer is
		/// already in the asked-for state.
		/// </summary>
		internal static JObject ConsentVariables(CustomerRecord record, JToken customer, string customerGid)
		{
			// A null AcceptsMarketing means the record does not say, and nothing is sent. A
			// customer without a default email address gets no consent call.
			if (record.AcceptsMarketing == null || IsNull(customer["defaultEmailAddress"]))
			{
				return null;
			}

			// Any state not matched below, including a missing one, gets the update.
			bool subscribed = (bool)record.AcceptsMarketing;
			string state = (string)
				customer.SelectToken("defaultEmailAddress.marketingState");

			// An unsubscribe never goes against a customer who already unsubscribed
			// or was never a subscriber, nor a subscribe against one already
			// subscribed.
			if (subscribed ? state == SUBSCRIBED : state == UNSUBSCRIBED || state == NOT_SUBSCRIBED)
			{
				return null;
			}

			// A subscribe is always sent at single opt-in level; an unsubscribe carries no opt-in
			// level.
			JObject consent = subscribed
				? new JObject
					{
						new JProperty("marketingState", SUBSCRIBED),
						new JProperty("marketingOptInLevel", SINGLE_OPT_IN),
					}
				: new JObject { new JProperty("marketingState", UNSUBSCRIBED) };

			return new JObject
			{
				new JProperty(
					"input",
					new JObject
					{
						new JProperty("customerId", customerGid),
						new JProperty("emailMarketingConsent", consent),
					}
				),
			};
		}

		/// <summary>
		/// Whether the record asks for the invite and the customer's account
		/// is still awaiting it.
		/// </summary>
		internal static bool SendsInvite(CustomerRecord record, JToken customer)
		{
			return record.SendInvite && (string)customer["state"] == NOT_INVITED_STATE;
		}

		/// <summary>The account-invite email's input: the customer's Shopify id.</summary>
		internal static JObject InviteVariables(string customerGid)
		{
			return new JObject { new JProperty("customerId", customerGid) };
		}

		/// <summary>
		/// One query, the response's errors section and the field's user
		/// errors checked.
		/// </summary>
		/// <param name="query">The mutation to send.</param>
		/// <param name="variables">Its inputs.</param>
		/// <param name="field">The mutation's field, for its user errors.</param>
		/// <param name="describe">
		/// Words for the failure, given the error text to append.
		/// </param>
		private JToken Post(string query, JObject variables, string field, Func<string, string> describe)
		{
			JObject response;

			// The try covers both the HTTP call and the parse, so an unreadable response also
			// becomes a ShopifyGraphQLException, with the original as its inner exception.
			try
			{
				string body = new JObject
				{
					new JProperty("query", query),
					new JProperty("variables", variables),
				}
				.ToString(Newtonsoft.Json.Formatting.None);

				response = JObject.Parse(_adapter.PostGraphQL(body));
			}
			catch (Exception ex)
			{
				throw new ShopifyGraphQLException(describe(ex.Message), ex);
			}

			// Top-level errors are checked before data is read, because data may be absent when
			// they are present.
			JArray errors = response["errors"] as JArray;

			if (errors != null && errors.Count > 0)
			{
				throw new ShopifyGraphQLException(describe(Describe(errors)));
			}

			// This may be null when the response has no data for the field; callers check for that
			// themselves.
			JToken value = response.SelectToken("data." + field);
			// User errors are read only when the field's value is an object.
			JArray userErrors = (value as JObject)?["userErrors"] as JArray;

			if (userErrors != null && userErrors.Count > 0)
			{
				throw new ShopifyGraphQLException(describe(Describe(userErrors)));
			}

			return value;
		}

		/// <summary>
		/// The errors read as "message (field path)", joined by semicolons.
		/// </summary>
		internal static string Describe(JArray errors)
		{
			return string.Join(
				"; ",
				errors.Select(error =>
				{
					JArray field = error["field"] as JArray;
					// For example, message "Email taken" with field ["input","email"] reads "Email
					// taken (input.email)"; without a field path, the message stands alone.
					return field == null || field.Count == 0
						? (string)error["message"]
						: (string)error["message"] + " (" + string.Join(".", field.Select(part => (string)part)) + ")";
				})
			);
		}

		/// <summary>
		/// A step's failure message: the customer it concerned and the step
		/// that failed.
		/// </summary>
		internal static Func<string, string> StepError(string customerId, string step)
		{
			return detail => string.Format(
				ShopifyRsrc.CUSTOMER_STEP_ERROR, customerId, step, Environment.NewLine, detail
			);
		}

		private static bool Allows(eERPUpdateOperation updateOperation, eERPUpdateOperation operation)
		{
			// Every flag in operation must be set in updateOperation. A combined operation passes
			// only if all of its flags are allowed.
			return (updateOperation & operation) == operation;
		}

		/// <summary>
		/// Writes a Shopify id back to the source record, where there is one
		/// and the record has the field.
		/// </summary>
		/// <param name="value">The id to store.</param>
		internal static void WriteBack(Transaction transaction, string fieldName, string value)
		{
			// A null id leaves the field's current value in place.
			if (value != null && transaction.HasField(fieldName))
			{
				transaction.SetFieldValue(fieldName, value, true);
			}
		}

		/// <summary>
		/// A Shopify GID's numeric id.
		/// </summary>
		internal static string NumericId(string gid)
		{
			return gid == null ? null : (string)GraphQLValueConverters.Gid(gid);
		}

		internal static bool IsNull(JToken token)
		{
			return token == null || token.Type == JTokenType.Null;
		}

		/// <summary>
		/// The job's metafield slots, created on first use.
		/// </summary>
		private MetafieldSlots Slots => _slots
		?? (_slots = new MetafieldSlots(_adapter, _maxConcurrentRequests, _tfmDef, _auditController, "customer"));
	}
}
