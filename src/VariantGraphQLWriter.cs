/*
 * Writes Shopify variants through GraphQLWriterV2 and sends option values as an array. Option
 * fields are skipped during the normal field write. After the base class writes the record,
 * option1 to option3 and their _name fields become objects with "name" and "optionName". These
 * objects are placed in "optionValues" on the base writer's nested insert object, which is reached
 * by reflection on JSONWriter's private _context. The inventory_management field is also turned
 * into a boolean.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Transform;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Handles Variant writing to Shopify
    /// </summary>
    class VariantGraphQLWriter : GraphQLWriterV2
    {
        /// <summary>
        /// Option slots option1 to option3 are examined, each with a matching option{i}_name field.
        /// </summary>
        internal const int MAX_OPTIONS = 3;

        public VariantGraphQLWriter(TransformDefinition tfmDef) : base(tfmDef)
        {
            
        }

        public override void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
        {
            base.Commit(beingComitted, configurationServices);
        }
        /// <summary>
        /// Override allows us to send an array of objects as part of the GraphQL request
        /// </summary>
        /// <param name="output"></param>
        protected override void WriteTransaction(Transaction output)
        {
            // The base write runs first so the nested insert object for this record exists before
            // the option array is attached.
            base.WriteTransaction(output);

            var options = new List<JObject>(MAX_OPTIONS);
            var hasOptions = false;

            
            // Example: option1 "Red" with option1_name "Color" gives
            // {"name":"Red","optionName":"Color"}. A slot with neither field set adds nothing, so
            // the array can hold fewer than three entries.
            for (int i = 1; i <= MAX_OPTIONS; i++)
            {
                var hasOption = false;
                var optionField = $"option{i}";
                string optionValue = null;
                var optionNameField = $"option{i}_name";
                string optionName = null;
                var option = new JObject();

                if (output.HasField(optionField) && output.IsFieldSet(optionField))
                {
                    hasOptions = true;
                    hasOption = true;
                    optionValue = output.GetValue<string>(optionField);
                    option.Add("name", optionValue);
                    
                }

                if (output.HasField(optionNameField) && output.IsFieldSet(optionNameField))
                {
                    hasOptions = true;
                    hasOption = true;
                    optionName = output.GetValue<string>(optionNameField);
                    option.Add("optionName", optionName);
                }

                if (hasOption)
                {
                    options.Add(option);
                }
            }
            //Unfortunate we don't have direct access to below: we have to ask C# to fix.
            //Give base class opportunity to write the 1st object ..as standrd
            //Then we get to fix the record up after insert.

            if (!hasOptions)
            {
                return;
            }

            // The insert point is not exposed, so the private _context field and its
            // NestedObjectInsertPoint property are read by reflection.
            var context = typeof(JSONWriter).GetField("_context", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(this);
            var nestedObj = context.GetType().GetProperty("NestedObjectInsertPoint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).GetValue(context) as JObject;
            var optionValues = nestedObj["optionValues"] as JArray;
            // An existing array is cleared and reused, so only this record's options remain in it.
            if (optionValues == null)
            {
                optionValues = new JArray();
                nestedObj["optionValues"] = optionValues;
            }
            else
            {
                optionValues.Clear();
            }
            foreach (var option in options)
            {
                optionValues.Add(option);
            }
        }
        protected override void WriteValueToNode(Transaction transaction, JSONWriter.FieldWriteModel fieldModel, bool fieldSet, object fieldNode, MergeNodeAction mergeAction)
        {
            // Every field whose name starts with "option" is skipped here, so option data reaches
            // the output only through WriteTransaction.
            if (fieldModel.FieldName.StartsWith("option"))
            {
                return;
            }
            // A set inventory_management value is parsed as "true" or "false" first. "shopify" in
            // any case maps to true, and any other value, null included, maps to false; for
            // example "Shopify" gives true and "manual" gives false.
            if (fieldSet && fieldModel.FieldName == "inventory_management")
            {
                var val = transaction.GetValue(fieldModel.FieldName);
                var outVal = val;
                if (bool.TryParse(val?.ToString(), out var res))
                {
                    outVal = res;
                }
                else if (val?.ToString().ToLowerInvariant() == "shopify")
                {
                    outVal = true;
                }
                else
                    outVal = false;
                var prop = new JProperty(fieldModel.Property.Name, outVal);
                JSONHelper.InsertNode(fieldNode as JContainer, prop, mergeAction);
                return;
            }

            
            base.WriteValueToNode(transaction, fieldModel, fieldSet, fieldNode, mergeAction);
        }
    }
}
