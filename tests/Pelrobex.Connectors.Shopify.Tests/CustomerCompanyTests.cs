/*
 * Runs customer, company and company-location push jobs end to end and then checks the rules those
 * jobs rely on by calling the writers directly. For the end-to-end cases, StandIn runs a job JSON
 * built by Job and returns what it printed for each record. Its Server.Store holds the resulting
 * Shopify objects, and Seed fills that store beforehand. Each StandIn is disposed after its block,
 * so a scenario sees only what it seeded or wrote itself. For the rule cases, a transform is built
 * for the Customers job, Row turns JSON into Transaction rows, and CustomerGraphQlWriter,
 * CustomerAddressBook and CompanyLocationWriter are exercised on them.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.DTO;
using Xunit;

namespace Pelrobex.Connectors.Shopify.Tests
{
    // Customers, companies and company locations: one test a job through the example program against the stand-in,
    // then the rules those jobs rest on.
    public class CustomerCompanyTests
    {
        /// <summary>
        /// Seed data with two companies. The first has one contact role and one location with
        /// externalId HQ that already carries one tax exemption. The second has no contact roles
        /// and one location with no externalId. Because locations 1 and 2 already exist, the tests
        /// expect the next location created to be CompanyLocation/3.
        /// </summary>
        const string COMPANIES = @"{'Company': [{'id': 1, 'name': 'Acme', 'contactRoles': [{'id': 'gid://shopify/CompanyContactRole/1', 'name': 'Location admin'}],
            'locations': [{'id': 'gid://shopify/CompanyLocation/1', 'name': 'HQ', 'externalId': 'HQ', 'taxSettings': {'taxExemptions': ['CA_STATUS_CARD_EXEMPTION']}}]},
            {'id': 2, 'name': 'Bolt', 'contactRoles': [], 'locations': [{'id': 'gid://shopify/CompanyLocation/2', 'name': 'Depot'}]}]}";

        /// <summary>
        /// testMode is the negation of the bulk flag, so bulk: false gives 'testMode': true. The
        /// records text is spliced into the array unchanged, so callers separate records with
        /// commas themselves.
        /// </summary>
        static string Job(string import, string updateOperation, string records, bool bulk = false) =>
            "{'direction': 'push', 'import': '" + import + "', 'updateOperation': '" + updateOperation + "', 'testMode': " + (!bulk).ToString().ToLower() + ", 'records': [" + records + "]}";

        /// <summary>
        /// The text is escaped before matching, so dots and parentheses in the expected messages
        /// are counted literally instead of being read as pattern syntax.
        /// </summary>
        static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

        // Runs a job with the error action Stop, which ends in the bulk run's failure, and returns what it printed
        static string RunStopping(StandIn standIn, string job)
        {
            // The writer is created outside the throwing call so that everything printed before
            // the bulk run fails is still readable after Assert.Throws.
            var output = new System.IO.StringWriter();
            // The error action is inserted by replacing the 'updateOperation' key literal, which
            // Job writes exactly once, so the new key is added ahead of it.
            Assert.Throws<ShopifyException>(() => standIn.Run(job.Replace("'updateOperation'", "'errorAction': 'Stop', 'updateOperation'"), output));
            return output.ToString();
        }

        /// <summary>
        /// The first customer has a default address and two child addresses. The first child
        /// differs from the default only in case and a trailing space, so the customer ends with
        /// two addresses, not three. The third customer's address has no country, which fails after
        /// the customer itself is written.
        /// </summary>
        [Fact]
        public void CustomersJobWritesCustomersAddressesConsentInviteAndMetafields()
        {
            using (var standIn = new StandIn())
            {
                string output = standIn.Run(Job("Customers", "Sync",
                    @"{'record': 'Customer', 'fields': {'email': 'ann@x.com', 'accepts_marketing': 'true', 'send_email_invite': 'true', 'def_address1': '1 High St', 'def_country_code': 'gb',
                        'metafield_1_key': 'tier', 'metafield_1_value': 'gold', 'metafield_1_type': 'single_line_text_field'},
                       'children': [{'record': 'Addresses', 'fields': {'address1': '1 HIGH ST ', 'country_code': 'GB'}}, {'record': 'Addresses', 'fields': {'address1': '2 Mill Rd', 'country': 'UK'}}]},
                      {'record': 'Customer', 'fields': {'email': 'bob@x.com', 'tags': 'a, b,'}},
                      {'record': 'Customer', 'fields': {'email': 'cy@x.com'}, 'children': [{'record': 'Addresses', 'fields': {'address1': 'no country'}}]}"));

                // The first customer receives id 1, and the id of its default address is written
                // back into the record.
                Assert.Contains("Customer: id=1, email=ann@x.com", output);
                Assert.Contains("def_addressid=1,", output);
                // Only two inserts are counted, because the third customer's failed address turns
                // its result into an error line.
                Assert.Equal(2, Count(output, "inserted: Customer"));
                // The message spans two lines: the customer-level failure, then the Shopify field
                // error with its field path in parentheses.
                Assert.Contains("error: Customer: ShopifyGraphQLException: Shopify customer 3 was written, but its address failed:" + Environment.NewLine + "Country can't be blank (address.country)", output);
                var ann = standIn.Server.Store.Get("gid://shopify/Customer/1");
                // The default address comes first, followed by the second child. The upper-case
                // child was matched to the default, so it added no entry.
                Assert.Equal(new[] { "1 High St", "2 Mill Rd" }, ann["addresses"].Select(a => (string)a["address1"]));
                // accepts_marketing 'true' becomes the SUBSCRIBED marketing state, and
                // send_email_invite sets the account state to INVITED.
                Assert.Equal("SUBSCRIBED", (string)ann.SelectToken("defaultEmailAddress.marketingState"));
                Assert.Equal("INVITED", (string)ann["state"]);
                // The metafield_1_key/value/type fields together yield exactly one metafield owned
                // by customer 1.
                Assert.Equal("gold", (string)standIn.Server.Store.All("Metafield").Single(m => (string)m["ownerId"] == "gid://shopify/Customer/1")["value"]);
                // The tags text 'a, b,' is split on commas, trimmed, and its empty last piece
                // dropped, which leaves two tags.
                Assert.Equal(new[] { "a", "b" }, standIn.Server.Store.Get("gid://shopify/Customer/2")["tags"].Select(t => (string)t));
            }
        }

        /// <summary>
        /// The seeded customer 4 has default address 9. The first record names it by the same email
        /// in different case and repeats address 9 in lower case. The second record names it by id.
        /// The third record gives an email the shop does not know.
        /// </summary>
        [Fact]
        public void CustomersBulkJobUpdatesOnlyCustomersTheShopHas()
        {
            using (var standIn = new StandIn())
            {
                standIn.Seed(@"{'Customer': [{'id': 4, 'state': 'ENABLED', 'defaultEmailAddress': {'emailAddress': 'ann@x.com', 'marketingState': 'SUBSCRIBED'},
                    'addresses': [{'id': 'gid://shopify/MailingAddress/9', 'address1': '1 High St', 'countryCodeV2': 'GB'}], 'defaultAddressId': 'gid://shopify/MailingAddress/9'}]}");
                string output = standIn.Run(Job("Customers", "Update",
                    @"{'record': 'Customer', 'fields': {'email': 'ANN@x.com', 'note': 'bulk', 'accepts_marketing': 'false', 'def_address1': '1 high st', 'def_country_code': 'GB', 'use_bulk_operations': 'true'},
                       'children': [{'record': 'Addresses', 'fields': {'address1': '7 Lane', 'country_code': 'GB'}}]},
                      {'record': 'Customer', 'fields': {'id': '4', 'phone': '+441', 'use_bulk_operations': 'true'}},
                      {'record': 'Customer', 'fields': {'email': 'nobody@x.com', 'use_bulk_operations': 'true'}}", bulk: true));

                // The record keeps the email as written, in upper case, while receiving the
                // matched id 4 and the existing default address id 9.
                Assert.Contains("Customer: id=4, email=ANN@x.com, note=bulk, accepts_marketing=false, def_addressid=9,", output);
                // Under Update, an unknown email is refused rather than creating a customer.
                Assert.Contains("error: Customer: ShopifyBulk: No Shopify customer has the email nobody@x.com", output);
                var ann = standIn.Server.Store.Get("gid://shopify/Customer/4");
                // Only '7 Lane' is added, because the lower-case default address matched the
                // existing one.
                Assert.Equal(new[] { "1 High St", "7 Lane" }, ann["addresses"].Select(a => (string)a["address1"]));
                Assert.Equal("UNSUBSCRIBED", (string)ann.SelectToken("defaultEmailAddress.marketingState"));
                // Both records that point at customer 4 are applied: the note from the email match
                // and the phone from the id match.
                Assert.Equal(new[] { "bulk", "+441" }, new[] { (string)ann["note"], (string)ann["phone"] });
                // The store still holds only the seeded customer, which shows the Update run
                // created nobody.
                Assert.Single(standIn.Server.Store.All("Customer"));
            }

            // Stopping after a refused customer: the customers written in that round are reported with what was applied
            using (var standIn = new StandIn())
            {
                // The third record names id 99, which the shop lacks, so it fails and Stop ends
                // the run. The two customers already written in that round are each reported once,
                // and only the customer step is listed as applied.
                string output = RunStopping(standIn, Job("Customers", "Sync",
                    @"{'record': 'Customer', 'fields': {'email': 'a@x.com', 'use_bulk_operations': 'true'}, 'children': [{'record': 'Addresses', 'fields': {'address1': '1 Road', 'country_code': 'GB'}}]},
                      {'record': 'Customer', 'fields': {'email': 'b@x.com', 'use_bulk_operations': 'true'}},
                      {'record': 'Customer', 'fields': {'id': '99', 'use_bulk_operations': 'true'}}", bulk: true));

                Assert.Equal(2, Count(output, "Not sent: the bulk run stopped after an earlier record failed. These steps had already been applied in Shopify: customer."));
            }
        }

        /// <summary>
        /// The third company has no name and is refused by Shopify. The first sets
        /// billing_same_as_shipping, so its location's billing address is copied from the shipping
        /// fields.
        /// </summary>
        [Fact]
        public void CompaniesJobsInsertWithLocationThenUpdateCompanyLocationTaxAndAddresses()
        {
            using (var standIn = new StandIn())
            {
                string output = standIn.Run(Job("Companies", "Sync",
                    @"{'record': 'Company', 'fields': {'company_name': 'Acme', 'location_name': 'HQ', 'billing_same_as_shipping': 'true', 'ship_address1': '1 Road', 'ship_country_code': 'GB'}},
                      {'record': 'Company', 'fields': {'company_name': 'Bolt', 'location_name': 'Depot'}},
                      {'record': 'Company', 'fields': {'company_note': 'no name'}}"));

                // The insert writes back the company gid and the gid of the location created with
                // it.
                Assert.Contains("company_id=gid://shopify/Company/1, company_name=Acme, location_id=gid://shopify/CompanyLocation/1,", output);
                Assert.Equal(2, Count(output, "inserted: Company"));
                Assert.Contains("Name can't be blank", output);
                Assert.Equal("1 Road", (string)standIn.Server.Store.Get("gid://shopify/CompanyLocation/1").SelectToken("billingAddress.address1"));

                // This fragment is shared by all three update records. It keeps billing separate
                // from shipping and stops at bill_address1, so each record appends its own final
                // billing field.
                const string location = "'location_name': 'Main', 'location_taxRegistrationId': 'GB1', 'billing_same_as_shipping': 'false', 'ship_address1': '2 Road', 'ship_country_code': 'GB', 'bill_address1': 'PO Box', ";
                // The first two records are complete and update. The third gives bill_city without
                // bill_country_code, so its bill-to address is refused after the other steps.
                output = standIn.Run(Job("Companies", "Update",
                    "{'record': 'Company', 'fields': {'company_id': '1', 'company_name': 'Acme Ltd', 'location_id': '1', " + location + "'bill_country_code': 'GB'}}," +
                    "{'record': 'Company', 'fields': {'company_id': '2', 'company_note': 'n', 'location_id': '2', " + location + "'bill_country_code': 'GB'}}," +
                    "{'record': 'Company', 'fields': {'company_id': '2', 'company_note': 'm', 'location_id': '2', " + location + "'bill_city': 'no country'}}"));

                Assert.Equal(2, Count(output, "updated: Company"));
                Assert.Contains("error: Company: ShopifyGraphQLException: Could not update the Shopify Bill-To Address Location for Company", output);
                Assert.Equal("Acme Ltd", (string)standIn.Server.Store.Get("gid://shopify/Company/1")["name"]);
                var main = standIn.Server.Store.Get("gid://shopify/CompanyLocation/1");
                // Location 1 now has the new name, the tax registration, and separate shipping and
                // billing addresses.
                Assert.Equal(new[] { "Main", "GB1", "2 Road", "PO Box" }, new[] { "name", "taxSettings.taxRegistrationId", "shippingAddress.address1", "billingAddress.address1" }.Select(p => (string)main.SelectToken(p)));
            }
        }

        /// <summary>
        /// The same four records are run once per call and once as a bulk run. Record 1 creates
        /// location N, record 2 finds HQ by externalId, record 3 names a location of another
        /// company, and record 4 gives an address without a country.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CompanyLocationsJobFindsByIdOrExternalIdCreatesAndUpdates(bool bulk)
        {
            using (var standIn = new StandIn())
            {
                standIn.Seed(COMPANIES);
                string flag = bulk ? "'use_bulk_operations': 'true', " : "";
                string output = standIn.Run(Job("CompanyLocations", "Sync",
                    "{'record': 'CompanyLocation', 'fields': {" + flag + "'company_id': '1', 'location_externalId': 'N', 'location_name': 'North', 'billing_same_as_shipping': 'true', 'ship_address1': '5 Road', 'ship_country_code': 'GB'}}," +
                    "{'record': 'CompanyLocation', 'fields': {" + flag + "'company_id': '1', 'location_externalId': 'HQ', 'location_note': 'found', 'location_taxExemptions': 'ca_bc_reseller_exemption', 'bill_address1': 'PO Box', 'bill_country_code': 'GB'}}," +
                    "{'record': 'CompanyLocation', 'fields': {" + flag + "'company_id': '1', 'location_id': '2', 'location_phone': '+44'}}," +
                    "{'record': 'CompanyLocation', 'fields': {" + flag + "'company_id': '2', 'location_name': 'South', 'ship_address1': 'no country'}}", bulk));

                // The new location gets id 3, and the admin role written back is company 1's only
                // contact role.
                Assert.Contains("location_id=gid://shopify/CompanyLocation/3, location_admin_role_id=gid://shopify/CompanyContactRole/1, location_externalId=N,", output);
                Assert.Contains("location_id=gid://shopify/CompanyLocation/1, location_admin_role_id=gid://shopify/CompanyContactRole/1, location_externalId=HQ,", output);
                // Location 2 is refused because the store lists it under company 2 while the
                // record names company 1.
                Assert.Contains("location 2 belongs to company gid://shopify/Company/2, not to company 1", output);
                // The country failure reads differently per path. The bulk run reports the missing
                // country code for company 2, while the per-record path reports that no location
                // id came back.
                Assert.Contains(bulk ? "for Shopify company 2 failed:" + Environment.NewLine + "Country code can't be blank" : "Shopify returned no id for the location created for company 2", output);
                var north = standIn.Server.Store.Get("gid://shopify/CompanyLocation/3");
                // With billing_same_as_shipping true, the billing address equals the shipping
                // address.
                Assert.Equal(new[] { "North", "5 Road", "5 Road" }, new[] { "name", "shippingAddress.address1", "billingAddress.address1" }.Select(p => (string)north.SelectToken(p)));
                var hq = standIn.Server.Store.Get("gid://shopify/CompanyLocation/1");
                // The lower-case exemption is stored upper-cased.
                Assert.Equal(new[] { "found", "PO Box", "CA_BC_RESELLER_EXEMPTION" }, new[] { "note", "billingAddress.address1", "taxSettings.taxExemptions[0]" }.Select(p => (string)hq.SelectToken(p)));
                // Only one exemption remains, so the seeded one was removed rather than kept
                // beside the new one.
                Assert.Single(hq.SelectToken("taxSettings.taxExemptions"));
            }
        }

        /// <summary>
        /// Both records target externalId W under company 2 in one bulk run. The first creates the
        /// location, and the second must update that same location instead of creating another.
        /// </summary>
        [Fact]
        public void BulkLocationsGivenTwiceAreCreatedOnceThenUpdated()
        {
            using (var standIn = new StandIn())
            {
                standIn.Seed(COMPANIES);
                string output = standIn.Run(Job("CompanyLocations", "Sync",
                    "{'record': 'CompanyLocation', 'fields': {'use_bulk_operations': 'true', 'company_id': '2', 'location_externalId': 'W', 'location_name': 'West'}}," +
                    "{'record': 'CompanyLocation', 'fields': {'use_bulk_operations': 'true', 'company_id': '2', 'location_externalId': 'W', 'location_note': 'second'}}", bulk: true));

                // Both records are written back with location 3.
                Assert.Equal(2, Count(output, "location_id=gid://shopify/CompanyLocation/3,"));
                var west = standIn.Server.Store.Get("gid://shopify/CompanyLocation/3");
                Assert.Equal(new[] { "West", "second" }, new[] { (string)west["name"], (string)west["note"] });
                // Company 2 ends with its seeded location plus West, not two new ones.
                Assert.Equal(2, standIn.Server.Store.Get("gid://shopify/Company/2")["locations"].Count());
            }
        }

        /// <summary>
        /// Record 1 creates North, record 2 fails on its missing country, and Stop then prevents
        /// record 3's update of HQ.
        /// </summary>
        [Fact]
        public void BulkLocationsCreatedBeforeTheRunStopsAreAppliedAndWrittenBack()
        {
            using (var standIn = new StandIn())
            {
                standIn.Seed(COMPANIES);
                string output = RunStopping(standIn, Job("CompanyLocations", "Sync",
                    "{'record': 'CompanyLocation', 'fields': {'use_bulk_operations': 'true', 'company_id': '1', 'location_externalId': 'N', 'location_name': 'North', 'ship_address1': '5 Road', 'ship_country_code': 'GB'}}," +
                    "{'record': 'CompanyLocation', 'fields': {'use_bulk_operations': 'true', 'company_id': '2', 'location_name': 'South', 'ship_address1': 'no country'}}," +
                    "{'record': 'CompanyLocation', 'fields': {'use_bulk_operations': 'true', 'company_id': '1', 'location_externalId': 'HQ', 'location_note': 'found'}}", true));

                // The location created before the stop is still written back with its id and admin
                // role.
                Assert.Contains("location_id=gid://shopify/CompanyLocation/3, location_admin_role_id=gid://shopify/CompanyContactRole/1, location_externalId=N,", output);
                Assert.Contains("inserted: CompanyLocation", output);
                // Record 3 is reported not sent, and the unchanged note below confirms HQ was
                // never updated.
                Assert.Contains("error: CompanyLocation: ShopifyBulk: Not sent: the bulk run stopped after an earlier record failed.", output);
                Assert.Null(standIn.Server.Store.Get("gid://shopify/CompanyLocation/1")["note"]);
            }

            // Stopping after a location that cannot be planned: the round's create and update are both reported not sent
            using (var standIn = new StandIn())
            {
                // Company 9 does not exist in the seed, so the first record cannot be planned.
                // Both the create of North and the update of HQ in that round are then reported
                // not sent.
                standIn.Seed(COMPANIES);
                string output = RunStopping(standIn, Job("CompanyLocations", "Sync",
                    "{'record': 'CompanyLocation', 'fields': {'use_bulk_operations': 'true', 'company_id': '9', 'location_name': 'Nowhere'}}," +
                    "{'record': 'CompanyLocation', 'fields': {'use_bulk_operations': 'true', 'company_id': '1', 'location_externalId': 'N', 'location_name': 'North'}}," +
                    "{'record': 'CompanyLocation', 'fields': {'use_bulk_operations': 'true', 'company_id': '1', 'location_externalId': 'HQ', 'location_note': 'found'}}", true));

                Assert.Equal(2, Count(output, "error: CompanyLocation: ShopifyBulk: Not sent: the bulk run stopped after an earlier record failed."));
            }
        }

        // ---- the rules ----

        static (TransformDefinition tfm, TransactionFactory factory) Customers()
        {
            // This builds the Customers job transform and transposes the connector's Customers
            // metadata onto it with fields created from the source. That makes the Customer and
            // Addresses record definitions exist for Row.
            var tfm = new JobDefinition.JobDefinition { JobId = "Customers" }.CreateTransform(null, new CustomConnectorTransformSetup());
            tfm.TransposeSystemImport(new PushMetaExtender { ConnectorSettings = new SystemConnectorDTO { SystemId = "1", Company = "s" } }.MetaDataDocument["Customers"], TranspositionOptions.TgtMapFromSrc_CreateFields);
            return (tfm, new TransactionFactory(tfm, null));
        }

        static Transaction Row(string recordId, string fields)
        {
            // Every row builds its own transform and factory, so rows share no definitions.
            var (tfm, factory) = Customers();
            var row = factory.CreateNewTransaction(tfm.RecordDefById(recordId), false);
            // Each JSON property is stored as a string field value, so test field values are
            // always given as strings.
            foreach (var p in JObject.Parse(fields).Properties()) row.SetFieldValue(p.Name, (string)p.Value);
            return row;
        }

        /// <summary>
        /// Reads one customer row with its address rows and an empty third row sequence.
        /// </summary>
        static CustomerRecord Customer(string fields, params string[] addressRows) =>
            CustomerRecord.Read(Row("Customer", fields), addressRows.Select(a => Row("Addresses", a)), Enumerable.Empty<Transaction>());

        [Fact]
        public void TheUpdateOperationDecidesHowACustomerIsIdentified()
        {
            // known plays the part of the lookup of emails the shop already has.
            Func<string, bool> known = email => email == "ann@x.com";
            var byId = Customer("{'id': '7', 'email': 'ann@x.com'}");
            var byEmail = Customer("{'email': 'ann@x.com'}");
            var unknown = Customer("{'email': 'new@x.com'}");
            var neither = Customer("{'first_name': 'N'}");

            // Under Sync, a given id becomes a Customer gid.
            Assert.Equal("gid://shopify/Customer/7", (string)CustomerGraphQlWriter.Identifier(byId, eERPUpdateOperation.Sync, known)["id"]);
            // Under Sync, an email is used as the identifier without consulting the lookup; a
            // lookup that throws proves it is never called.
            Assert.Equal("new@x.com", (string)CustomerGraphQlWriter.Identifier(unknown, eERPUpdateOperation.Sync, _ => throw new InvalidOperationException())["email"]);
            // Under INSERT, an email alone yields no identifier, even when the shop knows that
            // email.
            Assert.Null(CustomerGraphQlWriter.Identifier(byEmail, eERPUpdateOperation.INSERT, known));
            // Under Sync, a record with neither id nor email yields no identifier.
            Assert.Null(CustomerGraphQlWriter.Identifier(neither, eERPUpdateOperation.Sync, known));
            // Under UPDATE, an email the shop knows identifies the customer by that email.
            Assert.Equal("ann@x.com", (string)CustomerGraphQlWriter.Identifier(byEmail, eERPUpdateOperation.UPDATE, known)["email"]);

            // INSERT refuses a record that already carries an id. UPDATE refuses one with neither
            // key, and refuses an email the lookup does not know.
            Assert.Contains("customer id is given", Assert.Throws<ShopifyException>(() => CustomerGraphQlWriter.Identifier(byId, eERPUpdateOperation.INSERT, known)).Message);
            Assert.Contains("neither an id nor an email", Assert.Throws<ShopifyException>(() => CustomerGraphQlWriter.Identifier(neither, eERPUpdateOperation.UPDATE, known)).Message);
            Assert.Contains("No Shopify customer has the email new@x.com", Assert.Throws<ShopifyException>(() => CustomerGraphQlWriter.Identifier(unknown, eERPUpdateOperation.UPDATE, known)).Message);

            // A location id under INSERT is refused, while the same id under UPDATE passes without
            // throwing.
            Assert.Contains("does not allow updates", Assert.Throws<ShopifyException>(() => CompanyLocationWriter.RequireUpdate(eERPUpdateOperation.INSERT, "5")).Message);
            CompanyLocationWriter.RequireUpdate(eERPUpdateOperation.UPDATE, "5");
        }

        [Fact]
        public void TheAddressBookMatchesExistingAddressesAndSharesOnesItCreated()
        {
            // The book is built from a customer read with default address 9 and a second address
            // 8.
            var book = new CustomerAddressBook(JObject.Parse(@"{'defaultAddress': {'id': 'gid://shopify/MailingAddress/9'}, 'addressesV2': {'nodes': [
                {'id': 'gid://shopify/MailingAddress/9', 'address1': '1 High St', 'countryCodeV2': 'GB'}, {'id': 'gid://shopify/MailingAddress/8', 'address1': 'Old Rd', 'countryCodeV2': 'GB'}]}}"));
            // The default address differs from address 9 only by spaces and case. The first child
            // matches address 8 and asks to become the default. The next two children are the same
            // new address in different case, and the last names address 8 by number with a new
            // city.
            var record = Customer("{'def_address1': ' 1 HIGH ST', 'def_country_code': 'gb'}", "{'address1': 'Old Rd', 'country_code': 'GB', 'default': 'true'}",
                "{'address1': 'New Rd', 'country_code': 'GB'}", "{'address1': 'new rd', 'country_code': 'GB'}", "{'id': '8', 'city': 'York'}");
            const string customer = "gid://shopify/Customer/1";

            // A match with nothing to change plans no mutation, and Written then returns the
            // existing gid with no response.
            var same = book.Plan(record.Addresses[0], customer);
            Assert.Null(same.Mutation);
            Assert.Equal("gid://shopify/MailingAddress/9", book.Written(record.Addresses[0], same, null));

            var makeDefault = book.Plan(record.Addresses[1], customer);
            Assert.Equal(CustomerGraphQlWriter.ADDRESS_UPDATE, makeDefault.Mutation);
            // Since nothing in address 8 differs, the address input is empty and only setAsDefault
            // is sent.
            Assert.Equal("{'customerId':'gid://shopify/Customer/1','addressId':'gid://shopify/MailingAddress/8','address':{},'setAsDefault':true}".Replace('\'', '"'), makeDefault.Variables.ToString(Newtonsoft.Json.Formatting.None));

            var create = book.Plan(record.Addresses[2], customer);
            Assert.Equal(CustomerGraphQlWriter.ADDRESS_CREATE, create.Mutation);
            // The created address's id is recorded from the response, so the next equal address
            // reuses it instead of creating another.
            book.Written(record.Addresses[2], create, JObject.Parse("{'address': {'id': 'gid://shopify/MailingAddress/20'}}"));
            var shared = book.Plan(record.Addresses[3], customer);
            Assert.Null(shared.Mutation);
            Assert.Equal("gid://shopify/MailingAddress/20", shared.AddressGid);

            // An address given by number is addressed by its gid with a model_name=CustomerAddress
            // suffix, and only the given city is sent.
            var byId = book.Plan(record.Addresses[4], customer);
            Assert.Equal("gid://shopify/MailingAddress/8?model_name=CustomerAddress", (string)byId.Variables["addressId"]);
            Assert.Equal("York", (string)byId.Variables.SelectToken("address.city"));
        }

        [Fact]
        public void LocationChangesCarryOnlyWhatTheRecordGives()
        {
            // The row has two exemptions, billing same as shipping, and one shipping field.
            var row = new CompanyLocationWriter.LocationRow { TaxExemptions = new[] { "A", "B" }.ToList(), BillingSameAsShipping = true, ShippingAddress = JObject.Parse("{'address1': '1 Road'}") };

            // With existing exemptions B and C, A is assigned, C is removed, and B is left alone.
            var tax = CompanyLocationWriter.TaxSettingsVariables(row, "L", new[] { "B", "C" });
            Assert.Equal(new[] { "A" }, tax["exemptionsToAssign"].Select(e => (string)e));
            Assert.Equal(new[] { "C" }, tax["exemptionsToRemove"].Select(e => (string)e));
            // An empty row against no existing exemptions yields null, meaning no tax request is
            // sent.
            Assert.Null(CompanyLocationWriter.TaxSettingsVariables(new CompanyLocationWriter.LocationRow(), "L", new string[0]));
            // This row sets none of the fields UpdateVariables uses, so it returns null.
            Assert.Null(CompanyLocationWriter.UpdateVariables(row, "L"));
            // Because billing equals shipping, the shipping address is sent once, tagged with both
            // address types.
            Assert.Equal(new[] { "BILLING", "SHIPPING" }, CompanyLocationWriter.ShippingAddressVariables(row, "L")["addressTypes"].Select(t => (string)t));
            // Billing yields no request of its own, and the create input carries no billing
            // address.
            Assert.Null(CompanyLocationWriter.BillingAddressVariables(row, "L"));
            Assert.Null(CompanyLocationWriter.CreateVariables(row, "C")["input"]["billingAddress"]);

            // Describe joins the messages with "; ", adding the dotted field path in parentheses
            // only when a field is given.
            Assert.Equal("Country can't be blank (address.country); Taken", CustomerGraphQlWriter.Describe(JArray.Parse("[{'field': ['address', 'country'], 'message': \"Country can't be blank\"}, {'field': null, 'message': 'Taken'}]")));
        }
    }
}
