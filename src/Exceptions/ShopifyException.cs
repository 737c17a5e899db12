/*
 * Exception type that the connector's HTTP client throws for failed requests, exhausted rate-limit
 * retries and missing required values, with the serialization constructor and GetObjectData
 * forwarding to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Pelrobex.Connectors.Shopify
{
	[Serializable()]
	public class ShopifyException : Exception, ISerializable
	{
		public ShopifyException(string message) : base(message) {}

		public ShopifyException(string message, Exception innerException) : base(message, innerException) {}

		protected ShopifyException(SerializationInfo info, StreamingContext context) : base(info, context) {}

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
		}
	}
}
