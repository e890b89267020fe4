/*
 * Holds the shared part of a per-database handler: the database type, its properties object and a
 * scripts subdirectory name. It looks up SQL text in the DBUtilityStrings resources, trying a
 * type-specific name first and a generic name second. It also replaces the &SchemaName token with
 * the configured user name. Subclasses must supply ResolveDatabaseSize and ValidateCurrentUser and
 * may override the two formatting methods. ResolveOldestTransaction is shared and reports every
 * failure through the second tuple item rather than throwing; the one exception is a null
 * connection, which throws ArgumentNullException.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Resources;
using DBUtility.DatabaseProperties;
using DBUtility.Exception;
using DBUtility.Resources;
using DBUtility.Utilities;
using log4net;

namespace DBUtility.DatabaseHandler
{
    abstract class AbstractDatabaseHandler : IDatabaseHandler
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AbstractDatabaseHandler));

        /// <summary>
        /// Binds to the DBUtilityStrings resource set embedded in this assembly; GetString returns
        /// null for a name that is not present, and GetTypedResource relies on that for its
        /// fallback.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager(
            typeof(DBUtilityStrings).Namespace + "." + "DBUtilityStrings",
            Assembly.GetExecutingAssembly());

        private readonly DatabaseType databaseType;
        private readonly IDatabaseProperties databaseProperties;
        private readonly String scriptsSubdirectory;

        private const String OldestTransactionTableName = "tbl_SocketConnections";

        /// <summary>
        /// Hides a parameterless base constructor, so every subclass has to pass the type,
        /// properties and scripts subdirectory to the public constructor below.
        /// </summary>
        private AbstractDatabaseHandler() { /* Intentionally empty. */ }

        public AbstractDatabaseHandler(DatabaseType pDatabaseType, IDatabaseProperties pDatabaseProperties, String pScriptsSubdirectory)
        {
            this.databaseType = pDatabaseType;
            this.databaseProperties = pDatabaseProperties;
            this.scriptsSubdirectory = pScriptsSubdirectory;
        }

        #region IDatabaseHandler
        public DatabaseType DatabaseType
        {
            get { return this.databaseType; }
        }

        public IDatabaseProperties DatabaseProperties
        {
            get { return this.databaseProperties; }
        }

        public String ScriptsSubdirectory
        {
            get { return this.scriptsSubdirectory; }
        }

        public void InitializeProperties(DBUtilityOptions pOptions)
        {
            log.Debug("DefaultDatabaseHandler.InitializedProperties(): BEGIN.");
            // Option parsing is delegated entirely to the properties object; the handler keeps no
            // copy of the options.
            this.databaseProperties.InitializeProperties(pOptions);
        }

        public String GetTypedResource(SqlCommand pCommand)
        {
            // The command's ToString() text is used as the resource ID, so resource names must
            // match that text exactly.
            return GetTypedResource(pCommand.ToString());
        }

        public String GetTypedResource(String pID)
        {
            // Attempt to resolve a database-specific script for this ID
            String typedID = databaseType + "_" + pID;
            // For example, if databaseType prints as Oracle and pID is CreateTables, the name
            // tried first is Oracle_CreateTables and, only if that is missing, CreateTables.
            String resourceStatement = resourceManager.GetString(typedID);

            if (resourceStatement == null)
            {
                // No database-specific script was resolved -- fall back on generic original script resource string
                typedID = pID;
                resourceStatement = resourceManager.GetString(typedID);
            }

            log.Debug("DefaultDatabaseHandler.GetTypedResource(): " + typedID + "=" + resourceStatement);
            // Returns null when neither name exists; the log line records whichever name was tried
            // last.
            return resourceStatement;
        }

        /// <summary>
        /// The base version only substitutes variables and adds no delimiter; the shown subclasses
        /// override it to append their own separator line.
        /// </summary>
        public virtual String FormatStatementForScript(String pStatement)
        {
            if (String.IsNullOrEmpty(pStatement))
            {
                // Null and empty input are returned unchanged without substitution.
                return pStatement;
            }
            pStatement = ResolveStatementVariables(pStatement);
            return pStatement;
        }

        public virtual String FormatStatementForDatabase(String pStatement)
        {
            if (String.IsNullOrEmpty(pStatement))
            {
                return pStatement;
            }
            pStatement = ResolveStatementVariables(pStatement);
            return pStatement;
        }

        public Tuple<DateTime?, String> ResolveOldestTransaction(DatabaseConnection pDatabaseConnection)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            // Checking for the table first turns a missing table into a message instead of a query
            // error caught below.
            if (!pDatabaseConnection.TableExists(OldestTransactionTableName))
            {
                // Unable to resolve oldest transaction due to non-existence of SocketConnections table
                String errorMessage = String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.OldestTransactionTableDoesNotExist, OldestTransactionTableName);
                return new Tuple<DateTime?, String>(null, errorMessage);
            }

            try
            {
                using (DbCommand command = pDatabaseConnection.CreateCommand())
                {
                    command.Connection = pDatabaseConnection.Connection;
                    // MIN over an empty table still returns one row holding NULL, which the
                    // IsDBNull branch reports as no data.
                    command.CommandText = "SELECT MIN(Time_stamp) FROM tbl_SocketConnections";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader.IsDBNull(0))
                            {
                                // Unable to resolve oldest transaction due to null result
                                String errorMessage = String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.OldestTransactionNoData, OldestTransactionTableName);
                                return new Tuple<DateTime?, String>(null, errorMessage);
                            }
                            // Success is the only path where Item1 is set and Item2 is null; every
                            // other path returns a null Item1 with a message.
                            return new Tuple<DateTime?, String>(reader.GetDateTime(0), null);
                        }

                        // Unable to resolve oldest transaction due to no read results
                        {
                            String errorMessage = String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.OldestTransactionNoData, OldestTransactionTableName);
                            return new Tuple<DateTime?, String>(null, errorMessage);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Unexpected exception
                String errorMessage = String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.OldestTransactionUnexpectedError, OldestTransactionTableName);
                // Any query or conversion failure, such as GetDateTime on a value that is not a
                // date, is logged with the exception and returned as a message rather than
                // rethrown.
                log.Error(errorMessage, ex);
                return new Tuple<DateTime?, String>(null, errorMessage);
            }
        }

        public abstract Tuple<DatabaseSize, String> ResolveDatabaseSize(DatabaseConnection pDatabaseConnection);

        public abstract bool ValidateCurrentUser(DatabaseConnection pDatabaseConnection, DatabaseVersion pCurrentVersion);

        #endregion

        #region Protected Members
        protected String ResolveStatementVariables(String pStatement)
        {
            if (String.IsNullOrEmpty(pStatement))
            {
                return pStatement;
            }
            // Replace is case-sensitive, so only the exact token &SchemaName is rewritten: with
            // UserName APP, "SELECT * FROM &SchemaName.T1" becomes "SELECT * FROM APP.T1".
            // UserName is read on each call, so the result reflects what the properties object
            // holds at that moment.
            pStatement = pStatement.Replace("&SchemaName", this.DatabaseProperties.UserName);
            return pStatement;
        }
        #endregion
    }
}
