/*
 * Imports company location records into Shopify, either one GraphQL call sequence per transaction
 * or as queued rows handed to a bulk setter at the end of the run. WriteRecord reads the
 * transaction's fields into a LocationRow and decides the mode, and Commit consumes that row. In
 * sequential mode Commit finds the location by id or external id, then creates or updates it and
 * writes the resulting ids back into the transaction. In bulk mode Commit only queues the row, and
 * Complete sends the queue. InitClass must run first, because it loads the GraphQL text that every
 * request looks up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.Services;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Writes <c>Company Location</c> import records to Shopify through the GraphQL Admin API. In
    /// sequential mode each location is written in its own operation. In bulk mode the locations of
    /// each import transaction are batched into a <see cref="CompanyLocationBulkSetter"/>.
    /// </summary>
    internal class CompanyLocationWriter : IOutputWriter, IHierarchichalDataIterator, IDeferredOutputWriter
    {
        /// <summary>
        /// Keys into _mutations. LoadMutations reads the GraphQL text for each of these six ids
        /// from the embedded metadata, and Post looks the text up by the same key.
        /// </summary>
        private const string GET_BY_ID_IMPORT_ID = "CompanyLocationGetById";
        private const string FIND_BY_EXTERNAL_ID_IMPORT_ID = "CompanyLocationFindByExternalId";
        internal const string CREATE_IMPORT_ID = "CompanyLocationCreate";
        internal const string UPDATE_IMPORT_ID = "CompanyLocationUpdate";
        internal const string ASSIGN_ADDRESS_IMPORT_ID = "CompanyLocationAssignAddress";
        internal const string TAX_SETTINGS_IMPORT_ID = "CompanyLocationTaxSettingsUpdate";

        /// <summary>
        /// Transaction field names read by ReadRow. The location id and location admin role id
        /// fields are also written back after a sequential write, but only where the transaction
        /// has those fields.
        /// </summary>
        private const string COMPANY_ID_FIELD = "company_id";
        internal const string LOCATION_ID_FIELD = "location_id";
        internal const string LOCATION_ADMIN_ROLE_ID_FIELD = "location_admin_role_id";
        private const string EXTERNAL_ID_FIELD = "location_externalId";
        private const string NAME_FIELD = "location_name";
        private const string LOCALE_FIELD = "location_locale";
        private const string NOTE_FIELD = "location_note";
        private const string PHONE_FIELD = "location_phone";
        private const string PAYMENT_TERMS_ID_FIELD = "location_payment_terms_id";
        private const string CHECKOUT_TO_DRAFT_FIELD = "location_checkoutToDraft";
        private const string EDITABLE_SHIPPING_ADDRESS_FIELD = "location_editableShippingAddress";
        private const string TAX_REGISTRATION_ID_FIELD = "location_taxRegistrationId";
        private const string TAX_EXEMPT_FIELD = "location_taxExempt";
        private const string TAX_EXEMPTIONS_FIELD = "location_taxExemptions";
        private const string BILLING_SAME_AS_SHIPPING_FIELD = "billing_same_as_shipping";
        /// <summary>
        /// Prepended to the left column of ADDRESS_FIELDS, so "ship_" + "state_code" reads the
        /// transaction field ship_state_code into the address key zoneCode.
        /// </summary>
        private const string SHIPPING_PREFIX = "ship_";
        private const string BILLING_PREFIX = "bill_";

        /// <summary>Friendly names of the boolean fields, for errors.</summary>
        private const string CHECKOUT_TO_DRAFT_NAME = "Location Checkout To Draft";
        private const string EDITABLE_SHIPPING_ADDRESS_NAME = "Location Editable Shipping Address";
        private const string TAX_EXEMPT_NAME = "Location Tax Exempt";
        private const string BILLING_SAME_AS_SHIPPING_NAME = "Billing Same As Shipping";

        private const string COMPANY_NAMESPACE = "Company";
        internal const string COMPANY_LOCATION_NAMESPACE = "CompanyLocation";
        private const string PAYMENT_TERMS_TEMPLATE_NAMESPACE = "PaymentTermsTemplate";
        private const string LOCATION_ADMIN_ROLE_NAME = "Location admin";
        private const string BILLING_ADDRESS_TYPE = "BILLING";
        private const string SHIPPING_ADDRESS_TYPE = "SHIPPING";

        /// <summary>
        /// Each row maps a transaction field suffix (left) to the GraphQL address input key
        /// (right). ReadAddress walks the rows in order for one prefix.
        /// </summary>
        private static readonly string[,] ADDRESS_FIELDS =
        {
            { "recipient", "recipient" },
            { "first_name", "firstName" },
            { "last_name", "lastName" },
            { "address1", "address1" },
            { "address2", "address2" },
            { "city", "city" },
            { "state_code", "zoneCode" },
            { "zip_postal", "zip" },
            { "country_code", "countryCode" },
            { "phone", "phone" }
        };

        /// <summary>Tax exemption values are separated by any of these characters.</summary>
        private static readonly char[] EXEMPTION_SEPARATORS = { ',', ';', '|' };

        /// <summary>
        /// Step labels that Post puts into its error message, so a failure says which of the
        /// lookup, create, update, address or tax settings requests failed.
        /// </summary>
        private const string LOOKUP_STEP = "lookup";
        internal const string CREATE_STEP = "create";
        internal const string UPDATE_STEP = "update";
        internal const string ADDRESS_STEP = "address";
        internal const string TAX_SETTINGS_STEP = "tax settings";

        private readonly BulkModeSwitch _bulkMode;
        private readonly int _maxBulkOperations;
        private readonly CancellationToken _cancellation;
        /// <summary>
        /// Filled once by LoadMutations. Post indexes it directly, so it must be loaded before the
        /// first Commit.
        /// </summary>
        private readonly Dictionary<string, string> _mutations = new Dictionary<string, string>();
        /// <summary>
        /// Bulk mode rows waiting for Complete. Nothing in this list has been sent to Shopify yet.
        /// </summary>
        private readonly List<HeldLocation> _held = new List<HeldLocation>();
        private TransformDefinition _tfmDef;
        private IOControllerAdapter _ioController;
        private ITransformAuditController _auditController;
        private eERPUpdateOperation _updateOperation;
        /// <summary>
        /// Only the row from the most recent WriteRecord. A second WriteRecord in the same
        /// transaction replaces the first one's values.
        /// </summary>
        private LocationRow _row;
        /// <summary>
        /// Set on each WriteRecord, so the mode is decided per transaction, from its last record.
        /// </summary>
        private bool _bulk;

        public CompanyLocationWriter(BulkModeSwitch bulkMode, int maxBulkOperations, CancellationToken cancellation)
        {
            _bulkMode = bulkMode;
            _maxBulkOperations = maxBulkOperations;
            _cancellation = cancellation;
        }

        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache wrcRecordCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _ioController = ioController;
            _auditController = auditController;
            // The run's import action gates the creates and updates a location is allowed to make.
            _updateOperation = _tfmDef.Options.GetProperty<eERPUpdateOperation>(GlobalResources.SYS_CONNECT_UPDATE_OP_OPT);
            // Commit depends on these mutation texts, so this call is what makes InitClass a
            // precondition for writing.
            LoadMutations();
        }

        public void BeginTransaction()
        {
            // Clearing the row means a transaction that never reaches WriteRecord commits nothing,
            // instead of re-sending the previous transaction's location.
            _row = null;
        }

        public void WriteRecord(Transaction output)
        {
            _bulk = _bulkMode.IsBulk(output);
            _row = ReadRow(output);
        }

        public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            CommitInternal(beingComitted);
        }

        public void Complete()
        {
            // With no rows held, because every transaction was sequential or none had values, no
            // bulk client is created.
            if (_held.Count == 0)
            {
                return;
            }
            // The bulk run stops after a failure only when the audit error action is Stop. With
            // any other action it carries on through the remaining rows.
            var settings = new BulkRunSettings
            {
                MaxOperations = _maxBulkOperations,
                StopAfterFailure = _tfmDef.AuditDefinition.ErrorAction == eTransformErrorAction.Stop,
                Progress = new BulkProgressLog(_tfmDef, _auditController).Write
            };
            // The IO controller must be a ShopifyIOControllerAdapter here, or the cast throws. The
            // whole held list goes to a single setter run.
            new CompanyLocationBulkSetter(_mutations, _updateOperation, new BulkOperationClient((ShopifyIOControllerAdapter)_ioController), settings, new BulkRecordReporter(_tfmDef, _auditController), _cancellation).Run(_held);
        }

        public void Abandon()
        {
            // No external resources to release.
        }

        #region Buffered output - not used by this import source.
        public void WriteCachedRecords()
        {
        }

        public int RecordCount => 0;

        public void MoveChild(string transactionId)
        {
        }

        public void MoveNextRecord()
        {
        }

        public void MoveParent()
        {
        }
        #endregion

        /// <summary>
        /// Validates the company, then either performs the sequential lookup and write or queues
        /// the row for bulk. Any failure is thrown as a ShopifyException or
        /// ShopifyGraphQLException.
        /// </summary>
        private void CommitInternal(Transaction transaction)
        {
            LocationRow row = _row;
            if (row is null)
            {
                return; // No field values were captured for this transaction - nothing to write.
            }
            // The company id is required in both modes, because every lookup, create and bulk row
            // is scoped to the company.
            if (string.IsNullOrEmpty(row.CompanyId))
            {
                throw new ShopifyException(ShopifyRsrc.COMPANY_LOCATION_COMPANY_ID_REQUIRED);
            }
            // Converts the plain company id to its GraphQL gid in the Company namespace. GetById
            // compares Shopify's company id against this value with an ordinal comparison.
            var companyGid = ShopifyId.ConverttoGqlId(row.CompanyId, COMPANY_NAMESPACE).ToString();
            // A supplied id makes the record an update. Bulk updates are checked here, where
            // sequential updates are checked once it is known whether the location exists.
            if (_bulk && !string.IsNullOrEmpty(row.LocationId))
            {
                RequireUpdate(_updateOperation, row.LocationId);
            }
            if (!_bulk)
            {
                // A null result means no location matched, either because neither id was given or
                // because the external id found nothing. That case becomes a create.
                var existing = FindExisting(row, companyGid, transaction);
                if (existing is null)
                {
                    // A create needs the INSERT flag in the run's import action. Without it the
                    // record fails, naming the company.
                    if (!Allows(_updateOperation, eERPUpdateOperation.INSERT))
                    {
                        throw new ShopifyException(string.Format(ShopifyRsrc.COMPANY_LOCATION_INSERT_NOT_ALLOWED, row.CompanyId));
                    }
                    var created = Create(row, companyGid, transaction);
                    // The new id and the company's location admin role id are written back only
                    // when the transaction has those fields and the value is not null.
                    WriteBack(transaction, LOCATION_ID_FIELD, (string)created["id"]);
                    WriteBack(transaction, LOCATION_ADMIN_ROLE_ID_FIELD, LocationAdminRoleId(created["company"]));
                    return;
                }
                // Update sends up to four requests, skipping each whose variables come out null.
                Update(row, existing, transaction);
                // An update located by external id writes back the id Shopify assigned.
                if (string.IsNullOrEmpty(row.LocationId))
                {
                    WriteBack(transaction, LOCATION_ID_FIELD, existing.Id);
                }
                WriteBack(transaction, LOCATION_ADMIN_ROLE_ID_FIELD, existing.AdminRoleId);
                return;
            }
            // Bulk rows keep the transaction and the company gid so the setter can report against
            // each one later.
            _held.Add(new HeldLocation(transaction, row, companyGid));
        }

        /// <summary>Locates the location a non bulk record identifies. Null when there is none.</summary>
        private ExistingLocation FindExisting(LocationRow row, string companyGid, Transaction transaction)
        {
            // An explicit location id takes precedence over the external id. The update permission
            // is checked before any request is sent.
            if (!string.IsNullOrEmpty(row.LocationId))
            {
                RequireUpdate(_updateOperation, row.LocationId);
                return GetById(row, companyGid, transaction);
            }
            if (string.IsNullOrEmpty(row.ExternalId))
            {
                return null; // A location identified by neither field is a create.
            }
            // The update permission is checked only when a match is found, so an external id with
            // no match falls through to a create without needing UPDATE.
            var found = FindByExternalId(row, companyGid, transaction);
            if (found is not null)
            {
                RequireUpdate(_updateOperation, found.Id);
            }
            return found;
        }

        private ExistingLocation GetById(LocationRow row, string companyGid, Transaction transaction)
        {
            var result = Post(GET_BY_ID_IMPORT_ID, new JObject { new JProperty("id", LocationGid(row)) }, transaction, LOOKUP_STEP, row);
            var location = result.SelectToken("data.companyLocation");
            // A null or missing companyLocation means Shopify has no location with that id, which
            // is reported as not found rather than turned into a create.
            if (IsNull(location))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.COMPANY_LOCATION_NOT_FOUND, row.LocationId));
            }
            // A location id identifies a location anywhere; the write must stay within this
            // transaction's company, which the id alone cannot guarantee.
            var existingCompany = (string)location.SelectToken("company.id");
            // If the response has no company id, existingCompany is null and never equals the gid,
            // so the write is refused.
            if (!string.Equals(existingCompany, companyGid, StringComparison.Ordinal))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.COMPANY_LOCATION_WRONG_COMPANY, row.LocationId, existingCompany, row.CompanyId));
            }
            return new ExistingLocation((string)location["id"], location, LocationAdminRoleId(location["company"]));
        }

        private ExistingLocation FindByExternalId(LocationRow row, string companyGid, Transaction transaction)
        {
            var variables = new JObject
            {
                new JProperty("companyId", companyGid),
                new JProperty("query", "external_id:" + SearchLiteral(row.ExternalId))
            };
            var result = Post(FIND_BY_EXTERNAL_ID_IMPORT_ID, variables, transaction, LOOKUP_STEP, row);
            var company = result.SelectToken("data.company");
            // A missing company means the company id itself is unknown, which is a different error
            // from finding no location.
            if (IsNull(company))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.COMPANY_LOCATION_COMPANY_NOT_FOUND, row.CompanyId));
            }
            // The index query is text based, so the exact matches are taken from the company's
            // locations here.
            var matches = company.SelectTokens("locations.nodes[*]").Where(node => string.Equals((string)node["externalId"], row.ExternalId, StringComparison.Ordinal)).ToList();
            // Two or more exact matches cannot be resolved to one location, so the record fails.
            // Zero matches returns null, which leads to a create.
            if (matches.Count > 1)
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.COMPANY_LOCATION_EXTERNAL_ID_AMBIGUOUS, row.CompanyId, matches.Count, row.ExternalId));
            }
            // The admin role id comes from the company token, because the roles belong to the
            // company, not to the location node.
            return matches.Count == 0 ? null : new ExistingLocation((string)matches[0]["id"], matches[0], LocationAdminRoleId(company));
        }

        private JToken Create(LocationRow row, string companyGid, Transaction transaction)
        {
            var result = Post(CREATE_IMPORT_ID, CreateVariables(row, companyGid), transaction, CREATE_STEP, row);
            var created = result.SelectToken("data.companyLocationCreate.companyLocation");
            // A response with no location or an empty id counts as a failed create, even if the
            // request itself succeeded.
            if (IsNull(created) || string.IsNullOrEmpty((string)created["id"]))
            {
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.COMPANY_LOCATION_NO_ID_RETURNED, row.CompanyId));
            }
            return created;
        }

        /// <summary>
        /// Variables for the companyLocationCreate mutation. <c>billingSameAsShipping</c> is sent as
        /// the transaction gives it, and a billing address only where that is not true. The tax
        /// exemptions and registration id are given on the create too, so no separate tax settings
        /// request is needed then.
        /// </summary>
        internal static JObject CreateVariables(LocationRow row, string companyGid)
        {
            // Starts from the shared details (name, ids, buyer configuration), then adds the
            // create-only parts.
            var details = Details(row);
            if (row.ShippingAddress is not null)
            {
                details.Add("shippingAddress", row.ShippingAddress);
            }
            AddBool(details, "billingSameAsShipping", row.BillingSameAsShipping);
            // A billing address is sent when the flag is false or not given. Only an explicit true
            // leaves it out and relies on billingSameAsShipping.
            if (row.BillingSameAsShipping != true && row.BillingAddress is not null)
            {
                details.Add("billingAddress", row.BillingAddress);
            }
            AddText(details, "taxRegistrationId", row.TaxRegistrationId);
            AddBool(details, "taxExempt", row.TaxExempt);
            if (row.TaxExemptions is not null)
            {
                // Even an empty list is sent here, because ReadExemptions returns an empty list
                // only when the field held nothing but separators.
                details.Add("taxExemptions", new JArray(row.TaxExemptions));
            }
            return new JObject { new JProperty("companyId", companyGid), new JProperty("input", details) };
        }

        /// <summary>The id of the company's location admin contact role. Null where there is none.</summary>
        private static string LocationAdminRoleId(JToken company)
        {
            if (IsNull(company))
            {
                return null;
            }
            // Takes the first contact role whose name matches case-insensitively. If no role
            // matches, FirstOrDefault gives null and WriteBack skips the field.
            return company.SelectTokens("contactRoles.nodes[*]").Where(role => IsLocationAdminRole((string)role["name"])).Select(role => (string)role["id"]).FirstOrDefault();
        }

        internal static bool IsLocationAdminRole(string name)
        {
            return string.Equals(name, LOCATION_ADMIN_ROLE_NAME, StringComparison.OrdinalIgnoreCase);
        }

        private void Update(LocationRow row, ExistingLocation existing, Transaction transaction)
        {
            // The order is details, then shipping address, then billing address, then tax
            // settings. A failure in one request throws from Post, so the later requests are not
            // sent.
            PostIfAny(UPDATE_IMPORT_ID, UpdateVariables(row, existing.Id), transaction, UPDATE_STEP, row);
            PostIfAny(ASSIGN_ADDRESS_IMPORT_ID, ShippingAddressVariables(row, existing.Id), transaction, ADDRESS_STEP, row);
            PostIfAny(ASSIGN_ADDRESS_IMPORT_ID, BillingAddressVariables(row, existing.Id), transaction, ADDRESS_STEP, row);
            PostIfAny(TAX_SETTINGS_IMPORT_ID, TaxSettingsVariables(row, existing.Id, existing.TaxExemptions), transaction, TAX_SETTINGS_STEP, row);
        }

        /// <summary>Variables for the companyLocationUpdate mutation, with only the fields the transaction gave.</summary>
        internal static JObject UpdateVariables(LocationRow row, string locationId)
        {
            var details = Details(row);
            // With no detail fields given, the update mutation is skipped entirely rather than
            // sent with an empty input.
            if (!details.HasValues)
            {
                return null;
            }
            return new JObject { new JProperty("companyLocationId", locationId), new JProperty("input", details) };
        }

        /// <summary>
        /// Variables for the companyLocationAssignAddress mutation. Where billing is the same as
        /// shipping, the shipping address is assigned as both <c>SHIPPING</c> and <c>BILLING</c>.
        /// </summary>
        internal static JObject ShippingAddressVariables(LocationRow row, string locationId)
        {
            // Compares against true, so a null flag is treated like false: the shipping address is
            // assigned as SHIPPING only, and the billing address is assigned separately.
            return row.BillingSameAsShipping == true
                ? AddressVariables(locationId, row.ShippingAddress, BILLING_ADDRESS_TYPE, SHIPPING_ADDRESS_TYPE)
                : AddressVariables(locationId, row.ShippingAddress, SHIPPING_ADDRESS_TYPE);
        }

        /// <summary>Null where there is no billing address to assign separately.</summary>
        internal static JObject BillingAddressVariables(LocationRow row, string locationId)
        {
            // An explicit true means the shipping request already covered BILLING, so no second
            // address request is made.
            return row.BillingSameAsShipping == true ? null : AddressVariables(locationId, row.BillingAddress, BILLING_ADDRESS_TYPE);
        }

        private static JObject AddressVariables(string locationId, JObject address, params string[] addressTypes)
        {
            // A null address, where every address field is unset, returns null and PostIfAny sends
            // nothing.
            if (address is null)
            {
                return null;
            }
            return new JObject
            {
                new JProperty("locationId", locationId), new JProperty("address", address),
                new JProperty("addressTypes", new JArray(addressTypes))
            };
        }

        /// <summary>
        /// Variables for the companyLocationTaxSettingsUpdate mutation. Exemptions the location holds
        /// but the transaction omits are removed and the missing ones assigned, leaving exactly the
        /// values given. Null where there is nothing to change.
        /// </summary>
        internal static JObject TaxSettingsVariables(LocationRow row, string locationId, IReadOnlyCollection<string> currentExemptions)
        {
            // The id is always present, so the Count > 1 test below means at least one real
            // setting was added.
            var settings = new JObject { new JProperty("companyLocationId", locationId) };
            AddText(settings, "taxRegistrationId", row.TaxRegistrationId);
            AddBool(settings, "taxExempt", row.TaxExempt);
            if (row.TaxExemptions is not null)
            {
                // Uses set difference with the default, case-sensitive comparer. Row values are
                // uppercased at read time. For example, given [A, B] and current [B, C], this
                // assigns [A] and removes [C].
                AddList(settings, "exemptionsToAssign", row.TaxExemptions.Except(currentExemptions).ToList());
                AddList(settings, "exemptionsToRemove", currentExemptions.Except(row.TaxExemptions).ToList());
            }
            // With only the id present there is nothing to change, so the tax settings request is
            // skipped.
            return settings.Count > 1 ? settings : null;
        }

        /// <summary>The location details common to create and update.</summary>
        private static JObject Details(LocationRow row)
        {
            // Only the fields the transaction gave are added, so an update leaves every unset
            // field as it is on Shopify.
            var details = new JObject();
            AddText(details, "name", row.Name);
            AddText(details, "externalId", row.ExternalId);
            AddText(details, "locale", row.Locale);
            AddText(details, "note", row.Note);
            AddText(details, "phone", row.Phone);
            var configuration = new JObject();
            if (row.PaymentTermsId is not null)
            {
                // The payment terms id is converted to a PaymentTermsTemplate gid before sending.
                configuration.Add("paymentTermsTemplateId", ShopifyId.ConverttoGqlId(row.PaymentTermsId, PAYMENT_TERMS_TEMPLATE_NAMESPACE).ToString());
            }
            AddBool(configuration, "checkoutToDraft", row.CheckoutToDraft);
            AddBool(configuration, "editableShippingAddress", row.EditableShippingAddress);
            // The buyer experience block is added only when at least one of its three values was
            // given.
            if (configuration.HasValues)
            {
                details.Add("buyerExperienceConfiguration", configuration);
            }
            return details;
        }

        private void PostIfAny(string importId, JObject variables, Transaction transaction, string step, LocationRow row)
        {
            if (variables is not null)
            {
                Post(importId, variables, transaction, step, row);
            }
        }

        /// <summary>
        /// Builds the GraphQL request from the stored text and the variables, sends it through the
        /// IO controller, and parses the response text as JSON.
        /// </summary>
        private JObject Post(string importId, JObject variables, Transaction transaction, string step, LocationRow row)
        {
            var request = new JObject
            {
                new JProperty("query", _mutations[importId]),
                new JProperty("variables", variables)
            };
            try
            {
                return JObject.Parse(_ioController.WriteDataSet(request.ToString(), transaction));
            }
            catch (Exception ex)
            {
                // Any failure, whether from the send or from parsing, is rethrown with the company
                // id, the step label and the inner message, keeping the original exception as the
                // inner one.
                throw new ShopifyGraphQLException(string.Format(ShopifyRsrc.COMPANY_LOCATION_REQUEST_ERROR, row.CompanyId, step, Environment.NewLine, ex.Message), ex);
            }
        }

        /// <summary>The location's Shopify gid, from its Shopify id.</summary>
        internal static string LocationGid(LocationRow row) => ShopifyId.ConverttoGqlId(row.LocationId, COMPANY_LOCATION_NAMESPACE).ToString();

        /// <summary>
        /// Every bit of operation must be set in updateOperation, so a check passes only when the
        /// run's action includes the requested flag.
        /// </summary>
        internal static bool Allows(eERPUpdateOperation updateOperation, eERPUpdateOperation operation) => (updateOperation & operation) == operation;

        internal static void RequireUpdate(eERPUpdateOperation updateOperation, string locationId)
        {
            if (!Allows(updateOperation, eERPUpdateOperation.UPDATE))
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.COMPANY_LOCATION_UPDATE_NOT_ALLOWED, locationId));
            }
        }

        internal static void WriteBack(Transaction transaction, string fieldName, string value)
        {
            // Skips a null value and a field the transaction does not define. The third argument
            // passed to SetFieldValue is true.
            if (value is not null && transaction.HasField(fieldName))
            {
                transaction.SetFieldValue(fieldName, value, true);
            }
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled. For example, a"b becomes "a\"b".
        /// </summary>
        private static string SearchLiteral(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>
        /// Treats both an absent token and an explicit JSON null as no value, as GraphQL returns
        /// null for objects it cannot find.
        /// </summary>
        private static bool IsNull(JToken token) => token is null || token.Type == JTokenType.Null;

        private static void AddText(JObject target, string name, string value)
        {
            if (value is not null)
            {
                target.Add(name, value);
            }
        }

        private static void AddBool(JObject target, string name, bool? value)
        {
            if (value is not null)
            {
                target.Add(name, value.Value);
            }
        }

        private static void AddList(JObject target, string name, List<string> values)
        {
            // An empty difference adds nothing, which keeps TaxSettingsVariables' Count check
            // meaningful.
            if (values.Count > 0)
            {
                target.Add(name, new JArray(values));
            }
        }

        #region Field values

        /// <summary>
        /// Each property is null where the transaction left the field unset, and the request
        /// builders leave null properties out.
        /// </summary>
        internal sealed class LocationRow
        {
            public string CompanyId { get; set; }
            public string LocationId { get; set; }
            public string ExternalId { get; set; }
            public string Name { get; set; }
            public string Locale { get; set; }
            public string Note { get; set; }
            public string Phone { get; set; }
            public string PaymentTermsId { get; set; }
            public bool? CheckoutToDraft { get; set; }
            public bool? EditableShippingAddress { get; set; }
            public string TaxRegistrationId { get; set; }
            public bool? TaxExempt { get; set; }

            /// <summary>Null where the field was not given, to leave the location's exemption list as it is.</summary>
            public List<string> TaxExemptions { get; set; }
            public bool? BillingSameAsShipping { get; set; }
            public JObject ShippingAddress { get; set; }
            public JObject BillingAddress { get; set; }
        }

        private sealed class ExistingLocation
        {
            public ExistingLocation(string id, JToken location, string adminRoleId)
            {
                Id = id;
                AdminRoleId = adminRoleId;
                // Yields an empty list when the location has no exemptions, so the set differences
                // in TaxSettingsVariables still work.
                TaxExemptions = location.SelectTokens("taxSettings.taxExemptions[*]").Select(exemption => (string)exemption).ToList();
            }

            public string Id { get; }
            public string AdminRoleId { get; }

            /// <summary>The exemptions already on the location, as Shopify stores them.</summary>
            public List<string> TaxExemptions { get; }
        }

        private static LocationRow ReadRow(Transaction output)
        {
            // Every value goes through ReadText first, so unset, absent and whitespace-only fields
            // all become null.
            return new LocationRow
            {
                CompanyId = ReadText(output, COMPANY_ID_FIELD),
                LocationId = ReadText(output, LOCATION_ID_FIELD),
                ExternalId = ReadText(output, EXTERNAL_ID_FIELD),
                Name = ReadText(output, NAME_FIELD),
                Locale = ReadText(output, LOCALE_FIELD),
                Note = ReadText(output, NOTE_FIELD),
                Phone = ReadText(output, PHONE_FIELD),
                PaymentTermsId = ReadText(output, PAYMENT_TERMS_ID_FIELD),
                CheckoutToDraft = ReadBool(output, CHECKOUT_TO_DRAFT_FIELD, CHECKOUT_TO_DRAFT_NAME),
                EditableShippingAddress = ReadBool(output, EDITABLE_SHIPPING_ADDRESS_FIELD, EDITABLE_SHIPPING_ADDRESS_NAME),
                TaxRegistrationId = ReadText(output, TAX_REGISTRATION_ID_FIELD),
                TaxExempt = ReadBool(output, TAX_EXEMPT_FIELD, TAX_EXEMPT_NAME),
                TaxExemptions = ReadExemptions(output),
                BillingSameAsShipping = ReadBool(output, BILLING_SAME_AS_SHIPPING_FIELD, BILLING_SAME_AS_SHIPPING_NAME),
                ShippingAddress = ReadAddress(output, SHIPPING_PREFIX),
                BillingAddress = ReadAddress(output, BILLING_PREFIX)
            };
        }

        /// <summary>An address object, null where every field of the group is unset.</summary>
        private static JObject ReadAddress(Transaction transaction, string prefix)
        {
            var address = new JObject();
            // Builds the address from the ten mapped fields, adding only the fields that are set.
            for (int f = 0; f < ADDRESS_FIELDS.GetLength(0); f++)
            {
                AddText(address, ADDRESS_FIELDS[f, 1], ReadText(transaction, prefix + ADDRESS_FIELDS[f, 0]));
            }
            // Returns null rather than an empty object, so the create and update paths send no
            // address for an empty group.
            return address.HasValues ? address : null;
        }

        /// <summary>The exemption list, whatever separator the transaction value uses. Null where unset.</summary>
        private static List<string> ReadExemptions(Transaction transaction)
        {
            var value = ReadText(transaction, TAX_EXEMPTIONS_FIELD);
            if (value is null)
            {
                return null;
            }
            // Splits on any separator, then trims, uppercases and de-duplicates. For example, "a,
            // b;;A" gives [A, B]. A value of only separators such as ",," gives an empty list,
            // which removes all current exemptions on update.
            return value.Split(EXEMPTION_SEPARATORS, StringSplitOptions.RemoveEmptyEntries).Select(exemption => exemption.Trim().ToUpperInvariant()).Where(exemption => exemption.Length > 0).Distinct().ToList();
        }

        private static string ReadText(Transaction transaction, string fieldName)
        {
            // An absent field and an unset field both read as null, so optional columns need not
            // exist in the transaction.
            if (!transaction.HasField(fieldName) || !transaction.IsFieldSet(fieldName))
            {
                return null;
            }
            var value = transaction.GetValue<string>(fieldName);
            // A whitespace-only value counts as unset, and other values are returned trimmed.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static bool? ReadBool(Transaction transaction, string fieldName, string displayName)
        {
            // Reading the text first means a blank boolean is treated as not given rather than as
            // a conversion error.
            var text = ReadText(transaction, fieldName);
            if (text is null)
            {
                return null;
            }
            try
            {
                // The transaction performs the conversion. Any failure becomes an error that shows
                // the raw text and the field's friendly name.
                return transaction.GetValue<bool>(fieldName);
            }
            catch
            {
                throw new ShopifyException(string.Format(ShopifyRsrc.COMPANY_LOCATION_VALUE_INVALID, text, displayName));
            }
        }

        #endregion

        #region MetaData

        private void LoadMutations()
        {
            // The metadata is an embedded resource in the assembly that contains PaymentReader.
            var meta = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("GraphQLPushMeta.xml", typeof(PaymentReader).Assembly));
            foreach (var importId in new[] { GET_BY_ID_IMPORT_ID, FIND_BY_EXTERNAL_ID_IMPORT_ID, CREATE_IMPORT_ID, UPDATE_IMPORT_ID, ASSIGN_ADDRESS_IMPORT_ID, TAX_SETTINGS_IMPORT_ID })
            {
                // Each import id's mutation text comes from its gqlmutation option and is stored
                // under the same key that Post uses.
                _mutations[importId] = meta[importId].Options["gqlmutation"];
            }
        }

        #endregion
    }
}
