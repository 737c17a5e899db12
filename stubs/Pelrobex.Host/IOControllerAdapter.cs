// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// IOControllerAdapter: the base of a connector's IO controller. The connector supplies reading (EOF,
// FetchNextTextData) and writing (WriteDataSet); the web-service members hold what a web-service controller
// sends: URL, body, verb, content types, headers, the web behaviour, the HTTP connection and the paging chain.
using System.Collections.Generic;
using Pelrobex.Data.Model.WebBehaviours;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.JobDefinition;
using Pelrobex.Utils;

namespace Pelrobex.Data.Transform
{
    public abstract class IOControllerAdapter
    {
        protected TransformDefinition _tfmDef;

        protected IOControllerAdapter(TransformDefinition tfmDef, PropertyHelper controller)
        {
            _tfmDef = tfmDef;
            PagingHandler = PagingFactory.Get(null);
        }

        public virtual string CharacterEncoding { get; set; } = "utf-8";
        public abstract bool Monitor { get; set; }
        public abstract bool SupportsMonitor { get; }
        public abstract List<string> ControllerFields { get; }
        public abstract bool EOF { get; }

        public abstract bool IsValidController();
        public abstract void BeginTransaction();
        public abstract void Commit();
        public abstract string GetField(string field);
        public abstract void SetOption(string option, object value);
        public abstract byte[] FetchNextBinaryData();
        public abstract string FetchNextTextData();
        public abstract byte[] WriteDataSet(byte[] data, Transaction transaction);
        public abstract string WriteDataSet(string text, Transaction transaction);
        public abstract R WriteDataSet<R, W>(W stream, Transaction transaction);
        public abstract void ResetController();

        // Ready to read again for this transaction (the source of header placeholders).
        public virtual void ResetController(Transaction transaction)
        {
            Transaction = transaction;
            HasFetched = false;
            ResetController();
        }

        protected virtual string Url { get; set; }
        protected virtual string ReadBody { get; set; }
        protected virtual HttpVerb ReadOperation { get; set; } = HttpVerb.GET;
        protected virtual string ContentType { get; set; } = "application/json";
        protected virtual string AcceptType { get; set; } = "application/json";
        protected virtual bool HasFetched { get; set; }
        protected IPagingHandler PagingHandler { get; set; }
        protected WebBehaviourDto WebserviceBehaviour { get; set; }
        protected Dictionary<string, string> RequestHeaders { get; set; } = new Dictionary<string, string>();
        protected Transaction Transaction { get; set; }
        protected HttpConnection HttpConnection { get; set; }
    }
}
