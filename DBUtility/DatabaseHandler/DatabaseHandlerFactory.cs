/*
 * Maps a DatabaseType to a new handler object for that database, creating a fresh instance on each
 * call instead of sharing one.
 */
using log4net;

namespace DBUtility.DatabaseHandler
{
    public static class DatabaseHandlerFactory
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DatabaseHandlerFactory));

        public static IDatabaseHandler GetDatabaseHandler(DatabaseType pDatabaseType)
        {
            IDatabaseHandler handler = null;

            switch (pDatabaseType)
            {
                case DatabaseType.Oracle:
                    handler = new OracleDatabaseHandler();
                    break;
                case DatabaseType.SQLServer:
                    handler = new SQLServerDatabaseHandler();
                    break;
                // Any type other than Oracle or SQLServer is logged and returns null instead of
                // throwing, so callers must check the result before use.
                default:
                    log.Error("DatabaseHandler.GetDatabaseHandler(): Unhandled database type: " + pDatabaseType);
                    handler = null;
                    break;
            }

            return handler;
        }
    }
}
