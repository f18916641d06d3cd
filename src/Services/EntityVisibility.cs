/*
 * Decides whether a table is listed for the current user. Restriction applies only when the
 * enabled-tables-only setting is on and the user cannot configure shared configuration, and then a
 * table needs both saved configuration and the enabled flag.
 */
namespace ElroRia.Services
{
    public static class EntityVisibility
    {
        public static bool ShouldRestrictToEnabledTables(
            bool usersSeeOnlyEnabledTables,
            bool canConfigureSharedConfiguration)
        {
            return usersSeeOnlyEnabledTables && !canConfigureSharedConfiguration;
        }

        public static bool IsVisibleToUser(
            bool restrictToEnabledTables,
            bool hasSavedConfiguration,
            bool enabled)
        {
            if (!restrictToEnabledTables)
            {
                return true;
            }

            return hasSavedConfiguration && enabled;
        }
    }
}
