/*
 * Reads one customer row, with its address rows and metafield rows, into a record: the Shopify
 * customer input, the customer Gid, the marketing and invite flags, the addresses and the
 * metafields. Read first takes the scalar fields and derives the Gid from the id. It then builds
 * the input and places the default address, read from def_ columns, ahead of the address rows.
 * Last, it checks the combined metafields for clashes. The text, boolean and list readers here are
 * shared with CustomerAddress, so changing how a column reads changes both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;

namespace Pelrobex.Connectors.Shopify {

  internal sealed class CustomerRecord {

    private CustomerRecord(Transaction transaction) {
      this.Transaction = transaction;
    }

    public Transaction Transaction { get; }
    public string CustomerId { get; private set; }
    public string CustomerGid { get; private set; }
    public string Email { get; private set; }
    public JObject Input { get; private set; }
    public List<CustomerAddress> Addresses { get; private set; }
    public bool? AcceptsMarketing { get; private set; }
    public bool SendInvite { get; private set; }
    public List<MetafieldSlot> Metafields { get; private set; }

    // True when any address names no Shopify id and carries input - an address to add.
    public bool MatchesAddresses => Addresses.Any(address =>
      address.AddressGid == null && address.Input.HasValues);

    public static CustomerRecord Read(Transaction customer, IEnumerable<Transaction> addressRows,
      IEnumerable<Transaction> metafieldRows) {
      CustomerRecord record = new CustomerRecord(customer) {
        CustomerId = ReadText(customer, CUSTOMER_ID_FIELD),
        Email = ReadText(customer, EMAIL_FIELD),
        AcceptsMarketing = ReadBool(customer, ACCEPTS_MARKETING_FIELD, ACCEPTS_MARKETING_NAME),
        SendInvite = ReadBool(customer, SEND_INVITE_FIELD, SEND_INVITE_NAME) == true
      };
      // Without a customer id the Gid stays null.
      record.CustomerGid = record.CustomerId == null ? null :
        ShopifyId.ConverttoGqlId(record.CustomerId, CUSTOMER_NAMESPACE).ToString();
      record.Input = ReadInput(customer, record.Email);
      record.Addresses = new List<CustomerAddress>();
      // The default address comes from the customer row itself and goes first in Addresses. Each
      // address row is read with no prefix and takes its id from the id column.
      CustomerAddress defaultAddress = CustomerAddress.Read(customer, DEFAULT_ADDRESS_PREFIX,
        DEFAULT_ADDRESS_ID_FIELD, isDefaultAddress: true);
      if (defaultAddress != null) {
        record.Addresses.Add(defaultAddress);
      }
      record.Addresses.AddRange(addressRows.Select(row => CustomerAddress.Read(row, string.Empty,
        CUSTOMER_ID_FIELD, isDefaultAddress: false)).Where(address => address != null));
      // Metafields come inline as metafield_ columns and as rows of a Metafields view.
      // They may be mixed, but not both for the same namespace and key.
      record.Metafields = MetafieldSlots.Read(customer, "metafield_")
        .Concat(MetafieldSlots.ReadRows(metafieldRows)).ToList();
      MetafieldSlots.CheckDistinct(record.Metafields, CUSTOMER_LABEL);
      return record;
    }

    // Row columns and the customer input fields they fill.
    private static readonly string[,] INPUT_FIELDS = {
      { "first_name", "firstName" },
      { "last_name", "lastName" },
      { "note", "note" },
      { "phone", "phone" }
    };

    private static readonly char[] LIST_SEPARATORS = { ',' };
    /// <summary>
    /// Tags split on commas only; tax exemptions also split on semicolons and bars.
    /// </summary>
    private static readonly char[] EXEMPTION_SEPARATORS = { ',', ';', '|' };
    internal const string ADDRESSES_VIEW = "Addresses";
    internal const string CUSTOMER_ID_FIELD = "id";
    internal const string DEFAULT_ADDRESS_ID_FIELD = "def_addressid";
    internal const string CUSTOMER_LABEL = "customer";
    private const string CUSTOMER_NAMESPACE = "Customer";
    /// <summary>
    /// The default address reads prefixed columns such as def_city, and its flag from def_default.
    /// </summary>
    private const string DEFAULT_ADDRESS_PREFIX = "def_";
    private const string EMAIL_FIELD = "email";
    private const string ACCEPTS_MARKETING_FIELD = "accepts_marketing";
    private const string SEND_INVITE_FIELD = "send_email_invite";
    private const string TAGS_FIELD = "tags";
    private const string TAX_EXEMPTIONS_FIELD = "tax_exemptions";
    private const string ACCEPTS_MARKETING_NAME = "Accepts Marketing";
    private const string SEND_INVITE_NAME = "Send Invite Email";

    private static JObject ReadInput(Transaction customer, string email) {
      JObject input = new JObject();
      AddText(input, EMAIL_FIELD, email);
      for (int i = 0; i < INPUT_FIELDS.GetLength(0); ++i) {
        AddText(input, INPUT_FIELDS[i, 1], ReadText(customer, INPUT_FIELDS[i, 0]));
      }
      // Tags keep their case, so Distinct removes only exact repeats. Exemptions are upper-cased
      // first, so x;X|x gives the single entry X.
      List<string> tags = ReadList(customer, TAGS_FIELD, LIST_SEPARATORS, tag => tag);
      if (tags != null) {
        input.Add(new JProperty(TAGS_FIELD, new JArray(tags)));
      }
      List<string> exemptions = ReadList(customer, TAX_EXEMPTIONS_FIELD, EXEMPTION_SEPARATORS,
        exemption => exemption.ToUpperInvariant());
      if (exemptions != null) {
        input.Add(new JProperty("taxExemptions", new JArray(exemptions)));
      }
      return input;
    }

    /*
     * One column, split on the separators. Each entry is trimmed and normalised; empty
     * entries - a trailing comma, a doubled separator - are dropped, and duplicates removed.
     */
    private static List<string> ReadList(Transaction transaction, string fieldName,
      char[] separators, Func<string, string> normalise) {
      string text = ReadText(transaction, fieldName);
      // An empty column gives null and the field is left out. A value made only of separators and
      // spaces gives an empty list, which is still written as an empty array.
      if (text == null) {
        return null;
      }
      return text.Split(separators, StringSplitOptions.RemoveEmptyEntries)
        .Select(item => normalise(item.Trim()))
        .Where(item => item.Length > 0)
        .Distinct()
        .ToList();
    }

    internal static void AddText(JObject target, string name, string value) {
      // A null value adds nothing, so the input holds only fields that have values.
      if (value != null) {
        target.Add(new JProperty(name, value));
      }
    }

    /// <summary>
    /// Every customer and address column is read through this one reader, which is shared with
    /// metafields.
    /// </summary>
    internal static string ReadText(Transaction transaction, string fieldName) =>
      MetafieldsWriter.ReadText(transaction, fieldName);

    /*
     * A column with no value reads as null. A value which does not read as a boolean is an
     * error naming the value and the field.
     */
    internal static bool? ReadBool(Transaction transaction, string fieldName, string displayName) {
      // The text check comes first, so an empty column gives null and only a present value is
      // converted.
      string text = ReadText(transaction, fieldName);
      if (text == null) {
        return null;
      }
      try {
        return transaction.GetValue<bool>(fieldName);
      } catch (Exception) {
        throw new ShopifyException(string.Format(ShopifyRsrc.CUSTOMER_VALUE_INVALID, text,
          displayName));
      }
    }
  }
}
