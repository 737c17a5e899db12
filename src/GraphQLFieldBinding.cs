/*
 * Applies each field's value converters to a record's values in place. The converter attribute of
 * a field is parsed by GraphQLValueConverters once and cached under the record id and field id.
 * The timestamp mode and shop time zone, fixed at construction, are passed to every parse.
 */
using System;
using System.Collections.Generic;
using Pelrobex.JobDefinition;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    ///	The converters applied to a record's field values, parsed from each field's converter
    ///	attribute once and cached per record and field.
    /// </summary>
    internal sealed class GraphQLFieldBinding
    {
        private readonly ShopifyTimestamps _timestamps;
        private readonly Func<TimeZoneInfo> _shopTimeZone;
        private readonly Dictionary<string, Func<object, object>[]> _conversions
            = new Dictionary<string, Func<object, object>[]>(StringComparer.Ordinal);

        public GraphQLFieldBinding(ShopifyTimestamps timestamps, ShopTimeZone shopTimeZone)
        {
            // Shop-local timestamps need a shop time zone; without one, the mode falls back to
            // MachineLocal.
            _timestamps = timestamps == ShopifyTimestamps.ShopLocal && shopTimeZone == null
                ? ShopifyTimestamps.MachineLocal
                : timestamps;
            // The delegate reads shopTimeZone.Value only when it is called, not at construction.
            _shopTimeZone = shopTimeZone == null ? (Func<TimeZoneInfo>)null : () => shopTimeZone.Value;
        }

        public static string Path(TransformRecordField fldDef)
            => Attribute(fldDef, "gqlxpath");

        public static string RecordPath(TransformRecordDefinition recDef)
            => recDef.Attributes.HasAttribute("gqlxpath") ? recDef.Attributes.AttributeByName("gqlxpath") : null;

        public void Apply(TransformRecordDefinition recDef, string[] fieldIds, object[] values)
        {
            // fieldIds and values are parallel arrays; each converted value replaces the original
            // at the same index.
            for (int f = 0; f < fieldIds.Length; f++)
            {
                Func<object, object>[] conversions = Conversions(recDef, fieldIds[f]);
                if (conversions.Length != 0)
                    values[f] = GraphQLValueConverters.Apply(conversions, values[f]);
            }
        }

        private Func<object, object>[] Conversions(TransformRecordDefinition recDef, string fieldId)
        {
            // Keys look like "record.field". A field missing from the definition is parsed with a
            // null attribute and cached too, so the lookup happens only once.
            string key = recDef.RecordId + "." + fieldId;
            if (!_conversions.TryGetValue(key, out Func<object, object>[] conversions))
            {
                TransformRecordField fldDef = recDef.HasField(fieldId) ? recDef.FieldByName(fieldId) : null;
                conversions = GraphQLValueConverters.Parse(key,
                    fldDef == null ? null : Attribute(fldDef, "converter"), _timestamps, _shopTimeZone);
                _conversions.Add(key, conversions);
            }
            return conversions;
        }

        private static string Attribute(TransformRecordField fldDef, string name)
            => fldDef.HasAttribute(name) ? fldDef.AttributeByName(name) : null;
    }
}
