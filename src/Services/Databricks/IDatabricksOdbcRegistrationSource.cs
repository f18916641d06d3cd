/*
 * Abstracts where registered Databricks ODBC drivers are read from, for a 32-bit or a 64-bit
 * process.
 */
using System.Collections.Generic;

namespace ElroRia.Services.Databricks
{
  public interface IDatabricksOdbcRegistrationSource
  {
    IEnumerable<DatabricksOdbcDriverRegistration> GetRegisteredDrivers(bool is64BitProcess);
  }
}
