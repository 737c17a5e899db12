using System;
using System.Collections.Generic;
using System.Xml.XPath;

using Pelrobex.Data.Transform;
using Pelrobex.Resources;
using Pelrobex.JobDefinition;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using System.Text;
using System.Security.Cryptography;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Connectors.Shopify
{
	/// <summary>
	/// Writes a record into a GraphQL template held as an embedded resource, replacing every
	/// `{fieldName}` placeholder of an exported field with `gqlid : value,`.
	/// </summary>
	class GraphQLWriter : IOutputWriter
	{
		const string FLD_ATTRIB_TXT = "istext";

		/// <summary>
		/// The GraphQL id consumed by the API.
		/// Example: gqlid="id"
		/// Example: gqlid="ownerId"
		/// </summary>
		const string FLD_GRAPH_QL_ID = "gqlid";

		#region private fields:
		private TransformDefinition _tfmDef;
		private IOControllerAdapter _ioController;
		private List<string> _transactionExportSequence;
		private WriteRecordCache _writeCache;
		private ITransformAuditController _auditController;
		private string _graphQLTemplate;
		private WriterRewriteType _rewriteType;

		private IWriterWriteback<string> _textualRewriter;

		// Runtime values that depend on the transaction instance.
		private StringBuilder _outputBuilder;
		private string _commitTransaction;
		private bool _hasWriteCache;
		#endregion

		public GraphQLWriter(string graphQlTemplate)
		{
			// The template is read once, as UTF-8, and each transaction starts from a fresh copy
			// of it.
			using (var stream = ResourceHelper.GetEmbeddedResource(graphQlTemplate, typeof(GraphQLWriter).Assembly))
				this._graphQLTemplate = Encoding.UTF8.GetString(StreamUtil.ReadAllBytes(stream));
		}

		#region public methods (IOutputWriter)
		public void InitClass(TransformDefinition tfmDefinition, IOControllerAdapter ioController, List<string> transactionExportSequence, WriteRecordCache writeCache, ITransformAuditController auditController)
		{
			this._tfmDef = tfmDefinition;
			this._ioController = ioController;
			this._transactionExportSequence = transactionExportSequence;
			this._writeCache = writeCache;
			this._auditController = auditController;

			this._rewriteType = this._tfmDef.Options.GetProperty<WriterRewriteType>("rewrite");

			if (this._writeCache != null)
			{
				this._commitTransaction = this._tfmDef.Options.GetProperty<string>(GlobalResources.XML_ATTR_WRITER_COMMIT_OPT);
				this._hasWriteCache = this._tfmDef.TopRecordDefinition.RecordId != this._commitTransaction;
			}
		}

		public void BeginTransaction()
		{
			this._outputBuilder = new StringBuilder(this._graphQLTemplate);
		}

		public void Commit(Transaction beingComitted, ConfigurationServices configurationServices)
		{
			// With no rewrite the service's response is discarded.
			switch (this._rewriteType)
			{
				case WriterRewriteType.None:
					this._ioController.WriteDataSet(this._outputBuilder.ToString(), beingComitted);
					break;
				case WriterRewriteType.Sequential:
					// Created on the first sequential commit and reused afterwards.
					this._textualRewriter = this._textualRewriter ?? new JSONWriterSequentialReplay();
					this.RewriteValuesOntoTransaction(this._ioController.WriteDataSet(this._outputBuilder.ToString(), beingComitted), beingComitted, configurationServices);
					break;
				default: break;
			}
		}

		public void WriteCachedRecords()
		{
			// Not needed for this type of writer
		}

		public void WriteRecord(Transaction output)
		{
			TransformRecordDefinition transactionGQLDefinition = output.Definition;

			foreach (var field in transactionGQLDefinition)
			{
				if (!field.Attributes.HasAttribute(GlobalResources.XML_ATTR_WRITER_EXPORT_FLD))
				{
					continue;
				}

				// Only fields whose export attribute converts to true are written.
				if (!Converter.ConvertTo<bool>(field.Attributes.AttributeByName(GlobalResources.XML_ATTR_WRITER_EXPORT_FLD)))
				{
					continue;
				}

				var fieldName = field.Name;

				if (output.HasField(fieldName) && output.IsFieldSet(fieldName))
				{
					bool isText;
					bool.TryParse(field.AttributeByName(FLD_ATTRIB_TXT), out isText);
					var graphQlId = field.AttributeByName(FLD_GRAPH_QL_ID);
					// Text goes in escaped quotes because the GraphQL document is itself a JSON
					// string. Other values go in raw.
					var fieldValue = isText ? $"\\\"{EscapeText(output.GetValue(fieldName))}\\\"" : output.GetValue<string>(fieldName);
					var outputValue = graphQlId + " : " + fieldValue + ",";
					// Every occurrence of the placeholder is filled. Example: gqlid "title" with
					// text a"b gives title : \"a\\\"b\",
					this._outputBuilder.Replace("{" + fieldName + "}", outputValue);
				}
				else
				{
					// An unset field leaves no trace, so its argument is left out of the document.
					this._outputBuilder.Replace("{" + fieldName + "}", string.Empty);
				}
			}

			// These run over the whole document, values already written included, so line breaks,
			// tabs and double spaces inside text values change too. One pass halves runs of
			// spaces, so four become two.
			this._outputBuilder.Replace("\r\n", " ");
			this._outputBuilder.Replace("\t", " ");
			this._outputBuilder.Replace("  ", " ");
		}
		#endregion

		#region protected methods

		/// <summary>
		/// Writes the values returned by the service back onto the transaction.
		/// </summary>
		protected virtual void RewriteValuesOntoTransaction(string data, Transaction transaction, ConfigurationServices configurationServices)
		{
			// first part would be a receipt ie: {"Data":"[{\"Id\":\"43445252526\",\"Title\":\"Test-MIGRAR\"}]"}
			// REST API services will get the `__top__` element, so we need to use the state iterator
			if (string.IsNullOrEmpty(this._commitTransaction))
			{
				// Update on V7.7 the __top__ is the actual root so we can iterate from here
				TransactionIterator iterator = new TransactionIterator(transaction.Data.ParentNode, this._tfmDef, configurationServices);
				this._textualRewriter.RewriteValues(this._tfmDef, data, iterator);
			}
			else
			{
				this._textualRewriter.RewriteValues(this._tfmDef, data, transaction, null);
			}
		}
		#endregion

		#region private methods

		/// <summary>
		/// Escapes a text value for a GraphQL string that itself sits inside a JSON string.
		/// </summary>
		private static string EscapeText(object value)
		{
			var text = Convert.ToString(value);
			var graphQlText = text.Replace("\\", "\\\\").Replace("\"", "\\\"");
			// Escaped twice, once for the GraphQL string and once for the JSON string around it.
			// Example: a"b becomes a\"b, then a\\\"b.
			return graphQlText.Replace("\\", "\\\\").Replace("\"", "\\\"");
		}
		#endregion
	}
}
