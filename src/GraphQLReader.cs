/*
 * Reads records from GraphQL JSON through the base JSON reader and adjusts it in two places. When
 * the cached paths for a field or record are built, a path from GraphQLFieldBinding replaces the
 * default one. After the base reader fills a record's values, the binding is applied to them. The
 * binding's timestamp settings come from the reader options.
 */
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Reads a record out of the GraphQL JSON, taking the field and record paths from each
    /// <see cref="GraphQLFieldBinding"/> where there is one, and applying the binding to the
    /// values read.
    /// </summary>
    internal class GraphQLReader : JSONReader
    {
        private readonly GraphQLReaderOptions _graphReaderConfiguration;
        private readonly GraphQLFieldBinding _binding;

        public GraphQLReader(
            TransformDefinition tfmDef,
            IOControllerAdapter IOController,
            bool designerMode,
            GraphQLReaderOptions graphReaderConfiguration,
            string initialPathAttribute = "")
            : base(tfmDef, IOController, designerMode, initialPathAttribute)
        {
            _graphReaderConfiguration = graphReaderConfiguration;
            // With no options, timestamps default to MachineLocal and the binding gets a null shop
            // time zone.
            _binding = new GraphQLFieldBinding(
                _graphReaderConfiguration?.Timestamps ?? ShopifyTimestamps.MachineLocal,
                _graphReaderConfiguration?.ShopTimeZone);
        }

        public override void GetValues(TransformRecordDefinition recDef, string[] fieldIds, object[] values)
        {
            base.GetValues(recDef, fieldIds, values);
            // Apply must run after the base call because it works on the values just read through
            // the cached paths.
            _binding.Apply(recDef, fieldIds, values);
        }

        protected override JSONReader.FieldCache CreateFieldCache(TransformRecordField fldDef)
        {
            FieldCache defaultCache = base.CreateFieldCache(fldDef);
            string path = GraphQLFieldBinding.Path(fldDef);

            // A null binding path leaves the JPath the base cache derived, so fields without a
            // binding read as plain JSON.
            if (path != null)
            {
                defaultCache.JPath = path;
            }

            return defaultCache;
        }

        protected override JSONReader.RecordCache CreateRecordCache(TransformRecordDefinition recDef)
        {
            RecordCache defaultCache = base.CreateRecordCache(recDef);
            string path = GraphQLFieldBinding.RecordPath(recDef);
            // As for fields, only a non-null binding path replaces the record's default JPath.
            if (path != null)
            {
                defaultCache.JPath = path;
            }

            return defaultCache;
        }
    }
}
