using System;
using System.Collections.Generic;
using MediatR;
using Newtonsoft.Json;
using Pelrobex.Data.Transform;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.JobDefinition;
using Pelrobex.Resources;
using Pelrobex.Scripting.Eval.VbScript;
using Pelrobex.Utils;
using Pelrobex.Utils.DTO;
using Pelrobex.Utils.FileSystem.Model;
using Pelrobex.Utils.Net;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// Reads a set of records from the Shopify GraphQL (Admin API) endpoint.
    /// GraphQL always POSTs a query.
    /// The transform's query text is sent with its parameters as variables; cursor pagination is driven by
    /// the IPagingHandler chain (GraphQLPagingHandler), which edits variables.endCursor and pulls
    /// hasNextPage/endCursor back from the response.
    /// </summary>
    /// <remarks>
    /// GraphQL "errors" arrays surface as exceptions via the response processor.
    /// </remarks>
    internal class GraphQLIOController : ShopifyIOControllerAdapter
    {
        private readonly GraphQLReaderOptions _readerOptions;
        private string _url;
        private bool _hasFetched;

        ///> GraphQL must always POST
        protected override HttpVerb ReadOperation { get; set; } = HttpVerb.POST;

        public GraphQLIOController(TransformDefinition tfmDef, bool designMode,
            SystemConnectorDTO systemConnectorDTO, ITransformAuditController auditController,
            IVbScriptEvaluatorFactory vbScriptFactory, IMediator mediator,
            HttpConnection connection, GraphQLReaderOptions readerConfiguration, IBaseUrlProvider urlProvider,
            IConnectorSettingsManager connectorSettingsManager, IFileSystem fileSystem = null)
            : base(tfmDef, designMode, systemConnectorDTO, auditController, vbScriptFactory, mediator,
                connection, urlProvider, connectorSettingsManager, fileSystem)
        {
            _readerOptions = readerConfiguration;

            ///> Using GraphQLPagingHandler to set read many records query cursor for GraphQL
            GraphQLPagingHandler pagingHandler = new GraphQLPagingHandler(_readerOptions.PagingPath);
            // The new handler replaces the current head of the chain and takes over its successor,
            // so the old head is no longer called.
            pagingHandler.NextHandler = PagingHandler.NextHandler;
            PagingHandler = pagingHandler;
        }

        /// <summary>
        /// GraphQL payloads are JSON - must not defer to the XML-assuming HTTP connection.
        /// </summary>
        protected override string ContentType
        {
            get
            {
                // Fixed at JSON; the setter ignores assignments so nothing can switch it back.
                return "application/json";
            }
            set
            {

            }
        }

        /// <summary>
        /// The reader options' URL when one is configured, otherwise the base URL.
        /// </summary>
        protected override string Url
        {
            get
            {
                // An empty reader URL falls back to the base URL.
                return string.IsNullOrEmpty(this._readerOptions.Url) ? base.Url : this._readerOptions.Url;
            }
            set
            {
                base.Url = value;
            }
        }

        /// <summary>
        /// Once fetched by GraphQL to take into account EOF bool.
        /// </summary>
        protected override bool HasFetched
        {
            get
            {
                return _hasFetched;
            }
            set
            {
                _hasFetched = value;
            }
        }


        /// <summary>
        /// Specifies when EOF reached - the paging handler clears the fetched flag while
        /// further pages remain to be requested.
        /// </summary>
        /// <value><c>true</c> if eof; otherwise, <c>false</c>.</value>
        public override bool EOF
        {
            get
            {
                // The paging handler clears the fetched flag by ref while pages remain, so EOF
                // stays false until the last page.
                return this.HasFetched;
            }
        }

        public override void ResetController(Transaction transaction)
        {
            // Clears the flag so the next read starts again.
            this.HasFetched = false;
        }

        /// <summary>
        /// Submits the GraphQL POST (with cursor paging resolved through the IPagingHandler chain,
        /// which sets variables.endCursor and pulls hasNextPage/endCursor from the response) then
        /// validates and unwraps the response via GraphQLResponseProcessor.
        /// </summary>
        /// <returns>The next page of record data (the selected GraphQL array).</returns>
        public override string FetchNextTextData()
        {
            // A fetch after EOF is an error, not an empty page.
            if (HasFetched)
            {
                throw new InvalidOperationException(ShopifyRsrc.GRAPH_QL_EOF_ERR);
            }

            // Set before the request; the paging handler resets it when more pages follow.
            HasFetched = true;

            // Kept in a field because the paging handler may rewrite it by ref; follow-ups then
            // post to the updated URL.
            _url = this.Url;
            IPagingHandler pagingHandler = this.PagingHandler;
            // Rebuilt from the reader options on each fetch; the setter does not change what the
            // getter returns.
            string body = this.ReadBody;
            Dictionary<string, string> transposedHeaders = HttpHeaderTransposer.Transpose(
                this.WebserviceBehaviour?.Headers, this.RequestHeaders, Transaction);

            /// Executor for one page request, throttled - used for the paged request and for any
            /// truncation follow-up
            PageRequestHandler<string> pageHandler = (url, requestBody, headers) =>
            {
                // Every request goes through the throttle, including truncation follow-ups.
                return ShopifyGraphQLThrottle.Execute(
                    () => this.HttpConnection.Write(url, this.WebserviceBehaviour, this.ReadOperation, requestBody,
                        this.CharacterEncoding, this.ContentType, this.AcceptType, headers, _tfmDef.TransformId),
                    url);
            };

            /// Cursor paging driven by the paging-handler chain (set up in the constructor), which
            /// writes the cursor into the request and flags whether further pages remain
            IResponse<string> webResponse = pagingHandler.PageRequest(ref _url, ref body, ref _hasFetched, transposedHeaders, pageHandler);
            // The main response is checked for GraphQL errors before any follow-up is sent.
            GraphQLResponseProcessor.ProcessGraphQL(webResponse, _tfmDef.TopRecordDefinition.RecordId);

            // Complete any list the query truncated with a nested first: cap by re-issuing the owning node
            // query itself, resuming at that connection's cursor. Walks the descendants generically, so no
            // matter where the truncated list sits.
            string transformedResult = GraphQLNestedConnectionPager.Complete(webResponse.Value, _readerOptions,
                followUpBody =>
                {
                    // Follow-ups reuse the paged request's URL and headers, and each one is
                    // error-checked like the main response.
                    IResponse<string> followUpResponse = pageHandler.Invoke(_url, followUpBody, transposedHeaders);
                    return GraphQLResponseProcessor.ProcessGraphQL(followUpResponse.Value, _tfmDef.TopRecordDefinition.RecordId);
                });

            /// Project the GraphQL response onto exactly the selected array - strips the data/pageInfo wrappers so
            /// the downstream XSD and shape parsing see only the records
            return GraphQLArrayProjector.Apply(transformedResult, _readerOptions);
        }

        /// <summary>
        /// The GraphQL request body: the configured query, with the configured parameters as its variables.
        /// </summary>
        protected override string ReadBody
        {
            get
            {
                return GetParameterisedGraphQlBody();
            }
            set
            {
                base.ReadBody = value;
            }
        }

        private string GetParameterisedGraphQlBody()
        {
            // Serialises to {"query":...,"variables":...}; null parameters are sent as null
            // variables.
            return JsonConvert.SerializeObject(new { query = _readerOptions.GraphQuery, variables = _readerOptions.Parameters });
        }
    }
}
