using System.Web;
using System.Linq;
using Pelrobex.JobDefinition;
using Pelrobex.Connectors;
using Pelrobex.Resources;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.Data.Transform;
using Pelrobex.Connectors.Common;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Shared helper class used to determine a field's value, checking current transaction first and then backing up to the MetaData defined default.<br/>
    /// If value is not specified anywhere, null is returned.
    /// </summary>
    static class RecordFieldValue
    {
        /// <summary>
        /// Reads a field's value from a record.<br/>
        /// If this value is not set, the Meta Data's default value is returned.
        /// </summary>
        /// <param name="record">A valid Transaction instance.</param>
        /// <param name="fieldName">Name of the field that should be parsed and returned.</param>
        /// <returns>A value if set, or Meta Data default value. Null if neither is set.</returns>
        internal static string Read(Transaction record, TransformDefinition tfmDef, string fieldName)
        {
            // Null when the transform defines no record for this transaction id. In that case the
            // field is reported as unset.
            TransformRecordDefinition transformRecordDefinition = tfmDef.RecordDefById(record.TransactionId);
            
            // A field missing from the metadata returns null even if the transaction carries a
            // value for it.
            if (transformRecordDefinition == null      ||
                transformRecordDefinition.HasField(fieldName) == false)
            {
                return null;
            }

            // A field that is present but not set falls back to the "defvalue" attribute, which
            // may itself be null.
            return (record.HasField(fieldName) && record.IsFieldSet(fieldName)) ? record.GetValue<string>(fieldName)
                                                                                : transformRecordDefinition.FieldByName(fieldName).AttributeByName("defvalue");
        }
    }
}
