using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>A pricelist bulk entry: a row the source stages, or a price removal.</summary>
    internal abstract class PriceEntry
    {
        /// <summary>
        /// Nothing is checked here; a row built from a null value arrives with a null variant
        /// identifier.
        /// </summary>
        protected PriceEntry(Transaction header, string priceListId, string variantId)
        {
            Header = header;
            PriceListId = priceListId;
            VariantId = variantId;
        }

        internal Transaction Header { get; }
        internal string PriceListId { get; }
        internal string VariantId { get; }
        /// <summary>
        /// Outcome keeps its default until one of the three methods below sets it, and the last
        /// call wins.
        /// </summary>
        internal PriceEntryOutcome Outcome { get; private set; }
        internal string Message { get; private set; }

        /// <summary>The entry embedded in the operation, serialized as the mutation expects it.</summary>
        internal abstract string Json { get; }

        /// <summary>
        /// Apply leaves any earlier Message in place; only Fail and NotSend replace it.
        /// </summary>
        internal void Apply() => Outcome = PriceEntryOutcome.Applied;
        internal void Fail(string message) { Outcome = PriceEntryOutcome.Failed; Message = message; }
        internal void NotSend(string message) { Outcome = PriceEntryOutcome.NotSent; Message = message; }
    }

    /// <summary>A row staged by the source, serialized in full.</summary>
    internal sealed class PriceRow : PriceEntry
    {
        internal PriceRow(Transaction record, Transaction header, string priceListId, JObject value, string key)
            : base(header, priceListId, (string)value?["variantId"])
        {
            Record = record;
            // Formatting.None keeps the row compact on one line; a null value leaves Json null.
            Json = value?.ToString(Formatting.None);
            Key = key;
        }

        internal Transaction Record { get; }
        /// <summary>The key the row is grouped by within its pricelist; repeated keys go out in separate rounds.</summary>
        internal string Key { get; }
        internal override string Json { get; }
    }

    /// <summary>A removal by variant, serialized as the quoted variant identifier.</summary>
    internal sealed class PriceRemoval : PriceEntry
    {
        internal PriceRemoval(Transaction header, string priceListId, string variantId, bool beforeAdds)
            : base(header, priceListId, variantId) => BeforeAdds = beforeAdds;

        /// <summary>Whether the removal is sent before the source's rows.</summary>
        internal bool BeforeAdds { get; }
        /// <summary>
        /// Quoted and escaped as a JSON string, so a removal embeds as a bare string rather than an
        /// object.
        /// </summary>
        internal override string Json => JsonConvert.ToString(VariantId);
    }
}
