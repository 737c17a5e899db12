/*
 * Reads one order's transactions through the inherited JSON reader and removes those whose status
 * or kind fails the comma-separated filters. It then copies the requested payment fields into the
 * caller's value array. GetValues needs a fixed order: set the order id, read the source, prune
 * the current top object in place, then extract. CreateTransform builds the matching transform
 * from an embedded metadata resource, typing every requested field as an integer.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Utils;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Reads and prepares order transaction for processing with pick filters. Does values prune on transactions.
    /// </summary>
    public class PaymentReader : JSONReader
    {
        private const string PAYMENT_META = "PaymentMeta.xml";
        private readonly string[] _paymentFields;
        private readonly string[] _paymentStatus;
        private readonly string[] _paymentKind;
        /// <summary>
        /// True when the status option held no entries after splitting. Status is then not checked
        /// at all. The kind flag below works the same way.
        /// </summary>
        private readonly bool _emptyPaymentStatuses;
        private readonly bool _emptyPaymentKinds;

        public PaymentReader(string paymentStatusFilterOption, string paymentKindFilterOption, string[] paymentFields,
            TransformDefinition tfmDef, IOControllerAdapter iOControllerAdapter)
            : base(tfmDef, iOControllerAdapter, false, "")
        {
            // Empty entries are dropped and the rest are trimmed, so "paid, pending" becomes
            // ["paid", "pending"].
            _paymentStatus = paymentStatusFilterOption
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).ToArray();
            _paymentKind = paymentKindFilterOption
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).ToArray();
            _paymentFields = paymentFields;
            _emptyPaymentStatuses = _paymentStatus.Length == 0;
            _emptyPaymentKinds = _paymentKind.Length == 0;
        }

        public void GetValues(object id, object[] values)
        {
            // The order id must be set as an option before MoveNextSource, so the next source read
            // returns that order.
            _iocCtrl.SetOption("OrderId", id);
            MoveNextSource();
            // Pruning has to run after the read and before extraction; otherwise filtered-out
            // transactions would still be present when the field values are read.
            PrunePaymentTransactions();
            GetValues(_tfmDef.TopRecordDefinition, _paymentFields, values);
        }

        /// <summary>
        /// Removes payment transactions that do not match the pick filters
        /// </summary>
        private void PrunePaymentTransactions()
        {
            // With both filters empty, every transaction is kept.
            if (_emptyPaymentStatuses && _emptyPaymentKinds)
                return; // no filters

            JArray paymentTransactions = _topPtr["transactions"] as JArray;
            if (paymentTransactions == null || paymentTransactions.Count == 0)
                return; // no payment transactions

            // The loop walks backwards so that RemoveAt never shifts an entry that has not been
            // visited yet.
            for (int i = paymentTransactions.Count - 1; i >= 0; i--)
            {
                JObject paymentTransaction = paymentTransactions[i] as JObject;

                // When both filters are set, a transaction must match both. Example: with status
                // "success" and kind "sale,capture", a transaction with status SUCCESS and kind
                // refund is removed. A missing status or kind is compared as null and matches no
                // entry.
                bool keep = true;
                if (!_emptyPaymentStatuses)
                {
                    keep &= _paymentStatus.Contains(paymentTransaction["status"]?.ToString(),
                        StringComparer.OrdinalIgnoreCase);
                }
                if (!_emptyPaymentKinds)
                {
                    keep &= _paymentKind.Contains(paymentTransaction["kind"]?.ToString(),
                        StringComparer.OrdinalIgnoreCase);
                }
                if (!keep)
                {
                    paymentTransactions.RemoveAt(i);
                }
            }
        }

        public static TransformDefinition CreateTransform(string[] paymentFields, string transformId)
        {
            JobDefinition.JobDefinition job = new JobDefinition.JobDefinition
            {
                JobId = "Payments"
            };
            TransformDefinition transform = job.CreateTransform(null, new CustomConnectorTransformSetup());
            transform.TransformId = transformId;

            TransformRecordDefinition payment = transform.CreateTransformRecord("Payments");
            foreach (string paymentField in paymentFields)
            {
                // Every field is typed Integer, whatever its name.
                payment.CreateField(paymentField).Type = Resources.IntManFieldTypeEnum.Integer;
            }

            MetaDataDocument metaDoc = new MetaDataDocument(
                ResourceHelper.GetEmbeddedResource(PAYMENT_META, typeof(PaymentReader).Assembly));
            SystemImport systemImport = metaDoc["Payments"];

            transform.TransposeSystemImport(systemImport, TranspositionOptions.TgtMapFromSrc_SkipDestMatch);
            // Marks the transform's connector transaction type as "Payments".
            transform.Options.SetProperty(Resources.GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, "Payments", false);
            transform.TransformType = Resources.TransformTypes.Import;

            return transform;
        }
    }
}
