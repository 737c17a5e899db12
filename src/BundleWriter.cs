/*
 * Writes bundle compositions to Shopify as variant metafields. For each parent record it reads the
 * Component child rows and replaces the parent variant's component_reference and
 * component_quantities lists. It also appends a parent summary to each listed component's
 * component_parents list. Metafields sit in a per-variant cache that is filled from Shopify on
 * first touch, and a change flags an entry unprocessed. CommitChangesToShopify then sends each
 * flagged entry by POST or PUT. Commit empties the cache and ends the first-commit phase, during
 * which fetched values are blanked so the first batch rebuilds the lists from nothing.
 */
using Newtonsoft.Json.Linq;
using Pelrobex.Data.Model.WebBehaviours;
using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.Model;
using Pelrobex.Utils.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pelrobex.Connectors.Shopify
{
    internal class BundleWriter : IOutputWriter
    {
        private TransformDefinition _tfmDef;
        private IOControllerAdapter _ioController;
        /// <summary>
        /// True until the first Commit; while true, values fetched from Shopify are blanked so
        /// appends start from an empty list.
        /// </summary>
        private bool _isFirstCommit = true;

        private List<string> _transactionExportSequence;
        private WriteRecordCache _writeCache;
        private ITransformAuditController _auditController;
        private WriterRewriteType _rewriteType;
        private IWriterWriteback<string> _textualRewriter;
        private string _commitTransaction;
        private HttpConnection _connection;
        private WebBehaviourDto _webBehaviour;

        /// <summary>
        /// Keeps the connection and resolves the web behaviour once; writes pass its BehaviourId
        /// and reads pass the whole object.
        /// </summary>
        public BundleWriter(
            HttpConnection connection,
            SystemConnectorDTO system)
        {
            _connection = connection;
            _webBehaviour = ShopifyIOControllerAdapter.GetWebserviceBehaviour(system, new BaseUrlProvider(system));
        }

        public int RecordCount => 0;

        public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache writeCache, ITransformAuditController auditController)
        {
            _tfmDef = tfmDefinition;
            _ioController = ioController;
            _transactionExportSequence = transactionExportSequence;
            _writeCache = writeCache;
            _auditController = auditController;

            _rewriteType = _tfmDef.Options.GetProperty<WriterRewriteType>("rewrite");

            if (_writeCache != null)
                _commitTransaction = _tfmDef.Options.GetProperty<string>(GlobalResources.XML_ATTR_WRITER_COMMIT_OPT);
        }

        public void BeginTransaction() { }

        /// <summary>
        /// Drops every cached metafield so the next batch re-reads current values from Shopify, and
        /// ends the first-commit phase so those values are kept for appending.
        /// </summary>
        public void Commit(Transaction beingComitted, ConfigurationServices configureService)
        {
            _variantMetaFields.Clear();
            _isFirstCommit = false;
        }

        public void WriteRecord(Transaction output)
        {
            if (output.TransactionId == "Component")
            {
                return; // No other information is available at this point to write back to Shopify
            }

            var componentReferenceList = new JArray();
            var quantitiesList = new JArray();
            // The record's variant_id becomes a ProductVariant GraphQL id; child ids are converted
            // the same way below.
            var variantId = ShopifyId.ConverttoGqlId(output.GetValue<string>("variant_id"), "ProductVariant");
            var componentVariantIds = new List<ShopifyId>();

            var configService = new ConfigurationServices(new Pelrobex.Utils.FileSystem.Windows.FileSystem(), new Pelrobex.Utils.Windows.Implementation.WindowsConfigurationProvider());

            var txnIter = new TransactionIterator(output.Data, _tfmDef, configService);
            // The first Read positions the iterator on the parent record so MoveChild can enter
            // its Component rows.
            txnIter.Read();
            
            // With no Component rows both lists stay empty, and the parent's reference and
            // quantity metafields are replaced with empty arrays.
            if (txnIter.MoveChild("Component"))
            {
                while (txnIter.Read())
                {
                    var component = txnIter.Item();
                    var childVariantId = ShopifyId.ConverttoGqlId(component.GetValue<string>("child_variant_id"), "ProductVariant");
                    
                    componentReferenceList.Add(childVariantId.ToString());
                    componentVariantIds.Add(childVariantId);

                    // References and quantities are added together, so entry n of each list
                    // describes the same component.
                    quantitiesList.Add(component.GetValue<int>("quantity"));
                }

                txnIter.MoveParent();
            }

            var metaId = new JProperty("id", variantId.ToString());
            var cRef = new JProperty("component_reference", new JObject(new JProperty("value", componentReferenceList)));
            var cQty = new JProperty("component_quantities", new JObject(new JProperty("value", quantitiesList)));
            // Parent summary shaped as {id, component_reference:{value:[...]},
            // component_quantities:{value:[...]}} that each component receives.
            var cPar = new JObject(metaId, cRef, cQty);
            
            SetMetaField(variantId, UpdateType.Replace, "component_reference", componentReferenceList);
            SetMetaField(variantId, UpdateType.Replace , "component_quantities", quantitiesList);
            foreach (var componentVariantId in componentVariantIds)
            {
                // Append adds to whatever the component already holds: a component in two bundles
                // ends up with two summaries, and one listed twice in the same bundle gets this
                // summary twice.
                SetMetaField(componentVariantId, UpdateType.Append, "component_parents", new JArray(cPar));
            }

            // Sends every still-flagged entry in the cache, not only this record's; entries sent
            // for earlier records are already marked processed and are skipped.
            CommitChangesToShopify(output);
        }
        private void CommitChangesToShopify(Transaction transaction)
        {
            foreach (var variantKeyValuePair in _variantMetaFields)
            {
                foreach (var metaFieldKeyValuePair in variantKeyValuePair.Value)
                {
                    if (!metaFieldKeyValuePair.Value.HasProcessed)
                    {
                        PostMetaFieldsToShopify(variantKeyValuePair.Key, metaFieldKeyValuePair.Value);
                    }
                }
            }
        }

        public void WriteCachedRecords() { }

        /// <summary>
        /// Cache keyed by variant, then by metafield key; it lives until the next Commit.
        /// </summary>
        private Dictionary<ShopifyId, Dictionary<string, MetaFieldItem>> _variantMetaFields = new Dictionary<ShopifyId, Dictionary<string,  MetaFieldItem>>();
        /// <summary>
        /// Replace stores the array serialized as the string value; Append parses the current
        /// string, adds the new items and serializes again, so [A] plus [B] gives [A,B], and a
        /// missing or empty value starts an empty array. Either way the entry is flagged for the
        /// next send.
        /// </summary>
        private void SetMetaField(ShopifyId variantId, UpdateType updateType, string key, JArray values)
        {
            var metaFieldItem = GetVariantMetaField(variantId, key);
            if (updateType == UpdateType.Replace)
            {
                metaFieldItem.Value["value"] = values.ToString();
            }
            else
            {
                var currentValueString = metaFieldItem.Value["value"]?.Value<string>();
                var currentArray = string.IsNullOrEmpty(currentValueString)
                    ? new JArray()
                    : JArray.Parse(currentValueString);

                foreach (var value in values)
                {
                    currentArray.Add(value);
                }
                metaFieldItem.Value["value"] = currentArray.ToString();
            }
            metaFieldItem.HasProcessed = false;
        }
        /// <summary>
        /// With no known id (null or 0) it POSTs to the variant's metafields collection, otherwise
        /// it PUTs to that metafield's own path; the body is {"metafield": value}.
        /// </summary>
        private void PostMetaFieldsToShopify(ShopifyId variantId, MetaFieldItem metaFieldItem)
        {
            // The finally block marks the entry processed whether or not the write succeeds, so it
            // is not sent again until it changes.
            try
            {
                var endpoint = metaFieldItem.Id == null || metaFieldItem.Id.Id == 0
                    ? $"/admin/api/2023-07/variants/{variantId.Id}/metafields.json"
                    : $"/admin/api/2023-07/variants/{variantId.Id}/metafields/{metaFieldItem.Id.Id}.json";

                var httpVerb = metaFieldItem.Id == null || metaFieldItem.Id.Id == 0
                    ? HttpVerb.POST
                    : HttpVerb.PUT;
                var data = new JObject(new JProperty("metafield", metaFieldItem.Value));
                
                _connection.Write(endpoint, _webBehaviour.BehaviourId, httpVerb, data.ToString(),
                    Encoding.UTF8.WebName, "application/json", "application/json", null, null);
            }
            catch (WebserviceException<string> ex)
            {
                // Rethrows a webservice failure as a plain Exception carrying the variant, the
                // message and the response body.
                throw new Exception($"Failed to write metafield to Shopify for variant {variantId}.Error - {ex.Message + " - " + ex.Response}");
            }
            finally { metaFieldItem.HasProcessed = true; }
        }

        private bool IsVariantMetaFieldCached(ShopifyId variantId)
        {
            return _variantMetaFields.ContainsKey(variantId);
        }
        /// <summary>
        /// When the variant is cached but lacks the key, an empty body from CreateMetaField is
        /// cached with no Id, so it is later POSTed. An uncached variant first has its metafields
        /// fetched and cached, then the method calls itself and takes the cached branch.
        /// </summary>
        private MetaFieldItem GetVariantMetaField(ShopifyId variantId, string metaFieldKey)
        {
            if (IsVariantMetaFieldCached(variantId))
            {
                if (_variantMetaFields[variantId].ContainsKey(metaFieldKey))
                    return _variantMetaFields[variantId][metaFieldKey];
                else
                {
                    var newMetaFieldItem = new MetaFieldItem
                    {
                        HasProcessed = false,
                        Value = CreateMetaField(metaFieldKey)
                    };
                    _variantMetaFields[variantId].Add(metaFieldKey, newMetaFieldItem);

                    return newMetaFieldItem;
                }
            }

            var endpoint = $"/admin/api/2024-01/metafields.json?metafield[owner_id]={variantId.Id}&metafield[owner_resource]=variants";
            var res = JObject.Parse(_connection.Get(endpoint, _webBehaviour, Encoding.UTF8.WebName, null, null).Value);

            var metaFieldDictionary = new Dictionary<string, MetaFieldItem>();
            var metaFields = res["metafields"] as JArray;
            foreach (var mf in metaFields)
            {
                var key = mf["key"].ToString();
                // Only the three bundle keys are cached; other metafields on the variant are
                // ignored.
                if (key != "component_parents" && key != "component_reference" && key != "component_quantities")
                {
                    continue;
                }

                if(_isFirstCommit)
                {
                    // We want to clear all metafields on the first commit, so we can start fresh
                    mf["value"] = null;
                }
                // The whole fetched metafield JSON becomes the body sent back later, paired with
                // its numeric id so that send is a PUT.
                metaFieldDictionary.Add(key, new MetaFieldItem { HasProcessed = false, Id = new ShopifyId { Id = long.Parse(mf["id"].ToString()) }, Value = mf });
            }

            _variantMetaFields.Add(variantId, metaFieldDictionary);
            return GetVariantMetaField(variantId, metaFieldKey);
        }
        /// <summary>
        /// Maps each bundle key to its Shopify metafield type in the custom namespace; any other
        /// key throws.
        /// </summary>
        private JObject CreateMetaField(string key)
        {
            var type = key switch
            {
                "component_reference" => "list.variant_reference",
                "component_quantities" => "list.number_integer",
                "component_parents" => "json",
                _ => throw new Exception("Invalid metafield key: " + key)
            };
            
            return new JObject(new JProperty("namespace", "custom"), new JProperty("key", key), new JProperty("type", type));
        }

        /// <summary>
        /// HasProcessed false means the body changed since it was last sent; Id is null for a
        /// metafield not yet known in Shopify.
        /// </summary>
        private class MetaFieldItem
        {
            public bool HasProcessed { get; set; }
            public ShopifyId Id { get; set; }
            public JToken Value { get; set; }
        }
        enum UpdateType
        {
            Replace,
            Append
        }
    }
}
