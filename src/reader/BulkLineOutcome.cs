namespace Pelrobex.Connectors.Shopify
{
}
