/*
 * Declares two calls, Complete and Abandon, that end a writer's pending output.
 */
namespace Pelrobex.Connectors.Shopify
{
  internal interface IDeferredOutputWriter
  {
    void Complete();
    void Abandon();
  }
}
