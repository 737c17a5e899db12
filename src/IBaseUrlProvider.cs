/*
 * Exposes one read-only Url string to callers that need a base address.
 */
namespace Pelrobex.Connectors.Shopify
{
  public interface IBaseUrlProvider
  {
    string Url { get; }
  }
}
