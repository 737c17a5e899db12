/*
 * Sends records as GraphQL requests. The JSON writer it extends builds a variables token for the
 * records, and at commit that token is wrapped with the stored mutation text as {"query",
 * "variables"} and written through the base class's IO controller. The response is then processed
 * against the transaction and, when rewrite is Sequential, its values are replayed onto the
 * transaction. The base class's private members _ioController, _outerToken, _recordCache and
 * PopAndMoveToTop are reached by reflection, so their names must stay in step with JSONWriter.
 * Fields carrying a gqlnmspc attribute are written as Shopify global ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections.Concurrent;

using Pelrobex.Data.Transform;
using Pelrobex.Resources;
using Pelrobex.JobDefinition;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using System.Security.Cryptography;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// When using this type of writer, it is mandatory to have an element `gqlmutation` in the element `template`
	/// </summary>
	/// <example>
	/// Example:
	///  <template type="{templateSystemGuid}">
	///		<streams>
	///			<stream name="streamName" csvDocHeader="no">
	///				<gqlmutation><![CDATA[mutation {
	///	{fldProductId}product(input: {
	///		title: {fldProductTitle},
	///		descriptionHtml: {fldProductDescriptionHtml}
	///		}) {
	///		product {
	///		title
	///		}
	///	}
	///	}]]></gqlmutation>
	///		</stream>
	///	</streams>
	///		<templater>
	///		<templateId id="productCreateDocs" desc="The shopify REST API doc template"/>
	///		<templateId id="mutationTmpl" desc="GraphQL Shopify mutation"/>
	///		</templater>
	///		</template>
	/// </example>
	class GraphQLWriterV2 : JSONWriter
	{
		private readonly TransformDefinition _tfmDefinition;

		private WriterRewriteType _rewriteType;
		private string _commitTransaction;
		private IWriterWriteback<string> _textualRewriter;

		/// <summary>
		/// The mutation text comes from the definition's gqlmutation option.
		/// </summary>
		public GraphQLWriterV2(TransformDefinition tfmDefinition) : this(tfmDefinition, tfmDefinition.Options.GetProperty("gqlmutation")) { }
		public GraphQLWriterV2(TransformDefinition tfmDefinition, string graphQlMutation)
		{
			this.GraphQlMutation = graphQlMutation;
			this._tfmDefinition = tfmDefinition;
			// The rewrite type and commit option are read once here and hold for every commit.
			this._rewriteType = this._tfmDefinition.Options.GetProperty<WriterRewriteType>("rewrite");
			this._commitTransaction = this._tfmDefinition.Options.GetProperty<string>(GlobalResources.XML_ATTR_WRITER_COMMIT_OPT);
		}

		protected TransformDefinition TfmDefinition { get => _tfmDefinition; }
		protected string GraphQlMutation { get; set; }

		protected IOControllerAdapter IoController
		{
			get
			{
				// If the base class lacks a field of this name, GetField returns null and GetValue
				// throws.
				FieldInfo ioControllerFld = typeof(Pelrobex.Data.Transform.JSONWriter).GetField("_ioController", BindingFlags.NonPublic | BindingFlags.Instance);
				return ioControllerFld.GetValue(this) as IOControllerAdapter;
			}
		}

		#region public methods
		/// <summary>
		/// The order is: write the request, process the batch response, then optionally rewrite.
		/// The finally block pops back to the top even when the write or the processing throws.
		/// </summary>
		public override void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
		{
			try
			{
				string jsonStr = this.CommitWrite(beingComitted);
				TransactionIterator iterator = new TransactionIterator(beingComitted.Data, this._tfmDefinition, configurationServices);

				GraphQLResponseProcessor.ProcessGraphQLBatchResponse(jsonStr, iterator, this.AuditController);

				if (this._rewriteType == WriterRewriteType.Sequential)
				{
					// One replay rewriter is created on first use and reused by later commits.
					this._textualRewriter = this._textualRewriter ?? new JSONWriterSequentialReplay();
					this.RewriteValuesOntoTransaction(jsonStr, beingComitted, configurationServices);
				}
			}
			finally
			{
				this.PopAndMoveToTop();
			}
		}

		public override void Commit(Transaction beingComitted, TransactionIterator.IteratorState state, ConfigurationServices configurationServices)
		{
			try
			{
				string jsonStr = this.CommitWrite(beingComitted);
				// This overload iterates from a saved iterator state instead of the transaction's
				// data.
				TransactionIterator iterator = new TransactionIterator(state, configurationServices);

				GraphQLResponseProcessor.ProcessGraphQLBatchResponse(jsonStr, iterator, this.AuditController);

				if (this._rewriteType == WriterRewriteType.Sequential)
				{
					this._textualRewriter = this._textualRewriter ?? new JSONWriterSequentialReplay();
					this.RewriteValuesOntoTransaction(jsonStr, beingComitted, configurationServices);
				}
			}
			finally
			{
				this.PopAndMoveToTop();
			}
		}

		#endregion

		#region protected methods

		/// <summary>
		/// With no commit option, iteration starts at the parent of the transaction's data.
		/// Otherwise the values are rewritten straight onto the committed transaction.
		/// </summary>
		protected override void RewriteValuesOntoTransaction(string data, Transaction transaction, ConfigurationServices configurationServices)
		{
			// first part would be a receipt ie: {"Data":"[{\"Id\":\"43445252526\",\"Title\":\"Test-MIGRAR\"}]"}
			// REST API services will get the `__top__` element, so we need to use the state iterator
			if (string.IsNullOrEmpty(this._commitTransaction))
			{
				// Update on V7.7 the __top__ is the actual root so we can iterate from here
				TransactionIterator iterator = new TransactionIterator(transaction.Data.ParentNode, this._tfmDefinition, configurationServices);
				this._textualRewriter.RewriteValues(this._tfmDefinition, data, iterator);
			}
			else
			{
				this._textualRewriter.RewriteValues(this._tfmDefinition, data, transaction, null);
			}
		}

		protected override void WriteValueToNode(Transaction transaction, FieldWriteModel fieldModel, bool fieldSet, object fieldNode, MergeNodeAction mergeAction)
		{
			string fieldName = fieldModel.FieldName;
			// The gqlnmspc attribute is looked up on the field of the record whose id matches the
			// transaction. Without it, the base class writes the value unchanged.
			string gidNamespace = this._tfmDefinition.RecordDefById(transaction.TransactionId).FieldByName(fieldName).AttributeByName("gqlnmspc");
			if (String.IsNullOrEmpty(gidNamespace))
			{
				base.WriteValueToNode(transaction, fieldModel, fieldSet, fieldNode, mergeAction);
				return;
			}

			// An unset field falls back to the model's default value. An empty id writes JSON null
			// instead of a global id.
			string id = fieldSet ? transaction.GetValue<string>(fieldModel.FieldName) : fieldModel.DefaultValue;

			var outputValue =
				!String.IsNullOrEmpty(id)
				? ((object)ShopifyId.ConverttoGqlId(id, gidNamespace).ToString())
				: JValue.CreateNull();

			// The JSON property name comes from the model's Property, not from the field name.
			JProperty jsonElement = new JProperty(fieldModel.Property.Name, outputValue);
			JSONHelper.InsertNode(fieldNode as JContainer, jsonElement, mergeAction);
		}

		protected virtual string CommitWrite(Transaction beingComitted)
		{
			return this.IoController.WriteDataSet(this.BuildRequest().ToString(), beingComitted);
		}

		protected JObject BuildRequest()
		{
			// The request's variables are the writer's accumulated outer token.
			FieldInfo fieldInfo = typeof(JSONWriter).GetField("_outerToken", BindingFlags.Instance | BindingFlags.NonPublic);
			JToken outerToken = fieldInfo.GetValue(this) as JToken;
			JObject request = new JObject
			{
				new JProperty("query", GraphQlMutation),
				new JProperty("variables", outerToken)
			};

			// Fields without a relative path are written into the outer token only after the
			// request object is built, and each one is written once per pending transaction.
			this.GenerateAndResetNonRelativeFields(outerToken);

			return request;
		}

		protected void PopAndMoveToTop()
		{
			MethodInfo popAndMoveToTopMethod = typeof(JSONWriter).GetMethod("PopAndMoveToTop", BindingFlags.Instance | BindingFlags.NonPublic);
			popAndMoveToTopMethod.Invoke(this, new object[] { });
		}

		/// <summary>
		/// Example with cached fields [absolute A, relative B, absolute C]: A merges with Normal
		/// and C with NoMerge, because seeing any relative field clears firstGroup for the rest of
		/// that record.
		/// </summary>
		protected virtual void GenerateAndResetNonRelativeFields(JToken outerToken)
		{
			FieldInfo fieldCacheInfo = typeof(JSONWriter).GetField("_recordCache", BindingFlags.Instance | BindingFlags.NonPublic);
			Dictionary<string, RecordWriteModel> recordCache = fieldCacheInfo.GetValue(this) as Dictionary<string, RecordWriteModel>;

			foreach (var recordModel in recordCache.Values)
			{
				var firstGroup = true;
				foreach (var fieldWriteModel in recordModel.FieldCacheItems)
				{
					if (!fieldWriteModel.RelativePath)
					{
						// The processed flag is reset even for fields that are then skipped for
						// lack of a transaction.
						fieldWriteModel.AbsolutePathProcessed = false;
						var mergeAction = firstGroup ? MergeNodeAction.Normal : MergeNodeAction.NoMerge;
						if (fieldWriteModel.Transaction == null)
						{
							continue;
						}
						var rootNode = JSONHelper.MergeNodeTokenPath(outerToken as JContainer, fieldWriteModel.PathTokens, mergeAction);
						var fieldSet = fieldWriteModel.Transaction.HasField(fieldWriteModel.FieldName) && fieldWriteModel.Transaction.IsFieldSet(fieldWriteModel.FieldName);
						this.WriteValueToNode(fieldWriteModel.Transaction, fieldWriteModel, fieldSet, rootNode, mergeAction);
						// Clearing the transaction stops the next commit from writing this field
						// again until a new one is set.
						fieldWriteModel.Transaction = null;
					}
					else
					{
						firstGroup = false;
					}
				}
			}
		}

		#endregion
	}
}
