namespace Pelrobex.Connectors.Shopify
{
  /// <summary>
  /// Four outcome states for a price entry, no behavior attached.
  /// </summary>
  internal enum PriceEntryOutcome { Pending, Applied, Failed, NotSent }
}
