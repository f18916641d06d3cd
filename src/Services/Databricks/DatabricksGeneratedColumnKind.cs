/*
 * Classifies whether and how a Databricks column's value is generated, using None when it is not.
 */
namespace ElroRia.Services.Databricks
{
  public enum DatabricksGeneratedColumnKind
  {
    None,
    GeneratedExpression,
    IdentityAlways,
    IdentityByDefault
  }
}
