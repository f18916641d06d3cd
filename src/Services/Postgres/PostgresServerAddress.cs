/*
 * Holds the host, port, user, database and password-present flag taken from a server string, and
 * Server rebuilds the text through PostgresSqlDialect.FormatServer.
 */
namespace ElroRia.Services.Postgres
{
    public sealed class PostgresServerAddress
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Database { get; set; }
        public bool HadPassword { get; set; }

        public string Server
        {
            get { return PostgresSqlDialect.FormatServer(Host, Port); }
        }
    }
}
