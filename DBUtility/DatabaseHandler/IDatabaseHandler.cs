using System;
using DBUtility.DatabaseProperties;
using DBUtility.Utilities;

namespace DBUtility.DatabaseHandler
{
    /// <summary>What a database type supplies: its properties, scripts folder, typed SQL and checks.</summary>
    public interface IDatabaseHandler
    {
        DatabaseType DatabaseType { get; }
        IDatabaseProperties DatabaseProperties { get; }
        String ScriptsSubdirectory { get; }
        void InitializeProperties(DBUtilityOptions pOptions);
        String GetTypedResource(SqlCommand pCommand);
        String FormatStatementForScript(String pStatement);
        String FormatStatementForDatabase(String pStatement);
        /// <summary>
        /// Resolvers pair a result with a message; the SQL Server handler returns a null result
        /// plus a message instead of throwing.
        /// </summary>
        Tuple<DateTime?, String> ResolveOldestTransaction(DatabaseConnection pDatabaseConnection);
        Tuple<DatabaseSize, String> ResolveDatabaseSize(DatabaseConnection pDatabaseConnection);
        /// <summary>
        /// True means a check failed or could not be made.
        /// </summary>
        bool ValidateCurrentUser(DatabaseConnection pDatabaseConnection, DatabaseVersion pCurrentVersion);
    }
}
