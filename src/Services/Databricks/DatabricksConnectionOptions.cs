/*
 * Holds Databricks connection settings as plain settable strings, with no defaults or checks of
 * their own.
 */
namespace ElroRia.Services.Databricks
{
    public sealed class DatabricksConnectionOptions
    {
        public string Host { get; set; }
        public string HttpPath { get; set; }
        public string Catalog { get; set; }
        public string AuthMode { get; set; }
        public string User { get; set; }
        public string Secret { get; set; }
        public string Driver { get; set; }
    }
}
