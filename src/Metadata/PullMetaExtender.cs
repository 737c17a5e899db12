using System;
using System.Collections.Generic;
using System.Drawing;

using Pelrobex.Utils;

using Pelrobex.Resources;

using Pelrobex.JobDefinition;

using Pelrobex.Utils.DTO;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// This Metadata Extender builds the required MetaData Document for the PULL execution. 
    /// </summary>
    public class PullMetaExtender : ICustomMetaExtender, ICustomReader
    {
        #region Private Members

        // Connector FileName
        private const string CONNECTOR_BITMAP = "Shopify.bmp";

        // The reader options ShopifyReaderOptions resolves
        private const string RDR_OPT_API = "API";
        private const string RDR_OPT_TIMESTAMPS = "Timestamps";

        private SystemConnectorDTO _connectorSettings = null;

        private MetaDataDocument _metaDocument = null;

        private string _currentImportId = null;

        #endregion

        #region Interface operators

        /// <summary>
        /// Gets the connector bitmap.
        /// </summary>
        /// <value>The connector bitmap.</value>
        public Bitmap ConnectorBitmap
        {
            get
            {
                // Each read builds a new Bitmap from the embedded resource, so the caller owns the
                // returned instance and should dispose it.
                return new Bitmap(ResourceHelper.GetEmbeddedResource(CONNECTOR_BITMAP, this.GetType().Assembly));
            }
        }

        /// <summary>
        /// Gets or sets the connector settings.
        /// </summary>
        public SystemConnectorDTO ConnectorSettings
        {
            get { return _connectorSettings; }
            set
            {
                // The document is rebuilt only for the first settings or for a different SystemId.
                // Setting the same system again keeps the current document, including any fields
                // ImportType added to it. A null value throws here once settings already exist.
                if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId)
                {
                    _connectorSettings = value;

                    MetaDataDocument md = new MetaDataDocument(ResourceHelper.GetEmbeddedResource("PullMetaData.xml", this.GetType().Assembly));

                    foreach (SystemImport si in md)
                    {
                        foreach (RecordAttributes ra in si.Records)
                        {
                        }
                    }

                    _metaDocument = md;
                }
            }
        }

        /// <summary>
        /// Gets the custom field attributes.
        /// </summary>
        /// <value>The custom field attributes.</value>
        public List<string> CustomFieldAttributes
        {
            // Each call returns a fresh empty list, so anything a caller adds to it is discarded.
            get { return new List<string>(); }
        }

        /// <summary>
        /// Gets the custom record attributes.
        /// </summary>
        /// <value>The custom record attributes.</value>
        public List<string> CustomRecordAttributes
        {
            get { return new List<string>(); }
        }

        /// <summary>
        /// Gets or sets the type of the import.
        /// </summary>
        /// <value>The type of the import.</value>
        public string ImportType
        {
            get { return _currentImportId; }
            set
            {
                // ConnectorSettings must be set first, because MetaDataDocument is null until
                // then. The website field is added to the shared document, so it stays on those
                // records after ImportType changes. The Contains check stops repeated sets from
                // adding it twice.
                _currentImportId = value;

                // Modifiy all the records to add the custom fields. If they do not already exist.
                foreach (RecordAttributes ra in this.MetaDataDocument[_currentImportId])
                {
                    // Add the website field
                    if (!ra.Contains(ShopifyConstants.CONNECTOR_FIELD_WEBSITE))
                        ra.Add(new FieldAttributes(ShopifyConstants.CONNECTOR_FIELD_WEBSITE, ShopifyConstants.CONNECTOR_FIELD_WEBSITE, IntManFieldTypeEnum.StringType));
                }
            }
        }

        /// <summary>
        /// Gets the meta data document.
        /// </summary>
        /// <value>The meta data document.</value>
        public MetaDataDocument MetaDataDocument
        {
            get { return _metaDocument; }
        }

        /// <summary>
        /// Gets the permitted imports.
        /// </summary>
        /// <value>The permitted imports.</value>
        public List<SystemImport> PermittedImports
        {
            get
            {
                if (_connectorSettings == null)
                    throw new InvalidOperationException("SystemConnector has not been set.");

                // The list is a new copy, so adding or removing entries leaves the document
                // unchanged. The SystemImport objects inside it are shared with the document,
                // though.
                return new List<SystemImport>(_metaDocument);
            }
        }

        /// <summary>
        /// Returns the connector name
        /// </summary>
        /// <param name="language">The language.</param>
        /// <returns></returns>
		public string PrettifiedConnectorName(string language)
		{
			return ShopifyRsrc.CONNECTOR_NAME;
		}

        /// <summary>
        /// Gets the reader options.
        /// </summary>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public IList<ReaderOption> GetReaderOptions(string language)
        {
            IList<ReaderOption> ro = new List<ReaderOption>();

            ro.Add(new ReaderOption(ShopifyConstants.RDR_OPT_ORD_STATUS, ShopifyRsrc.RDR_OPT_ORD_STATUS_NAME));
            ro.Add(new ReaderOption(ShopifyConstants.RDR_OPT_READ_TIMESPAN, ShopifyRsrc.READER_OPTION_TIMESPAN_NAME));
            ro.Add(new ReaderOption(RDR_OPT_API, ShopifyReaderOptions.ApiValues));
            ro.Add(new ReaderOption(RDR_OPT_TIMESTAMPS, ShopifyReaderOptions.TimestampValues));
            return ro;
        }

        /// <summary>
        /// Validates the settings.
        /// </summary>
        /// <param name="transformDefinition">The transform definition.</param>
        /// <param name="options">The options.</param>
        /// <param name="optionValues">The option values.</param>
        public void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options, string[] optionValues)
        {
            // optionValues is read by the same index as options, so it must hold at least
            // options.Count entries in matching order. Only the API and Timestamps values are
            // passed to ShopifyReaderOptions here. Order status and timespan values are not
            // examined.
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].Name == RDR_OPT_API) ShopifyReaderOptions.Api(optionValues[i]);
                if (options[i].Name == RDR_OPT_TIMESTAMPS) ShopifyReaderOptions.Timestamps(optionValues[i]);
            }
        }

        #endregion
    }
}
