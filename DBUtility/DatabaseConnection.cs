using System;
using System.Data.Common;
using System.Globalization;

using log4net;

namespace DBUtility
{
    /// <summary>
    /// Wraps one open provider connection together with the handler that supplies dialect-specific
    /// SQL, and optionally redirects non-query statements to a script log instead of the database.
    /// </summary>
    public class DatabaseConnection
    {
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(DatabaseConnection));

        /// <summary>
        /// A CommandTimeout of zero means no limit, so long-running upgrade statements are never
        /// cut off by the client.
        /// </summary>
        private const int DEFAULT_COMMAND_TIMEOUT = 0;    // infinite

        private DatabaseHandler.IDatabaseHandler handler;
        private DbProviderFactory factory;
        private DbConnection connection;

        /// <summary>
        /// Optional log to capture database activity.
        /// Used when upgrade is in "preview" mode.
        /// </summary>
        private ILog scriptLog;

        /// <summary>
        /// The connection is expected to be open already; this class never opens it, only closes it
        /// in Close().
        /// </summary>
        public DatabaseConnection(DatabaseHandler.IDatabaseHandler pHandler, DbProviderFactory pFactory, DbConnection pConnection)
        {
            handler = pHandler;
            factory = pFactory;
            connection = pConnection;
        }

        public DatabaseHandler.IDatabaseHandler Handler { get { return handler; } }
        public DbProviderFactory Factory { get { return factory; } }
        public DbConnection Connection { get { return connection; } }
        public DatabaseType DatabaseType { get { return Handler.DatabaseType; } }

        /// <summary>
        /// When set, ExecuteNonQuery writes statements to this log and never runs them, which is
        /// how preview and script generation avoid touching the database.
        /// </summary>
        public ILog ScriptLog { get { return scriptLog; } set { scriptLog = value; } }

        public void Close()
        {
            // Nulling the field makes a second Close() a no-op, but any later use of Connection
            // will then pass null to the command.
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }

        /// <summary>
        /// Returns TRUE if the specified query returns at least one row.
        /// </summary>
        public bool ExecuteHasRows(string pQuery)
        {
            // Only HasRows is read, so the query's columns and row count do not matter; an empty
            // result gives false.
            bool hasRows = false;

            using (DbCommand command = CreateCommand())
            {
                command.Connection = Connection;
                command.CommandText = pQuery;

                using (DbDataReader reader = command.ExecuteReader())
                {
                    hasRows = reader.HasRows;
                }
            }

            return hasRows;
        }

        /// <summary>
        /// Returns TRUE if the specified table exists in the database.
        /// </summary>
        public bool TableExists(string pTableName)
        {
            // The table name is formatted straight into the handler's query text, so it must
            // already be a valid identifier for that dialect.
            string query = string.Format(CultureInfo.InvariantCulture, Handler.GetTypedResource(SqlCommand.TableExists), pTableName);
            bool tableExists = ExecuteHasRows(query);

            log.Debug("DatabaseConnection.TableExists(): " + pTableName + " exists: " + tableExists);

            return tableExists;
        }

        /// <summary>
        /// Creates and returns a new database command object.
        /// </summary>
        public DbCommand CreateCommand()
        {
            DbCommand command = Factory.CreateCommand();

            log.Debug("DatabaseConnection.CreateCommand(): Setting CommandTimeout to: " + DEFAULT_COMMAND_TIMEOUT);
            // Every command from this class gets the same unlimited timeout, including the
            // existence and version queries.
            command.CommandTimeout = DEFAULT_COMMAND_TIMEOUT;

            return command;
        }

        /// <summary>
        /// Executes a database statement that does not return any results.
        /// IMPORTANT: some database connection/command objects CANNOT be used simultaneously. Add handling in CreateCommand() as necessary.
        /// Example: using two ODBC connections (with two ODBC command objects) within the same method will result in exceptions being thrown.
        /// </summary>
        /// <param name="pQuery">The database statement to execute; will not be executed if NULL or empty.</param>
        public void ExecuteNonQuery(string pQuery)
        {
            // Null, empty and whitespace-only statements are skipped silently in both script and
            // database mode.
            if (string.IsNullOrWhiteSpace(pQuery))
            {
                return;
            }

            // The script log takes priority: while it is set nothing is executed, even though a
            // live connection exists.
            if (scriptLog != null)
            {
                ExecuteNonQueryScript(pQuery);
            }
            else
            {
                ExecuteNonQueryDatabase(pQuery);
            }
        }

        private void ExecuteNonQueryScript(string pQuery)
        {
            // Script output goes through FormatStatementForScript, which may differ from the
            // database formatting, for example in statement terminators.
            scriptLog.Info(handler.FormatStatementForScript(pQuery));
        }

        private void ExecuteNonQueryDatabase(string pQuery)
        {
            using (DbCommand command = CreateCommand())
            {
                // The statement is logged before execution so the failing statement is visible in
                // the log if ExecuteNonQuery throws.
                string formattedStatement = handler.FormatStatementForDatabase(pQuery);
                log.Info("Executing statement: " + Environment.NewLine + formattedStatement);

                command.Connection = Connection;
                command.CommandText = formattedStatement;
                command.ExecuteNonQuery();
            }
        }
    }
}
