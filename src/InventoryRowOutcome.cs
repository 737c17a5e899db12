namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Four outcome states for an inventory row, no behavior attached.
  /// </summary>
  internal enum InventoryRowOutcome { Pending, Applied, Failed, NotSent }
}
