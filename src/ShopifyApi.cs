namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Chooses REST or GraphQL; TransformDefTransposer acts only on the GraphQL choice.
  /// </summary>
  public enum ShopifyApi
  {
    Rest,
    GraphQL,
  }
}
