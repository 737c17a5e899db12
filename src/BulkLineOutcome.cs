/*
 * Names four outcomes for a bulk line, from NotSent to Unknown.
 */
namespace Pelrobex.Connectors.Shopify
{
  internal enum BulkLineOutcome
  {
    NotSent,
    Applied,
    Rejected,
    Unknown,
  }
}
