using System;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;

namespace Pelrobex.Connectors.Shopify
{
    // Whether a record is committed over the bulk operations.
    // The field must hold the same value on each record of a job, the first value read in the job sets it.
    internal sealed class BulkModeSwitch
    {
        internal const string FIELD = "use_bulk_operations";

        private readonly TransformDefinition _tfmDef;
        private readonly bool _designMode;
        private bool? _mode;

        public BulkModeSwitch(TransformDefinition tfmDef, bool designMode)
        {
            _tfmDef = tfmDef;
            _designMode = designMode;
        }

        internal bool IsBulk(Transaction record)
        {
            // Design mode never uses bulk and never fixes the job's mode.
            if (_designMode)
            {
                return false;
            }
            bool value;
            // A missing, blank or unparsable value reads as false. Spaces around the value are
            // ignored, so " True " selects bulk.
            bool bulk = bool.TryParse(RecordFieldValue.Read(record, _tfmDef, FIELD)?.Trim(), out value) && value;
            if (!_mode.HasValue)
            {
                _mode = bulk;
            }
            else if (_mode.Value != bulk)
            {
                // A record that disagrees with the first record read fails the job.
                throw new ShopifyException(string.Format(ShopifyRsrc.BULK_MODE_MIXED, bulk, _mode.Value));
            }
            return bulk;
        }
    }
}
