/*
 * Reports the outcome of parsing a SHOW CREATE TABLE statement: Success or the specific reason it
 * failed.
 */
namespace ElroRia.Services.Databricks
{
  public enum DatabricksShowCreateTableParseStatus
  {
    Success,
    EmptyInput,
    NotCreateTableStatement,
    ColumnListNotFound,
    MalformedColumnList,
    MalformedColumnDefinition,
    AmbiguousColumnDefinition
  }
}
