using System.Collections.Generic;
using log4net;
using DBUtility.DatabaseHandler;
using DBUtility.Resources;
using DBUtility.Utilities;

namespace DBUtility.Upgrade
{
   /// <summary>
   /// This class provides the ability to upgrade a 0.0.0.0 database to a 1.0.0.0 database.
   ///
   /// The upgrader executes the commands from the upgrade script file. For Oracle databases, the state verification
   /// checks that the user holds the required privileges.
   /// </summary>
   internal class UnicodeMigrationUpgrader : AbstractUpgrader
   {
      #region Private Member Variables

      /// <summary>
      /// Script files are run in array order; adding a file here adds it to this single upgrade
      /// step.
      /// </summary>
      private static readonly ILog log = LogManager.GetLogger(typeof(UnicodeMigrationUpgrader));
      private static readonly string[] sqlFiles = new []
                                                 {
                                                    "upgrade_0.0.0.0-1.0.0.0.sql"
                                                 };
      #endregion

		/// <summary>
      /// This constructor initializes the from version to "0.0.0.0", the to version to "1.0.0.0", and the description to
      /// the unicode migration upgrader description.
      /// </summary>
		public UnicodeMigrationUpgrader()
			: base("0.0.0.0", "1.0.0.0", DBUtilityStrings.UnicodeMigrationUpgraderDescription)
      {
      }

      #region IUpgrader Members

      /// <summary>
      /// Performs upgrade-related processing for a <see cref="UnicodeMigrationUpgrader"/> upgrader.
      /// </summary>
      /// <param name="pUpgradeEnvironment">the upgrade environment</param>
      public override void Upgrade(IUpgradeEnvironment pUpgradeEnvironment)
      {
         // Each command runs as soon as it is read, so a failure partway leaves the earlier
         // commands applied.
         foreach (var file in sqlFiles)
         {
            var sqlFile = pUpgradeEnvironment.ScriptsDirectory + "\\" + file;
            log.Info("Executing commands from " + sqlFile + ".");

            // Disposing the reader closes the script file even when a command throws.
            using (var sqlStatementReader = new SQLCommandReader(sqlFile, true))
            {
               foreach (var sqlCommand in sqlStatementReader)
               {
                  pUpgradeEnvironment.DatabaseConnection.ExecuteNonQuery(sqlCommand);
               }
            }
         }
      }

      /// <summary>
      /// This method verifies that the upgrade environment is in a state which will support this upgrader.
      /// </summary>
      /// <param name="pUpgradeEnvironment">the upgrade environment</param>
      /// <returns>true, if user intervention is required</returns>
      public override bool VerifyStateForUpgrade(IUpgradeEnvironment pUpgradeEnvironment)
      {
         // SQL Server needs no checks; every other database type is treated as Oracle below.
         if (pUpgradeEnvironment.DatabaseConnection.DatabaseType == DatabaseType.SQLServer)
         {
            ScriptLog.Comment(DBUtilityStrings.UpgradePreview_PassNoChecksRequired);
            log.Debug("UnicodeMigrationUpgrader.VerifyStateForUpgrade(): Database type is SQL Server, no additional checks are required.");

            return false;
         }

         var requiresUserIntervention = false;
         // Each inner list is one requirement; the list shape suggests holding any one privilege
         // in a list satisfies it.
         var requiredPrivileges = new List<List<string>>
                                     {
                                        new List<string> {"CREATE SESSION"},
                                        new List<string> {"CREATE VIEW"}
                                     };

         // The returned flag is true when user intervention is needed, not when validation passed.
         requiresUserIntervention |= OracleDatabaseHandler.ValidateUserPrivileges(pUpgradeEnvironment.DatabaseConnection, requiredPrivileges);

         return requiresUserIntervention;
      }

      #endregion
   }
}
