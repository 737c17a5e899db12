namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Three choices of clock for timestamps: machine local, shop local or UTC.
  /// </summary>
  public enum ShopifyTimestamps
  {
    MachineLocal,
    ShopLocal,
    Utc,
  }
}
