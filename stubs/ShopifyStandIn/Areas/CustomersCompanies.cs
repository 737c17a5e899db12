// Stand-in for the Shopify Admin API, written from what the connector sends: the CustomersCompanies root fields.
// Customers keep their addresses under "addresses" (MailingAddress gids) and the default one's gid under
// "defaultAddressId"; companies keep their contact roles and locations (CompanyLocation gids) nested.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopifyStandIn
{
    public static class CustomersCompaniesResolvers
    {
        public static void Register(ShopifyServer server)
        {
            var g = server.GraphQL;

            // ---- customers ----
            g.Query("customers", c => c.List("Customer"));
            g.Query("customerByIdentifier", c => FindCustomer(c.Store, c.Obj("identifier")));
            g.Field("Customer", "addressesV2", c => c.Parent["addresses"] ?? new JArray());
            g.Field("Customer", "defaultAddress", c => c.Store.Get((string)c.Parent["defaultAddressId"]));
            // The identifier is matched here only by id or email. Shopify's customerSet also looks
            // a customer up by a phone or customId identifier. In this stub, an identifier
            // carrying only one of those finds nothing, so a new customer is created.
            g.Mutation("customerSet", c =>
            {
                var ue = c.UserErrors();
                var input = c.Obj("input") ?? new JObject();
                var identifier = c.Obj("identifier");
                var email = (string)input["email"];
                JObject customer = null;
                if (identifier?["id"] != null) customer = ue.Existing(identifier, "Customer", "id");
                else if (identifier != null) customer = FindCustomer(c.Store, new JObject { ["emailAddress"] = identifier["email"] });
                var other = email == null ? null : FindCustomer(c.Store, new JObject { ["emailAddress"] = email });
                if (other != null && other != customer) ue.Add("Email has already been taken", "TAKEN", "input", "email");
                if (ue.Any) return ue.Payload(new JObject { ["customer"] = null });
                var changes = (JObject)input.DeepClone();
                changes.Remove("email");
                if (email != null)
                    changes["defaultEmailAddress"] = new JObject { ["emailAddress"] = email, ["marketingState"] = (string)customer?.SelectToken("defaultEmailAddress.marketingState") ?? "NOT_SUBSCRIBED" };
                if (customer == null)
                {
                    changes["state"] = "DISABLED";
                    changes["addresses"] = new JArray();
                    customer = c.Store.Add("Customer", changes);
                }
                else c.Store.Update((string)customer["id"], changes);
                return ue.Payload(new JObject { ["customer"] = customer });
            });
            g.Mutation("customerAddressCreate", c =>
            {
                var ue = c.UserErrors();
                var customer = ue.Existing(c.Args, "Customer", "customerId");
                var address = MailingAddress(c.Obj("address"));
                if (address["country"] == null) ue.Add("Country can't be blank", "BLANK", "address", "country");
                if (ue.Any) return ue.Payload(new JObject { ["address"] = null });
                address.AddFirst(new JProperty("id", c.Store.NewId("MailingAddress")));
                ((JArray)customer["addresses"]).Add(address);
                if (c.Bool("setAsDefault") == true) customer["defaultAddressId"] = address["id"];
                c.Store.Reindex(customer);
                return ue.Payload(new JObject { ["address"] = address });
            });
            g.Mutation("customerAddressUpdate", c =>
            {
                var ue = c.UserErrors();
                var customer = ue.Existing(c.Args, "Customer", "customerId");
                var address = ue.Existing(c.Args, "MailingAddress", "addressId");
                if (customer != null && address != null && !((JArray)customer["addresses"]).Contains(address)) ue.Add("Address does not exist", "NOT_FOUND", "addressId");
                if (ue.Any) return ue.Payload(new JObject { ["address"] = null });
                ShopifyStore.Merge(address, MailingAddress(c.Obj("address")));
                if (address["country"] == null) return ue.Add("Country can't be blank", "BLANK", "address", "country").Payload(new JObject { ["address"] = null });
                if (c.Bool("setAsDefault") == true) customer["defaultAddressId"] = address["id"];
                return ue.Payload(new JObject { ["address"] = address });
            });
            g.Mutation("customerEmailMarketingConsentUpdate", c =>
            {
                var ue = c.UserErrors();
                var customer = ue.Existing(c.Args, "Customer", "input", "customerId");
                var state = ue.Required(c.Args, "input", "emailMarketingConsent", "marketingState");
                if (customer != null && customer["defaultEmailAddress"] == null) ue.Add("Customer has no email address", "INVALID", "input", "customerId");
                if (ue.Any) return ue.Payload(new JObject { ["customer"] = null });
                customer["defaultEmailAddress"]["marketingState"] = state.DeepClone();
                customer["defaultEmailAddress"]["marketingOptInLevel"] = c.Args.SelectToken("input.emailMarketingConsent.marketingOptInLevel")?.DeepClone();
                return ue.Payload(new JObject { ["customer"] = customer });
            });
            // This stub only sets the customer's state to INVITED and sends no email. Shopify's
            // customerSendAccountInviteEmail sends the customer an account invite email.
            g.Mutation("customerSendAccountInviteEmail", c =>
            {
                var ue = c.UserErrors();
                var customer = ue.Existing(c.Args, "Customer", "customerId");
                if (customer != null && customer["defaultEmailAddress"] == null) ue.Add("Customer has no email address", "INVALID", "customerId");
                if (ue.Any) return ue.Payload(new JObject { ["customer"] = null });
                customer["state"] = "INVITED";
                return ue.Payload(new JObject { ["customer"] = customer });
            });

            // ---- companies and company locations ----
            g.Query("companies", c => c.List("Company"));
            g.Query("company", c => Typed(c.Store, c.Str("id"), "Company"));
            g.Query("companyLocation", c => Typed(c.Store, c.Str("id"), "CompanyLocation"));
            g.Field("Company", "locations", c => c.Connection(SearchQuery.Filter(((JArray)c.Parent["locations"] ?? new JArray()).OfType<JObject>(), c.Str("query")), "CompanyLocation"));
            g.Field("CompanyLocation", "company", c => c.Parent.Parent?.Parent?.Parent as JObject);
            g.Mutation("companyCreate", c =>
            {
                var ue = c.UserErrors();
                ue.Required(c.Args, "input", "company", "name");
                var location = c.Args.SelectToken("input.companyLocation") as JObject;
                if (location != null) CheckAddresses(ue, location, "input", "companyLocation");
                if (ue.Any) return ue.Payload(new JObject { ["company"] = null });
                var company = (JObject)c.Obj("input")["company"].DeepClone();
                company["contactRoles"] = new JArray(new[] { "Location admin", "Ordering only" }.Select(name => new JObject { ["id"] = c.Store.NewId("CompanyContactRole"), ["name"] = name }));
                company["locations"] = new JArray();
                if (location != null) ((JArray)company["locations"]).Add(NewLocation(c.Store, location));
                return ue.Payload(new JObject { ["company"] = c.Store.Add("Company", company) });
            });
            g.Mutation("companyUpdate", c =>
            {
                var ue = c.UserErrors();
                var company = ue.Existing(c.Args, "Company", "companyId");
                if (ue.Any) return ue.Payload(new JObject { ["company"] = null });
                return ue.Payload(new JObject { ["company"] = c.Store.Update((string)company["id"], c.Obj("input") ?? new JObject()) });
            });
            g.Mutation("companyLocationCreate", c =>
            {
                var ue = c.UserErrors();
                var company = ue.Existing(c.Args, "Company", "companyId");
                CheckAddresses(ue, c.Obj("input") ?? new JObject(), "input");
                if (ue.Any) return ue.Payload(new JObject { ["companyLocation"] = null });
                var location = NewLocation(c.Store, c.Obj("input"));
                ((JArray)company["locations"]).Add(location);
                c.Store.Reindex(company);
                return ue.Payload(new JObject { ["companyLocation"] = location });
            });
            g.Mutation("companyLocationUpdate", c => LocationChange(c, "companyLocationId", null, location => ShopifyStore.Merge(location, c.Obj("input") ?? new JObject())));
            g.Mutation("companyLocationCreateTaxRegistration", c => LocationChange(c, "locationId", "taxId", location => Tax(location)["taxRegistrationId"] = c.Str("taxId")));
            g.Mutation("companyLocationTaxSettingsUpdate", c => LocationChange(c, "companyLocationId", null, location =>
            {
                var tax = Tax(location);
                if (c.Str("taxRegistrationId") != null) tax["taxRegistrationId"] = c.Str("taxRegistrationId");
                if (c.Bool("taxExempt") != null) tax["taxExempt"] = c.Bool("taxExempt");
                var remove = (c.Arr("exemptionsToRemove") ?? new JArray()).Select(e => (string)e);
                tax["taxExemptions"] = new JArray(tax["taxExemptions"].Select(e => (string)e).Concat((c.Arr("exemptionsToAssign") ?? new JArray()).Select(e => (string)e)).Except(remove).Distinct());
            }));
            g.Mutation("companyLocationAssignAddress", c =>
            {
                var ue = c.UserErrors();
                ue.Required(c.Args, "address", "countryCode");
                var types = c.Arr("addressTypes") ?? new JArray();
                if (types.Count == 0) ue.Add("Address types can't be blank", "BLANK", "addressTypes");
                var addresses = new JArray();
                var payload = LocationChange(c, "locationId", null, location =>
                {
                    foreach (var type in types)
                        addresses.Add(location[(string)type == "BILLING" ? "billingAddress" : "shippingAddress"] = Address(c.Store, c.Obj("address")));
                }, ue);
                payload.AddFirst(new JProperty("addresses", ue.Any ? null : addresses));
                return payload;
            });
        }

        static JObject FindCustomer(ShopifyStore store, JObject identifier)
        {
            if (identifier?["id"] != null) return Typed(store, (string)identifier["id"], "Customer");
            var email = (string)identifier?["emailAddress"];
            return email == null ? null : store.All("Customer").FirstOrDefault(x => string.Equals((string)x.SelectToken("defaultEmailAddress.emailAddress"), email, StringComparison.OrdinalIgnoreCase));
        }

        static JObject Typed(ShopifyStore store, string gid, string type)
        {
            var o = store.Get(gid);
            return o != null && ShopifyStore.TypeOf(o["id"]) == type ? o : null;
        }

        /// A MailingAddressInput as the customer's address reads back (countryCode as countryCodeV2 and country).
        static JObject MailingAddress(JObject input)
        {
            var a = (JObject)(input ?? new JObject()).DeepClone();
            if (a["countryCode"] != null) { a["countryCodeV2"] = a["countryCode"]; a["country"] = a["country"] ?? a["countryCode"]; a.Remove("countryCode"); }
            return a;
        }

        static void CheckAddresses(UserErrors ue, JObject location, params string[] path)
        {
            foreach (var name in new[] { "shippingAddress", "billingAddress" })
                if (location[name] is JObject && Json.IsBlank(location[name]["countryCode"]))
                    ue.Add("Country code can't be blank", "BLANK", path.Concat(new[] { name, "countryCode" }).ToArray());
        }

        static JObject Address(ShopifyStore store, JObject input)
        {
            var a = (JObject)input.DeepClone();
            a.AddFirst(new JProperty("id", store.NewId("CompanyAddress")));
            return a;
        }

        static JObject NewLocation(ShopifyStore store, JObject input)
        {
            var location = new JObject { ["id"] = store.NewId("CompanyLocation") };
            foreach (var p in input.Properties().Where(p => p.Name != "shippingAddress" && p.Name != "billingAddress" && !p.Name.StartsWith("tax")))
                location[p.Name] = p.Value.DeepClone();
            if (input["shippingAddress"] is JObject ship) location["shippingAddress"] = Address(store, ship);
            if (input["billingAddress"] is JObject bill) location["billingAddress"] = Address(store, bill);
            else if (Json.Bool(input["billingSameAsShipping"]) == true && location["shippingAddress"] != null) location["billingAddress"] = location["shippingAddress"].DeepClone();
            location["taxSettings"] = new JObject
            {
                ["taxRegistrationId"] = input["taxRegistrationId"]?.DeepClone(),
                ["taxExempt"] = Json.Bool(input["taxExempt"]) ?? false,
                ["taxExemptions"] = input["taxExemptions"]?.DeepClone() ?? new JArray(),
            };
            return location;
        }

        static JObject Tax(JObject location) =>
            (JObject)(location["taxSettings"] as JObject ?? (location["taxSettings"] = new JObject { ["taxExemptions"] = new JArray() }));

        /// A change to one stored location named by the idArg (and requiring requiredArg): the payload with the location, or userErrors.
        static JObject LocationChange(FieldContext c, string idArg, string requiredArg, Action<JObject> change, UserErrors ue = null)
        {
            ue = ue ?? c.UserErrors();
            var location = ue.Existing(c.Args, "CompanyLocation", idArg);
            if (requiredArg != null) ue.Required(c.Args, requiredArg);
            if (ue.Any) return ue.Payload(new JObject { ["companyLocation"] = null });
            change(location);
            c.Store.Reindex(location);
            return ue.Payload(new JObject { ["companyLocation"] = location });
        }
    }
}
