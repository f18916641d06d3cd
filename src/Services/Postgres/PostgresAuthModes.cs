/*
 * Holds the authentication mode identifiers for PostgreSQL connections; only password mode is
 * defined.
 */
namespace ElroRia.Services.Postgres
{
  public static class PostgresAuthModes
  {
    public const string Password = "PASSWORD";
  }
}
