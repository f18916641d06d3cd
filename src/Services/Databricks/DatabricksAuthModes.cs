/*
 * Holds the authentication mode identifiers for Databricks connections as plain string constants.
 */
namespace ElroRia.Services.Databricks
{
  public static class DatabricksAuthModes
  {
    public const string Pat = "PAT";
    public const string OAuthUserToMachine = "DATABRICKSOAUTH";
    public const string EntraMfa = "MFA";
  }
}
