/*
 * Parses and checks one transaction row before it is sent to Shopify. Read requires order_id and
 * kind, accepts only four kinds in any case, and requires an amount for capture and refund. It
 * also turns the order and parent ids into GraphQL ids and converts the typed fields, so a bad
 * value fails with a message naming the field. NeedsOrder tells the writer whether the order's
 * transactions must be fetched before the request can be planned.
 */
using Pelrobex.Data.Model;
using Pelrobex.Data.Transform;
using Pelrobex.Resources;
using System;
using System.Linq;

namespace Pelrobex.Connectors.Shopify
{   
    internal sealed class TransactionRecord
    {
        internal const string CAPTURE = "CAPTURE";
        internal const string SALE = "SALE";
        internal const string VOID = "VOID";
        internal const string REFUND = "REFUND";
        /// <summary>
        /// Kinds are compared after uppercasing, so "capture" or "Capture" is accepted.
        /// </summary>
        private static readonly string[] KINDS = new string[] { CAPTURE, SALE, VOID, REFUND };

        private TransactionRecord(Transaction transaction)
        {
            Transaction = transaction;
        }

        public Transaction Transaction { get; }
        public string OrderId { get; private set; }
        public string OrderGid { get; private set; }
        public string Kind { get; private set; }
        public decimal? Amount { get; private set; }
        public string Currency { get; private set; }
        public string Gateway { get; private set; }
        public string ParentGid { get; private set; }
        public bool? FinalCapture { get; private set; }
        public string ProcessedAt { get; private set; }
        public string Note { get; private set; }
        public bool? Notify { get; private set; }

        public bool NeedsOrder
        {
            // Because && binds tighter than ||, this is true for any kind but SALE without a
            // parent, for REFUND without a gateway, or for SALE with an amount but no currency; a
            // SALE of 10 with no currency gives true, and a SALE with currency USD gives false.
            get { return ParentGid == null && Kind != SALE || Kind == REFUND && Gateway == null || Kind == SALE && Amount.HasValue && Currency == null; }
        }

        public static TransactionRecord Read(Transaction transaction)
        {
            TransactionRecord record = new TransactionRecord(transaction)
            {
                OrderId = Text(transaction, "order_id"),
                Currency = Text(transaction, "currency")?.ToUpperInvariant(),
                Gateway = Text(transaction, "gateway"),
                Note = Text(transaction, "note")
            };
            if (record.OrderId == null)
            {
                throw new ShopifyException(String.Format(ShopifyRsrc.TRANSACTION_FIELD_REQUIRED, "Order Id"));
            }
            // The order id is converted only after the null check above.
            record.OrderGid = ShopifyId.ConverttoGqlId(record.OrderId, "Order").ToString();
            string kind = Text(transaction, "kind");
            if (kind == null)
            {
                throw new ShopifyException(String.Format(ShopifyRsrc.TRANSACTION_FIELD_REQUIRED, "Kind"));
            }
            record.Kind = kind.ToUpperInvariant();
            if (!KINDS.Contains(record.Kind))
            {
                throw new ShopifyException(String.Format(ShopifyRsrc.TRANSACTION_KIND_UNSUPPORTED, kind));
            }
            record.Amount = Read<decimal>(transaction, "amount", "Amount");
            if (!record.Amount.HasValue && (record.Kind == CAPTURE || record.Kind == REFUND))
            {
                throw new ShopifyException(String.Format(ShopifyRsrc.TRANSACTION_AMOUNT_REQUIRED, kind.ToLowerInvariant()));
            }
            string parentId = Text(transaction, "parent_id");
            // A missing parent_id leaves ParentGid null, which feeds NeedsOrder and the parent
            // write-back in the writer.
            record.ParentGid = parentId == null ? null : ShopifyId.ConverttoGqlId(parentId, "OrderTransaction").ToString();
            record.FinalCapture = Read<bool>(transaction, "final_capture", "Final Capture");
            record.Notify = Read<bool>(transaction, "notify", "Notify Customer");
            DateTime? processedAt = Read<DateTime>(transaction, "processed_at", "Processed At");
            // Dates are stored already formatted by OrderRecord.FormatDate, ready to be sent as
            // text.
            record.ProcessedAt = processedAt.HasValue ? OrderRecord.FormatDate(processedAt.Value) : null;
            return record;
        }

        private static string Text(Transaction transaction, string fieldName)
        {
            return MetafieldsWriter.ReadText(transaction, fieldName);
        }

        /// <summary>
        /// An empty field returns null without conversion, so optional values stay unset; a value
        /// that fails GetValue raises ShopifyException quoting the raw text and the display name.
        /// </summary>
        private static T? Read<T>(Transaction transaction, string fieldName, string displayName) where T : struct
        {
            string raw = Text(transaction, fieldName);
            if (raw == null)
            {
                return null;
            }
            try
            {
                return transaction.GetValue<T>(fieldName);
            }
            catch (Exception)
            {
                throw new ShopifyException(String.Format(ShopifyRsrc.ORDER_VALUE_INVALID, raw, displayName));
            }
        }
    }
}
