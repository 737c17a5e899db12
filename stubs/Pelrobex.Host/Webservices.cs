// Stand-in for the Pelrobex platform (the host program that loads the connector); holds only what the plug-in uses.
// Web services: web behaviours, the HTTP connection (real HTTP through HttpWebRequest), the paging-handler chain,
// web-service lookups, and Pelrobex.Utils.HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using MediatR;
using Pelrobex.Data.Model.WebBehaviours;
using Pelrobex.Data.Transform.Webservices;
using Pelrobex.Utils;
using Pelrobex.Utils.Entities;
using Pelrobex.Utils.Net;
using Pelrobex.Utils.Services;
using Pelrobex.Utils.Xml;

namespace Pelrobex.Utils.Net
{
    public interface IResponse<T>
    {
        T Value { get; }
    }

    internal class Response<T> : IResponse<T>
    {
        public Response(T value) { Value = value; }
        public T Value { get; }
    }
}

namespace Pelrobex.Data.Model.WebBehaviours
{
    // How to reach a web service: its base URL (relative request URLs are resolved against it) and the headers
    // every request carries (e.g. authentication). The host knows behaviours by BehaviourId.
    public class WebBehaviourDto
    {
        private static readonly List<WebBehaviourDto> Known = new List<WebBehaviourDto>();

        public WebBehaviourDto()
        {
            lock (Known) Known.Add(this);
        }

        public Guid BehaviourId { get; set; } = Guid.NewGuid();
        public string BaseUrl { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        internal static WebBehaviourDto Find(Guid id)
        {
            lock (Known) return Known.LastOrDefault(b => b.BehaviourId == id);
        }
    }
}

namespace Pelrobex.Data.Transform.Webservices
{
    public enum HttpVerb { GET, POST, PUT }

    public interface IHandlerFactory { }

    public static class HandlerFactoryFactory
    {
        public static IHandlerFactory Create(IMediator mediator, Pelrobex.Data.Transform.ITransformAuditController auditController, ConfigurationServices configurationServices) =>
            new HandlerFactory();

        private class HandlerFactory : IHandlerFactory { }
    }

    public class WebserviceException<T> : Exception
    {
        public WebserviceException(string message, T response) : base(message) { Response = response; }
        public T Response { get; }
    }

    public class HttpConnection : IDisposable
    {
        public HttpConnection(Pelrobex.Data.Transform.ITransformAuditController auditController, IMediator mediator, IHandlerFactory handlerFactory) { }

        public IResponse<string> Write(string url, WebBehaviourDto behaviour, HttpVerb verb, string body, string characterEncoding,
            string contentType, string acceptType, Dictionary<string, string> headers, string transformId)
        {
            var all = new Dictionary<string, string>(behaviour?.Headers ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>()) all[header.Key] = header.Value;
            if (!string.IsNullOrEmpty(contentType)) all["Content-Type"] = contentType;
            if (!string.IsNullOrEmpty(acceptType)) all["Accept"] = acceptType;
            Encoding encoding = string.IsNullOrEmpty(characterEncoding) ? Encoding.UTF8 : Encoding.GetEncoding(characterEncoding);
            try
            {
                using (HttpWebResponse response = Http.Send(Resolve(behaviour, url), verb.ToString(), all, verb == HttpVerb.GET ? null : body, encoding))
                    return new Response<string>(Http.ReadBody(response));
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse failed)
            {
                string text = Http.ReadBody(failed);
                throw new WebserviceException<string>(verb + " " + url + " failed: " + (int)failed.StatusCode + " " + failed.StatusDescription, text);
            }
        }

        public IResponse<string> Write(string url, Guid behaviourId, HttpVerb verb, string body, string characterEncoding,
            string contentType, string acceptType, Dictionary<string, string> headers, string transformId) =>
            Write(url, WebBehaviourDto.Find(behaviourId) ?? throw new ArgumentException("Unknown web behaviour " + behaviourId),
                verb, body, characterEncoding, contentType, acceptType, headers, transformId);

        public IResponse<string> Get(string url, WebBehaviourDto behaviour, string characterEncoding, Dictionary<string, string> headers, string transformId) =>
            Write(url, behaviour, HttpVerb.GET, null, characterEncoding, null, "application/json", headers, transformId);

        public void Dispose() { }

        private static string Resolve(WebBehaviourDto behaviour, string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri absolute) && (absolute.Scheme == "http" || absolute.Scheme == "https"))
                return absolute.ToString();
            if (string.IsNullOrEmpty(behaviour?.BaseUrl)) throw new InvalidOperationException("No base URL to resolve " + url);
            return behaviour.BaseUrl.TrimEnd('/') + "/" + (url ?? string.Empty).TrimStart('/');
        }
    }

    public static class HttpHeaderTransposer
    {
        // The behaviour's headers overlaid with the request's, {field} placeholders filled from the transaction.
        public static Dictionary<string, string> Transpose(Dictionary<string, string> behaviourHeaders, Dictionary<string, string> requestHeaders, Pelrobex.Data.Transform.Transaction transaction)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, string> source in new[] { behaviourHeaders, requestHeaders })
                foreach (KeyValuePair<string, string> header in source ?? new Dictionary<string, string>())
                    result[header.Key] = Pelrobex.Data.Transform.TransformTaskListGenerator.TransformString(header.Value, transaction);
            return result;
        }
    }

    public class PagingSettings { }

    public delegate IResponse<T> PageRequestHandler<T>(string url, string body, Dictionary<string, string> headers);

    public interface IPagingHandler
    {
        void Initialise(PagingSettings pagingSettings, WebBehaviourDto webserviceBehaviour);
        IPagingHandler NextHandler { get; set; }
        bool DeferEOFToReader { get; }
        IResponse<T> PageRequest<T>(ref string requestUri, ref string body, ref bool endOfRequest, Dictionary<string, string> headers, PageRequestHandler<T> pageHandler);
    }

    // The host's chain for a behaviour without paging: a single-page handler in front of the handler that sends
    // the request. A connector puts its own paging handler in front of the sender (NextHandler).
    public static class PagingFactory
    {
        public static IPagingHandler Get(WebBehaviourDto behaviour)
        {
            IPagingHandler sender = new RequestHandler();
            IPagingHandler single = new SinglePageHandler { NextHandler = sender };
            sender.Initialise(new PagingSettings(), behaviour);
            single.Initialise(new PagingSettings(), behaviour);
            return single;
        }

        private class SinglePageHandler : IPagingHandler
        {
            public void Initialise(PagingSettings pagingSettings, WebBehaviourDto webserviceBehaviour) { }
            public IPagingHandler NextHandler { get; set; }
            public bool DeferEOFToReader => false;

            public IResponse<T> PageRequest<T>(ref string requestUri, ref string body, ref bool endOfRequest, Dictionary<string, string> headers, PageRequestHandler<T> pageHandler)
            {
                IResponse<T> response = NextHandler.PageRequest(ref requestUri, ref body, ref endOfRequest, headers, pageHandler);
                endOfRequest = true;
                return response;
            }
        }

        private class RequestHandler : IPagingHandler
        {
            public void Initialise(PagingSettings pagingSettings, WebBehaviourDto webserviceBehaviour) { }
            public IPagingHandler NextHandler { get; set; }
            public bool DeferEOFToReader => false;

            public IResponse<T> PageRequest<T>(ref string requestUri, ref string body, ref bool endOfRequest, Dictionary<string, string> headers, PageRequestHandler<T> pageHandler)
            {
                endOfRequest = true;
                return pageHandler(requestUri, body, headers);
            }
        }
    }

    internal static class Http
    {
        internal static HttpWebResponse Send(string url, string method, Dictionary<string, string> headers, string body, Encoding encoding)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) request.ContentType = header.Value;
                else if (string.Equals(header.Key, "Accept", StringComparison.OrdinalIgnoreCase)) request.Accept = header.Value;
                else request.Headers[header.Key] = header.Value;
            }
            if (body != null)
            {
                byte[] bytes = encoding.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            return (HttpWebResponse)request.GetResponse();
        }

        internal static string ReadBody(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}

namespace Pelrobex.Data.Transform.Lookup
{
    public class WebserviceLookupEntity
    {
        public HttpContentType ContentType { get; set; }
        public string QueryUrl { get; set; }
        public string ReturnPath { get; set; }
        public WebserviceBehaviour WebserviceBehaviour { get; set; }
    }

    public class WebserviceLookup
    {
        // GETs the entity's URL ({field} placeholders filled from the transaction) and returns the text at its
        // ReturnPath, an XPath into the reply converted by JSONConverter.ConvertJSON (null when nothing is there).
        public object Lookup(WebserviceLookupEntity entity, Pelrobex.Data.Transform.Transaction transaction, string defaultValue)
        {
            var headers = new Dictionary<string, string> { ["Accept"] = "application/json" };
            if (entity.WebserviceBehaviour?.AuthenticationType == HttpAuthenticationType.Basic && entity.WebserviceBehaviour.AuthenticationObject is BasicHttpAuth auth)
            {
                string credentials = auth.UserId + ":" + Encryption.DecryptString(auth.Password, string.Empty);
                headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            }
            string url = Pelrobex.Data.Transform.TransformTaskListGenerator.TransformString(entity.QueryUrl, transaction);
            string text;
            using (HttpWebResponse response = Http.Send(url, "GET", headers, null, Encoding.UTF8))
                text = Http.ReadBody(response);
            if (entity.WebserviceBehaviour?.Trace == true)
                Pelrobex.Log.TraceUtility.WriteToTrace("Webservice.log", "GET " + url + " -> " + text);
            XmlNode node = JSONConverter.ConvertJSON(text).SelectSingleNode(entity.ReturnPath);
            return node == null ? (string.IsNullOrEmpty(defaultValue) ? null : defaultValue) : XmlHelper.GetNodeValue(node);
        }
    }
}

namespace Pelrobex.Utils.Entities
{
    public enum HttpAuthenticationType { Basic }
    public enum HttpContentType { Json }

    public class BasicHttpAuth
    {
        public string UserId { get; set; }
        public string Password { get; set; }   // encrypted (Encryption.EncryptString)
    }

    public class WebserviceBehaviour
    {
        public object AuthenticationObject { get; set; }
        public HttpAuthenticationType AuthenticationType { get; set; }
        public bool Trace { get; set; }
    }
}

namespace Pelrobex.Utils.HttpClient
{
    // Plain HTTP requests with the given headers; errors surface as WebException.
    public static class HttpClient
    {
        public static HttpWebResponse Get(string url, Dictionary<string, string> headers) => Http.Send(url, "GET", headers, null, Encoding.UTF8);
        public static HttpWebResponse Post(string url, Dictionary<string, string> headers, string body) => Http.Send(url, "POST", headers, body, Encoding.UTF8);
        public static HttpWebResponse Put(string url, Dictionary<string, string> headers, string body) => Http.Send(url, "PUT", headers, body, Encoding.UTF8);
    }
}
