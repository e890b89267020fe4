/*
 * Specializes the abstract handler for Oracle. Statements written to a script end with a line
 * holding only a slash, and the database size is the summed bytes of the current user's segments.
 * ValidateCurrentUser performs no checks. A separate static ValidateUserPrivileges reads the
 * session's privileges through GetUserPrivileges and compares them with groups of required
 * alternatives. It writes each unmet group and an overall verdict to ScriptLog, and returns true
 * when at least one group failed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using DBUtility.DatabaseProperties;
using DBUtility.Resources;
using DBUtility.Utilities;
using log4net;
using System.Globalization;

namespace DBUtility.DatabaseHandler
{
    class OracleDatabaseHandler : AbstractDatabaseHandler
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(OracleDatabaseHandler));

        private const String SCRIPTS_DIRECTORY = "Oracle";
        private const String STATEMENT_DELIMITER = "/";
        /// <summary>
        /// Longest object name accepted for Oracle, exposed for callers that check name lengths.
        /// </summary>
        public const int MAX_OBJECT_NAME_LENGTH = 30;

        /// <summary>
        /// Fixes the type, a new OracleDatabaseProperties instance and the Oracle scripts
        /// subdirectory; no options are read until InitializeProperties is called.
        /// </summary>
        public OracleDatabaseHandler() : base(DatabaseType.Oracle, new OracleDatabaseProperties(), SCRIPTS_DIRECTORY)
        { /* Intentionally empty. */ }

        #region IDatabaseHandler
        public override String FormatStatementForScript(String pStatement)
        {
            if (String.IsNullOrEmpty(pStatement))
            {
                return pStatement;
            }
            pStatement = ResolveStatementVariables(pStatement);
            // Example: "DROP TABLE T1" becomes "DROP TABLE T1", a newline, "/" and a trailing
            // newline, so consecutive statements in a script are separated by a lone slash line.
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
                    // Sums the sizes of segments owned by the connected user; with no segments the
                    // sum is NULL and falls through to the no-data message.
                    command.CommandText = "select sum(bytes) from user_segments";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (reader.IsDBNull(0))
                            {
                                return new Tuple<DatabaseSize, String>(null, DBUtilityStrings.DatabaseSizeNoDataOracle);
                            }
                            // The byte count is read as a decimal and wrapped in DatabaseSize;
                            // Item2 is null only on this path.
                            return new Tuple<DatabaseSize, String>(new DatabaseSize(reader.GetDecimal(0)), null);
                        }
                        return new Tuple<DatabaseSize, String>(null, DBUtilityStrings.DatabaseSizeNoDataOracle);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged with the exception and returned as a message, so callers
                // never see the exception itself.
                String errorMessage = DBUtilityStrings.DatabaseSizeUnexpectedError;
                log.Error(errorMessage, ex);
                return new Tuple<DatabaseSize, String>(null, errorMessage);
            }
        }

        /// <summary>
        /// A false result reports that nothing failed, the same meaning the SQL Server handler
        /// gives to false.
        /// </summary>
        public override bool ValidateCurrentUser(DatabaseConnection pDatabaseConnection, DatabaseVersion pCurrentVersion)
        {
            // No validations are defined for Oracle databases at this time.  If any need to be added in the
            // future, they can be defined here.
            return false;
        }
        #endregion

        /// <summary>
        /// Each inner list is a set of alternatives, met when the session holds any one of them.
        /// For example, with session privileges CREATE SESSION and CREATE ANY TABLE, the groups
        /// [create session] and [create table, create any table] are both met, so the method
        /// returns false. A null outer list means nothing is required and also returns false.
        /// </summary>
        public static bool ValidateUserPrivileges(DatabaseConnection pDatabaseConnection, List<List<String>> pRequiredPrivileges)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            if (pRequiredPrivileges == null)
            {
                log.Debug("OracleDatabaseHandler.ValidateUserPrivileges(): pRequiredPrivileges is empty, returning.");
                ScriptLog.Comment(DBUtilityStrings.UpgradePreview_NoPrivilegesRequired);
                return false;
            }

            List<String> currentPrivileges = GetUserPrivileges(pDatabaseConnection);
            if (currentPrivileges == null)
            {
                log.Error("OracleDatabaseHandler.ValidateUserPrivileges(): Failed to obtain any current privileges, unable to verify required privileges.");
                ScriptLog.Comment(DBUtilityStrings.UpgradePreview_FailedToObtainCurrentPrivileges);
                // Treated as a failure, because without the current privileges none of the
                // requirements can be confirmed.
                return true;
            }

            bool invalidUserRights = false;
            foreach (List<String> requiredPrivilegeMatchList in pRequiredPrivileges)
            {
                // Null or empty groups are logged and skipped; they neither pass nor fail the
                // validation.
                if (requiredPrivilegeMatchList == null || requiredPrivilegeMatchList.Count == 0)
                {
                    log.Error("OracleDatabaseHandler.ValidateUserPrivileges(): Encountered a null or empty List in the pRequiredPrivileges list.");
                    continue;
                }

                // Verify that the current match list is satisfied
                bool matchListSatisfied = false;
                String requiredPrivilegeMatchListDisplayString = "";
                foreach (String requiredPrivilegeMatch in requiredPrivilegeMatchList)
                {
                    if (requiredPrivilegeMatchListDisplayString.Length > 0)
                    {
                        requiredPrivilegeMatchListDisplayString += DBUtilityStrings.UpgradePreview_PrivilegeMatchListSeparator;
                    }
                    // The display text grows only until a match ends the loop, so it lists every
                    // alternative only when the group fails, which is the only case in which it is
                    // printed.
                    requiredPrivilegeMatchListDisplayString += requiredPrivilegeMatch.ToUpperInvariant();

                    // List.Contains uses ordinal, case-sensitive string equality, so the
                    // uppercased requirement matches only if the session privilege names come back
                    // uppercase.
                    if (currentPrivileges.Contains(requiredPrivilegeMatch.ToUpperInvariant()))
                    {
                        matchListSatisfied = true;
                        break;
                    }
                }

                if (!matchListSatisfied)
                {
                    invalidUserRights = true;
                    String pluralizationFormatString = DBUtilityStrings.UpgradePreview_PrivilegeMatchFailedSingular;
                    // The singular or plural wording depends on how many alternatives the group
                    // offers, not on how many were checked.
                    if (requiredPrivilegeMatchList.Count > 1)
                    {
                        pluralizationFormatString = DBUtilityStrings.UpgradePreview_PrivilegeMatchFailedPlural;
                    }
                    ScriptLog.Comment(String.Format(CultureInfo.CurrentCulture, pluralizationFormatString, requiredPrivilegeMatchListDisplayString));
                }
            }

            if (invalidUserRights)
            {
                // The user name for the summary comes from the handler attached to the connection,
                // not from a parameter.
                String validationFailedMessage = String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_PrivilegesInvalid, pDatabaseConnection.Handler.DatabaseProperties.UserName);
                // Blank comments set the failure verdict apart from the per-group lines in the
                // script log.
                ScriptLog.Comment("");
                ScriptLog.Comment(validationFailedMessage);
                ScriptLog.Comment("");
            }
            else
            {
                ScriptLog.Comment(DBUtilityStrings.UpgradePreview_PrivilegesValid);
            }
            // true means at least one non-empty group was unmet.
            return invalidUserRights;
        }

        private static List<String> GetUserPrivileges(DatabaseConnection pDatabaseConnection)
        {
            if (pDatabaseConnection == null)
            {
                throw new ArgumentNullException("pDatabaseConnection");
            }

            // The list is created before the query, so an exception still returns the privileges
            // read up to that point, possibly none.
            List<String> userPrivileges = new List<String>();
            try
            {
                using (DbCommand command = pDatabaseConnection.CreateCommand())
                {
                    command.Connection = pDatabaseConnection.Connection;
                    // Only the first column of each row is used, and NULL values are skipped.
                    command.CommandText = "SELECT * FROM SESSION_PRIVS";
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (reader.IsDBNull(0))
                            {
                                log.Debug("OracleDatabaseHandler.GetUserPrivileges(): Encountered a NULL result for user privilege query. Skipping...");
                                continue;
                            }
                            // The cast assumes the first column holds text.
                            String privilege = (String)reader[0];
                            log.DebugFormat("OracleDatabaseHandler.GetUserPrivileges(): Resolved user privilege: {0}", privilege);
                            userPrivileges.Add(privilege);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Error("OracleDatabaseHandler.GetUserPrivileges(): Experienced exception while executing query.", ex);
            }

            return userPrivileges;
        }
    }
}
