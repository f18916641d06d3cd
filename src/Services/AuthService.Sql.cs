using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace ElroRia.Services
{
    public partial class AuthService
    {
        /// <summary>Opens a SQL Server connection, retrying the transient errors of OpenRetryProvider.</summary>
        private static async Task OpenSqlConnectionAsync(SqlConnection conn)
        {
            conn.RetryLogicProvider = OpenRetryProvider;
            await conn.OpenAsync();
        }
    }
}
