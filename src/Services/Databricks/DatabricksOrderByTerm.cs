/*
 * Holds one ORDER BY entry: an identifier and whether it sorts descending, both fixed at
 * construction.
 */
namespace ElroRia.Services.Databricks
{
    public sealed class DatabricksOrderByTerm
    {
        public DatabricksOrderByTerm(string identifier, bool descending)
        {
            Identifier = identifier;
            Descending = descending;
        }

        public string Identifier
        {
            get;
            private set;
        }

        public bool Descending
        {
            get;
            private set;
        }
    }
}
