/*
 * Identifies the supported SQL engines, using fixed numeric values from 0 to 2.
 */
namespace ElroRia {

  public enum SqlDialect 
  {
    SqlServer = 0,
    Databricks = 1,
    PostgreSql = 2
  }
}
