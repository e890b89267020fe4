/*
 * Specializes the abstract handler for SQL Server. Statements written to a script are followed by
 * a GO line, and the database size comes from sp_spaceused. ValidateCurrentUser checks that the
 * user's default schema is dbo and that the user belongs to db_owner. Each check is built from
 * small query helpers that report failure as a null value plus a message, or as a plain null;
 * apart from null arguments, they do not throw. The checks write their findings to ScriptLog, and
 * true from either means the user failed or could not be verified.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using DBUtility.DatabaseProperties;
using DBUtility.Resources;
using DBUtility.Utilities;
using log4net;

namespace DBUtility.DatabaseHandler
{
    class SQLServerDatabaseHandler : AbstractDatabaseHandler
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SQLServerDatabaseHandler));

        /// <summary>
        /// Identifier length limit that SQLServerDatabaseProperties also applies to the database
        /// and application names.
        /// </summary>
        public const int MAX_OBJECT_NAME_LENGTH = 128;
        public const int MAX_HOSTNAME_LENGTH = 255;

        private const String SCRIPTS_DIRECTORY = "SQL Server";
        private const String STATEMENT_DELIMITER = "GO";

        /// <summary>
        /// Fixes the type, a new SQLServerDatabaseProperties instance and the SQL Server scripts
        /// subdirectory; options are read later by InitializeProperties.
        /// </summary>
        public SQLServerDatabaseHandler() : base(DatabaseType.SQLServer, new SQLServerDatabaseProperties(), SCRIPTS_DIRECTORY)
        { /* Intentionally empty. */ }

        #region IDatabaseHandler
        public override String FormatStatementForScript(String pStatement)
        {
            if (String.IsNullOrEmpty(pStatement))
            {
                return pStatement;
            }
            pStatement = ResolveStatementVariables(pStatement);
            // Example: "CREATE TABLE T1 (Id int)" becomes that text, a newline, GO and a newline,
            // putting the batch separator on its own line as SQL Server script tools expect.
            StringBuilder validatedStatementBuilder = new StringBuilder();
            validatedStatementBuilder.Append(pStatement);
            validatedStatementBuilder.Append(Environment.NewLine);
            validatedStatementBuilder.Append(STATEMENT_DELIMITER);
            validatedStatementBuilder.Append(Environment.NewLine);
            return validatedStatementBuilder.ToString();
        }

        public override Tuple<DatabaseSize, String> ResolveDatabaseSize(DatabaseConnection pDatabaseConnection)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            try
            {
                using (DbCommand command = pDatabaseConnection.CreateCommand())
                {
                    command.Connection = pDatabaseConnection.Connection;
                    // sp_spaceused with no arguments reports on the current database; its first
                    // result set has the database name, the size text and the unallocated space,
                    // so column 1 is the size.
                    command.CommandText = "EXEC sp_spaceused";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Result Set 2: Database Size
                            if (reader.IsDBNull(1))
                            {
                                return new Tuple<DatabaseSize, String>(null, DBUtilityStrings.DatabaseSizeNoDataSQLServer);
                            }
                            // The size arrives as text, a number followed by a unit such as MB,
                            // and is converted by DatabaseSize.ParseDatabaseSize.
                            String sqlDatabaseSize = (String)reader[1];

                            return new Tuple<DatabaseSize, String>(DatabaseSize.ParseDatabaseSize(sqlDatabaseSize), null);
                        }
                        return new Tuple<DatabaseSize, String>(null, DBUtilityStrings.DatabaseSizeNoDataSQLServer);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including one during the conversion above, is logged and returned
                // as a message instead of thrown.
                String errorMessage = DBUtilityStrings.DatabaseSizeUnexpectedError;
                log.Error(errorMessage, ex);
                return new Tuple<DatabaseSize, String>(null, errorMessage);
            }
        }

        public override bool ValidateCurrentUser(DatabaseConnection pDatabaseConnection, DatabaseVersion pCurrentVersion)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            // The blank comment separates the verification block from earlier output in the script
            // log.
            ScriptLog.Comment("");
            ScriptLog.Comment(DBUtilityStrings.UpgradePreview_VerifyingState);
            bool result = false;
            // |= does not short-circuit, so the privilege check runs and logs its finding even
            // when the schema check already failed; the result is true if either check returned
            // true.
            result |= ValidateUserSchema(pDatabaseConnection, pCurrentVersion);
            result |= ValidateUserPrivileges(pDatabaseConnection);
            return result;
        }

        private static bool ValidateUserSchema(DatabaseConnection pDatabaseConnection, DatabaseVersion pCurrentVersion)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            if (pCurrentVersion == null)
            {
                throw new ArgumentNullException("pCurrentVersion");
            }

            // Before the database reaches the version in DBOSchemaUpgrader.UPGRADES_TO the default
            // schema is not checked, and the step counts as passed.
            if (pCurrentVersion < global::DBUtility.Upgrade.DBOSchemaUpgrader.UPGRADES_TO)
            {
                log.DebugFormat("SQLServerDatabaseHandler.ValidateUserSchema(): Database has not yet been upgraded to version {0}, skipping dbo schema check.", global::DBUtility.Upgrade.DBOSchemaUpgrader.UPGRADES_TO.ToString());
                return false;
            }

            bool result = false;
            string scriptLogMessage = null;

            // Item1 holds the schema name, or is null with Item2 explaining why it could not be
            // read.
            Tuple<String, String> defaultSchemaNameResolution = ResolveDefaultSchemaForUser(pDatabaseConnection);
            if (defaultSchemaNameResolution.Item1 == null)
            {
                // Unable to verify: Unable to resolve default schema for current user
                scriptLogMessage = defaultSchemaNameResolution.Item2;
                // An unresolved schema counts as a failure, and the helper's message is what gets
                // logged.
                result = true;
            }
            else if (defaultSchemaNameResolution.Item1.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            {
                // Validated: Default schema is set to DBO
                scriptLogMessage = DBUtilityStrings.UpgradePreview_DefaultSchemaIsDBO;
                result = false;
            }
            else
            {
                // Validation failed: Default schema is not set to DBO
                String databaseName = ResolveCurrentDatabaseName(pDatabaseConnection);
                // Missing names fall back to placeholder text so the message can still be
                // formatted; its three arguments are schema, database and user.
                if (String.IsNullOrEmpty(databaseName))
                {
                    databaseName = DBUtilityStrings.UpgradePreview_DatabaseNamePlaceholder;
                }
                String username = ResolveCurrentUsername(pDatabaseConnection);
                if (String.IsNullOrEmpty(username))
                {
                    username = DBUtilityStrings.UpgradePreview_UsernamePlaceholder;
                }
                scriptLogMessage = String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DefaultSchemaIsNotDBO, defaultSchemaNameResolution.Item1, databaseName, username);
                result = true;
            }

            // Exactly one message is logged on every path that gets past the version check.
            ScriptLog.Comment(scriptLogMessage);
            return result;
        }

        private static bool ValidateUserPrivileges(DatabaseConnection pDatabaseConnection)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            bool result = false;
            String scriptLogMessage = null;

            // Verify that the user is a DBO
            Tuple<bool?, String> isDBOwnerResolution = ResolveIsCurrentUserDBOwner(pDatabaseConnection);
            // Item1 null means membership could not be determined, which counts as a failure; true
            // passes; false fails with the database and user named in the message.
            if (isDBOwnerResolution.Item1 == null)
            {
                // Unable to verify: Unable to resolve 'db_owner' role membership for current user
                scriptLogMessage = isDBOwnerResolution.Item2;
                result = true;
            }
            else if (isDBOwnerResolution.Item1 == true)
            {
                // Validated: User is 'db_owner' role member
                scriptLogMessage = DBUtilityStrings.UpgradePreview_IsDBOwner;
                result = false;
            }
            else
            {
                // Validation failed: User is not 'db_owner' role member
                String databaseName = ResolveCurrentDatabaseName(pDatabaseConnection);
                if (String.IsNullOrEmpty(databaseName))
                {
                    databaseName = DBUtilityStrings.UpgradePreview_DatabaseNamePlaceholder;
                }
                String username = ResolveCurrentUsername(pDatabaseConnection);
                if (String.IsNullOrEmpty(username))
                {
                    username = DBUtilityStrings.UpgradePreview_UsernamePlaceholder;
                }
                // Unlike the schema message, this one takes only the database name and user name.
                scriptLogMessage = String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_IsNotDBOwner, databaseName, username);
                result = true;
            }

            ScriptLog.Comment(scriptLogMessage);
            return result;
        }

        private static Tuple<String, String> ResolveDefaultSchemaForUser(DatabaseConnection pDatabaseConnection)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            try
            {
                using (DbCommand command = pDatabaseConnection.CreateCommand())
                {
                    command.Connection = pDatabaseConnection.Connection;
                    // USER_NAME() gives the current database user, and applying UPPER to both
                    // sides makes the name match case-insensitive. A principal with no default
                    // schema yields NULL, which is reported as no data.
                    command.CommandText = "SELECT default_schema_name FROM sys.database_principals WHERE UPPER(name) = UPPER(USER_NAME())";
                    command.CommandType = CommandType.Text;
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader.IsDBNull(0))
                            {
                                return new Tuple<string, string>(null, DBUtilityStrings.UpgradePreview_DefaultSchemaNoData);
                            }
                            // Only the first matching row is read; no matching row gives the
                            // no-data message.
                            return new Tuple<string, string>((String)reader[0], null);
                        }
                        return new Tuple<string, string>(null, DBUtilityStrings.UpgradePreview_DefaultSchemaNoData);
                    }
                }
            }
            catch (System.Exception ex)
            {
                String errorMessage = DBUtilityStrings.UpgradePreview_DefaultSchemaUnexpectedError;
                log.Error(errorMessage, ex);
                return new Tuple<String, String>(null, errorMessage);
            }
        }

        private static Tuple<bool?, String> ResolveIsCurrentUserDBOwner(DatabaseConnection pDatabaseConnection)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            try
            {
                using (DbCommand command = pDatabaseConnection.CreateCommand())
                {
                    command.Connection = pDatabaseConnection.Connection;
                    // IS_MEMBER returns an int, or NULL when membership cannot be checked.
                    command.CommandText = "SELECT IS_MEMBER ('db_owner')";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader.IsDBNull(0))
                            {
                                return new Tuple<bool?, string>(null, DBUtilityStrings.UpgradePreview_IsDBOwnerNoData);
                            }
                            // The cast requires the boxed value to be an int; only 1 counts as
                            // membership, so 0 and every other value map to false.
                            int isMemberResult = (int)reader[0];
                            // http://msdn.microsoft.com/en-us/library/ms176059.aspx
                            // -1 = NULL, 0 = Not MemberOf, 1 = MemberOf
                            if (isMemberResult == 1)
                            {
                                return new Tuple<bool?, string>(true, null);
                            }
                            return new Tuple<bool?, string>(false, null);
                        }
                        return new Tuple<bool?, string>(null, DBUtilityStrings.UpgradePreview_IsDBOwnerNoData);
                    }
                }
            }
            catch (System.Exception ex)
            {
                String errorMessage = DBUtilityStrings.UpgradePreview_IsDBOwnerUnexpectedError;
                log.Error(errorMessage, ex);
                return new Tuple<bool?, String>(null, errorMessage);
            }
        }

        /// <summary>
        /// Used only to fill the failure messages; callers substitute a placeholder when this
        /// returns null.
        /// </summary>
        private static String ResolveCurrentUsername(DatabaseConnection pDatabaseConnection)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            try
            {
                using (DbCommand command = pDatabaseConnection.CreateCommand())
                {
                    command.Connection = pDatabaseConnection.Connection;
                    command.CommandText = "SELECT USER_NAME()";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader.IsDBNull(0))
                            {
                                log.Warn("SQLServerDatabaseHandler.ResolveCurrentUsername(): Received NULL result for query.");
                                return null;
                            }
                            return (String)reader[0];
                        }
                        log.Warn("SQLServerDatabaseHandler.ResolveCurrentUsername(): No read results for query.");
                        return null;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Every failure path returns null instead of throwing, so the caller can still
                // build its message.
                log.Error("SQLServerDatabaseHandler.ResolveCurrentUsername(): Experienced exception while executing query.", ex);
                return null;
            }
        }

        /// <summary>
        /// Like ResolveCurrentUsername, this feeds failure messages only and returns null on a NULL
        /// result, an empty result or an exception.
        /// </summary>
        private static String ResolveCurrentDatabaseName(DatabaseConnection pDatabaseConnection)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            try
            {
                using (DbCommand command = pDatabaseConnection.CreateCommand())
                {
                    command.Connection = pDatabaseConnection.Connection;
                    command.CommandText = "SELECT DB_NAME()";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader.IsDBNull(0))
                            {
                                log.Warn("SQLServerDatabaseHandler.ResolveCurrentDatabaseName(): Received NULL result for query.");
                                return null;
                            }
                            return (String)reader[0];
                        }
                        log.Warn("SQLServerDatabaseHandler.ResolveCurrentDatabaseName(): No read results for query.");
                        return null;
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Error("SQLServerDatabaseHandler.ResolveCurrentDatabaseName(): Experienced exception while executing query.", ex);
                return null;
            }
        }
        #endregion
    }
}
