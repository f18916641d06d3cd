/*
 * Names the roles a table column can play, such as primary and business keys, row version and
 * audit fields.
 */
namespace ElroRia.Services
{
  public enum TableColumnRole
  {
    PrimaryKey,
    BusinessKey,
    RowVersion,
    CreatedAt,
    UpdatedAt,
    CreatedBy,
    UpdatedBy
  }
}
