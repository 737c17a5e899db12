namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Four outcome states for a catalog bulk item, no behavior attached.
  /// </summary>
  internal enum CatalogBulkOutcome { Pending, Applied, Failed, NotSent }
}
