using System.Collections.Generic;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Where each of the fields a metafield is written from is to be found, decided by
    /// the import the record is for: the field naming the owner, how the owner's type is
    /// known, the field holding the content type and the namespace used when a row gives none
    /// </summary>
    internal sealed class MetafieldImportLayout
    {
        /// <summary>
        /// Keyed by import id with the default comparer, which is ordinal and case-sensitive, so
        /// "metafields" finds nothing. Each layout sets exactly one of ownerTypeField and
        /// ownerNamespace.
        /// </summary>
        private static readonly Dictionary<string, MetafieldImportLayout> BY_IMPORT = new Dictionary<string, MetafieldImportLayout>
        {
            {
                "Metafields", new MetafieldImportLayout(
                    ownerIdField: "owner_id", ownerIdName: "Owner Id", ownerTypeField: "owner_type", ownerNamespace: null,
                    typeField: "type", defaultNamespace: "custom")
            },
            {
                "ProductMeta", new MetafieldImportLayout(
                    ownerIdField: "product_id", ownerIdName: "Product Id", ownerTypeField: null, ownerNamespace: "Product",
                    typeField: "value_type", defaultNamespace: "inventory")
            },
            {
                "CustomerMeta", new MetafieldImportLayout(
                    ownerIdField: "customer_id", ownerIdName: "Customer Id", ownerTypeField: null, ownerNamespace: "Customer",
                    typeField: "value_type", defaultNamespace: "inventory")
            },
        };

        private MetafieldImportLayout(string ownerIdField, string ownerIdName, string ownerTypeField, string ownerNamespace,
            string typeField, string defaultNamespace)
        {
            OwnerIdField = ownerIdField;
            OwnerIdName = ownerIdName;
            OwnerTypeField = ownerTypeField;
            OwnerNamespace = ownerNamespace;
            TypeField = typeField;
            DefaultNamespace = defaultNamespace;
        }

        public string OwnerIdField { get; }
        public string OwnerIdName { get; }
        /// <summary>
        /// Null whenever OwnerNamespace is set, and OwnerNamespace is null whenever this is set.
        /// </summary>
        public string OwnerTypeField { get; }
        public string OwnerNamespace { get; }
        public string TypeField { get; }
        public string DefaultNamespace { get; }

        /// <summary>The layout for an import, or null when it writes no metafields</summary>
        public static MetafieldImportLayout ForImport(string importId)
        {
            // The null check must come first, because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key. A null id and an unknown id both give null.
            return importId != null && BY_IMPORT.TryGetValue(importId, out MetafieldImportLayout layout)
                ? layout
                : null;
        }
    }
}
