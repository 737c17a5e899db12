/*
 * Holds string keys used by GraphQL code: one embedded resource file name, one field name and two
 * option names.
 */
namespace Pelrobex.Connectors.Shopify
{
  internal static class GraphQLConstants
  {
    #region Property Constants

    public const string GRAPH_QL_PUSH_META = "GraphQLPushMeta.xml";
    public const string FLD_GRAPH_QL_NM_SPC_ID = "gqlnmspc";
    public const string QUERY_MUTATION_TEMPLATE_OPT = "gqlmutation";
    public const string QUERY_PAGE_INFO_PATH_OPT = "gqlpageinfopath";

    #endregion

  }
}
