/*
 * Turns the address columns of one row into a Shopify address input, plus the address Gid and a
 * default flag. It also maps that input back to the field names Shopify uses for an address. Read
 * is the only path to an instance: it gathers fields through ReadInput and Gid, and it drops a row
 * that asks for nothing. ReadBack and Matches both depend on READ_BACK holding every key that
 * ReadInput can write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;

namespace Pelrobex.Connectors.Shopify {

  internal sealed class CustomerAddress {

    private CustomerAddress(Transaction transaction, string addressGid, JObject input,
      bool setAsDefault, bool isDefaultAddress) {
      this.Transaction = transaction;
      this.AddressGid = addressGid;
      this.Input = input;
      this.SetAsDefault = setAsDefault;
      this.IsDefaultAddress = isDefaultAddress;
    }

    public Transaction Transaction { get; }
    public string AddressGid { get; }
    public JObject Input { get; }
    public bool SetAsDefault { get; }
    public bool IsDefaultAddress { get; }

    public static CustomerAddress Read(Transaction transaction, string prefix, string idField,
      bool isDefaultAddress) {
      JObject input = ReadInput(transaction, prefix);
      string id = CustomerRecord.ReadText(transaction, idField);
      // The default address is set as default unless its column says false, so an empty column
      // counts as true. Any other address is set as default only when its column says true.
      bool setAsDefault = isDefaultAddress ?
        CustomerRecord.ReadBool(transaction, prefix + DEFAULT_FIELD, DEFAULT_NAME) != false :
        CustomerRecord.ReadBool(transaction, prefix + DEFAULT_FIELD, DEFAULT_NAME) ?? false;
      // A row with no address fields is kept only when it names an existing address and asks for
      // it to become the default, so the Gid and flag alone matter. Any other empty row yields
      // null, which CustomerRecord.Read filters out.
      if (!input.HasValues && (id == null || !setAsDefault)) {
        return null;
      }
      return new CustomerAddress(transaction, id == null ? null : Gid(id), input, setAsDefault,
        isDefaultAddress);
    }

    /// <summary>
    /// Column names, after the prefix, and the input fields they fill. Each input name here must
    /// also be a key of READ_BACK.
    /// </summary>
    private static readonly string[,] FIELDS = {
      { "address1", "address1" },
      { "address2", "address2" },
      { "city", "city" },
      { "company", "company" },
      { "first_name", "firstName" },
      { "last_name", "lastName" },
      { "phone", "phone" },
      { "zip", "zip" }
    };

    // Input field names and the address fields they are read back as.
    private static readonly Dictionary<string, string> READ_BACK = new Dictionary<string, string>(
      StringComparer.Ordinal) {
      { "address1", "address1" },
      { "address2", "address2" },
      { "city", "city" },
      { "company", "company" },
      { "firstName", "firstName" },
      { "lastName", "lastName" },
      { "phone", "phone" },
      { "zip", "zip" },
      { "countryCode", "countryCodeV2" },
      { "country", "country" },
      { "provinceCode", "provinceCode" },
      { "province", "province" }
    };

    internal const string ROW_ID_FIELD = "id";
    private const string ADDRESS_NAMESPACE = "MailingAddress";
    private const string ADDRESS_GID_SUFFIX = "?model_name=CustomerAddress";
    private const string DEFAULT_FIELD = "default";
    private const string DEFAULT_NAME = "Is Default";

    internal static JObject ReadInput(Transaction transaction, string prefix) {
      JObject input = new JObject();
      for (int i = 0; i < FIELDS.GetLength(0); ++i) {
        CustomerRecord.AddText(input, FIELDS[i, 1],
          CustomerRecord.ReadText(transaction, prefix + FIELDS[i, 0]));
      }
      // A country code wins over a country name and is upper-cased, so us becomes countryCode US.
      // Only without a code is country read, falling back to country_name.
      string countryCode = CustomerRecord.ReadText(transaction, prefix + "country_code");
      if (countryCode != null) {
        input.Add(new JProperty("countryCode", countryCode.ToUpperInvariant()));
      } else {
        CustomerRecord.AddText(input, "country",
          CustomerRecord.ReadText(transaction, prefix + "country") ??
          CustomerRecord.ReadText(transaction, prefix + "country_name"));
      }
      // Likewise a province code, taken as written, wins over a province name.
      string provinceCode = CustomerRecord.ReadText(transaction, prefix + "province_code");
      if (provinceCode != null) {
        input.Add(new JProperty("provinceCode", provinceCode));
      } else {
        CustomerRecord.AddText(input, "province", CustomerRecord.ReadText(transaction, prefix + "province"));
      }
      return input;
    }

    internal static string Gid(string id) {
      object converted = GraphQLValueConverters.Gid(id);
      long numeric;
      // The converted id must parse as a long, or the error names the given id. Parsing also
      // normalises it: a converted 0123 gives a Gid ending in /123?model_name=CustomerAddress.
      if (!long.TryParse(converted as string, out numeric)) {
        throw new ShopifyGraphQLIdException(string.Format(ShopifyRsrc.GRAPHQL_ID_EXCEPTION, id));
      }
      return "gid://shopify/" + ADDRESS_NAMESPACE + "/" + numeric.ToString() +
        ADDRESS_GID_SUFFIX;
    }

    /*
     * The address as written back: its Gid, then each input field under the name it is read
     * back as.
     */
    public JObject ReadBack(string addressGid) {
      JObject record = new JObject(new JProperty(ROW_ID_FIELD, addressGid));
      foreach (JProperty property in Input.Properties()) {
        // Indexing READ_BACK throws for a name it lacks, so a field added to ReadInput needs an
        // entry there too.
        record.Add(new JProperty(READ_BACK[property.Name], property.Value));
      }
      return record;
    }

    /*
     * True when every input field equals the existing address's field, trimmed and ignoring
     * case.
     */
    public bool Matches(JToken existing) {
      // A field missing on either side reads as null, and null equals null. An empty Input matches
      // any address. For example, an input city of " Paris " matches an existing "PARIS".
      return Input.Properties().All(property => string.Equals(((string)property.Value)?.Trim(),
        ((string)existing[READ_BACK[property.Name]])?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
  }
}
