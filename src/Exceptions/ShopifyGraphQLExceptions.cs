/*
 * Defines three serializable exception types for the Shopify connector. ShopifyGraphQLException
 * covers failed publication lookups and publishes, GraphQL error responses, and throttling retries
 * that run out. ShopifyCompositeProcessingException is raised when a publication name has no
 * matching id. ShopifyGraphQLIdException is raised for an id that is neither a gid string nor an
 * integer. None of them add state, so every constructor and GetObjectData passes straight through
 * to System.Exception.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using Pelrobex.Connectors;

namespace Pelrobex.Connectors.Shopify
{
    /// <summary>
    /// General GraphQL Exception class.
    /// </summary>
    [Serializable]
    public class ShopifyGraphQLException : System.Exception, ISerializable
    {
        public ShopifyGraphQLException(string message)
            : base(message) { }

        public ShopifyGraphQLException(string message, System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Deserialization constructor, reached by the serializer through reflection; the base
        /// restores the message, the inner exception and the stack data.
        /// </summary>
        protected ShopifyGraphQLException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        /// <summary>
        /// Explicit ISerializable implementation that only forwards to the base, since there are no
        /// extra fields to save; the attribute demands serialization formatter permission from
        /// callers.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }

    /// <summary>
    /// General exception class used to inform end user of transaction specific errors, without terminating the rest of the transaction processing.
    /// </summary>
    [Serializable]
    public class ShopifyCompositeProcessingException : System.Exception, ISerializable
    {
        public ShopifyCompositeProcessingException(string message)
            : base(message) { }

        public ShopifyCompositeProcessingException(string message, System.Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Same serialization pattern as the other two types, so all three round-trip the same way.
        /// </summary>
        protected ShopifyCompositeProcessingException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }


    /// <summary>
    /// GraphQL Id Exception class.
    /// </summary>
    [Serializable]
    public class ShopifyGraphQLIdException : System.Exception, ISerializable
    {
        public ShopifyGraphQLIdException(string message)
            : base(message) { }

        public ShopifyGraphQLIdException(string message, System.Exception innerException)
            : base(message, innerException) { }

        protected ShopifyGraphQLIdException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
