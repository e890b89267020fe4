/*
 * Drives database upgrades as a chain of single-step upgraders, each registered under the version
 * it upgrades from. The constructor registers the upgraders, takes the highest target version as
 * the required version, and checks that the initial version and every registered from-version can
 * reach it, so a bad chain fails with InvalidOperationException before any database work.
 * VerifyStateForUpgrade and Upgrade both walk the chain from the environment's StartingVersion
 * towards EndingVersion. They use the environment's IntermediateVersion as a shared cursor that
 * the upgraders can also read. The verify walk only asks each upgrader whether user intervention
 * is needed and writes comments to ScriptLog. The upgrade walk makes sure the version table
 * exists, runs each step, and records the new version after every step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using DBUtility.Exception;
using DBUtility.Resources;

namespace DBUtility.Upgrade
{
   /// <summary>
   /// This class encapsulates the logic necessary to process database upgrade for the dbupgrade tool.
   /// </summary>
   internal class UpgradeProcessor
   {
      #region Private Member Variables

      private static readonly ILog log = LogManager.GetLogger(typeof(UpgradeProcessor));

      /// <summary>
      /// Registry keyed by UpgradesFrom. AddUpgrader allows at most one upgrader per from-version,
      /// so each version has at most one next step.
      /// </summary>
      private readonly Dictionary<DatabaseVersion, IUpgrader> upgraders = new Dictionary<DatabaseVersion, IUpgrader>();
      
      /// <summary>
      /// Set once by CalculateRequiredVersion during construction and never changed afterwards.
      /// </summary>
      private DatabaseVersion requiredVersion;

      #endregion

      #region Construction

      /// <summary>
      /// Constructs an upgrade processor and initializes available upgraders.
      /// </summary>
      public UpgradeProcessor()
      {
         // The order of these three steps matters. CalculateRequiredVersion needs a populated
         // registry, because Aggregate without a seed throws InvalidOperationException on an empty
         // sequence. ValidateUpgradePaths compares each chain against requiredVersion, so it must
         // run after that value is set.
         InitializeUpgraders();

         // calculate requirement database version
         CalculateRequiredVersion();

         // validate that requirement database version has a valid chain to each database-versions known to us
         ValidateUpgradePaths();
      }

      #endregion

      #region Public Properties

      /// <summary>
      /// Gets the database version required by this upgrade processor.
      /// </summary>
      public DatabaseVersion RequiredVersion
      {
         get
         {
            return requiredVersion;
         }
      }

      #endregion

      #region Public Methods

      /// <summary>
      /// Prepares the database environment for upgrade.
      /// </summary>
      /// <param name="pUpgradeEnvironment">the upgrade environment</param>
      /// <returns>true, if user intervention is required due to potential upgrade issues</returns>
      public bool VerifyStateForUpgrade(IUpgradeEnvironment pUpgradeEnvironment)
      {
         log.Debug("UpgradeProcessor.VerifyStateForUpgrade(): " +
                   "Verifying state for upgrade from version: " + pUpgradeEnvironment.StartingVersion +
                   " to version: " + pUpgradeEnvironment.EndingVersion);

         // Resets the shared cursor so the walk starts at StartingVersion. Upgraders can read
         // IntermediateVersion to learn which step they are being asked about.
         pUpgradeEnvironment.IntermediateVersion = pUpgradeEnvironment.StartingVersion;

         // for each upgrader until we reach required database version...
         var requiresUserIntervention = false;
         // Ends once the cursor reaches or passes EndingVersion. If StartingVersion is already at
         // or beyond EndingVersion, no upgrader is consulted and the method returns false. Nothing
         // is executed against the schema in this loop.
         while (pUpgradeEnvironment.IntermediateVersion.CompareTo(pUpgradeEnvironment.EndingVersion) < 0)
         {
            // locate the upgraders for the current database version
            var fromDatabaseVersion = pUpgradeEnvironment.IntermediateVersion;
            var upgrader = GetUpgrader(fromDatabaseVersion);
            // This is null when no upgrader is registered for this exact version, for example when
            // a step's target is not itself a registered from-version.
            if (upgrader == null)
            {
               throw new DBUtilityException(DBUtilityErrorType.DatabaseUpgradeFailed,
                  String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.MissingUpgraderErrorMessage, fromDatabaseVersion));
            }

            // perform the upgrade...
            var toDatabaseVersion = upgrader.UpgradesTo;
            var message = String.Format(CultureInfo.CurrentCulture,
               DBUtilityStrings.VerifyingStateUpgraderMessage,
               fromDatabaseVersion, toDatabaseVersion, upgrader.Description);

            // ScriptLog.Comment writes a bare "--" line for an empty string, which acts as a
            // separator before each step's heading in the preview log.
            ScriptLog.Comment("");
            ScriptLog.Comment(message);
            // The non-short-circuit |= keeps the result true once any step needs intervention,
            // while still calling every remaining upgrader so each one can write its own preview
            // comments.
            requiresUserIntervention |= upgrader.VerifyStateForUpgrade(pUpgradeEnvironment);

            // setup for next iteration...
            pUpgradeEnvironment.IntermediateVersion = toDatabaseVersion;
         }

         return requiresUserIntervention;
      }

      /// <summary>
      /// Upgrades the database.
      /// </summary>
      /// <param name="pUpgradeEnvironment">the upgrade environment</param>
      public void Upgrade(IUpgradeEnvironment pUpgradeEnvironment)
      {
         log.Debug("UpgradeProcessor.Upgrade(): " +
                   "Upgrading from version: " + pUpgradeEnvironment.StartingVersion + 
                   " to version: " + pUpgradeEnvironment.EndingVersion);

         // HasUpgradePath follows the chain to its end and compares that end with RequiredVersion,
         // not with EndingVersion, so a start version whose chain stops short of the required
         // version is rejected before anything is written.
         if (!HasUpgradePath(pUpgradeEnvironment.StartingVersion))
         {
            throw new DBUtilityException(DBUtilityErrorType.DatabaseUpgradeFailed,
               String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.NoUpgradePathErrorMessage, pUpgradeEnvironment.StartingVersion, RequiredVersion));
         }

         // create the version table if it doesn't already exist...
         try
         {
            // The version table is created with StartingVersion before any step runs, so the
            // per-step UpdateDatabaseVersion calls below have a table to write to. Any failure
            // here is rethrown as DatabaseUpgradeFailed.
            if (!DatabaseVersion.VersionTableExists(pUpgradeEnvironment.DatabaseConnection))
            {
               DatabaseVersion.CreateVersionTable(pUpgradeEnvironment.DatabaseConnection, pUpgradeEnvironment.StartingVersion);
            }
         }
         catch (System.Exception ex)
         {
            throw new DBUtilityException(DBUtilityErrorType.DatabaseUpgradeFailed,
               String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.FailedToUpdateVersionErrorMessage, pUpgradeEnvironment.StartingVersion), ex);
         }

         pUpgradeEnvironment.IntermediateVersion = pUpgradeEnvironment.StartingVersion;

         // for each upgrader until we reach required database version...
         while (pUpgradeEnvironment.IntermediateVersion.CompareTo(pUpgradeEnvironment.EndingVersion) < 0)
         {
            // locate the upgraders for the current database version
            var fromDatabaseVersion = pUpgradeEnvironment.IntermediateVersion;
            var upgrader = GetUpgrader(fromDatabaseVersion);
            if (upgrader == null)
            {
               throw new DBUtilityException(DBUtilityErrorType.DatabaseUpgradeFailed,
                  String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.MissingUpgraderErrorMessage, fromDatabaseVersion));
            }

            // perform the upgrade...
            var toDatabaseVersion = upgrader.UpgradesTo;
            var message = String.Format(CultureInfo.CurrentCulture, 
               DBUtilityStrings.ExecutingUpgraderMessage, 
               fromDatabaseVersion, toDatabaseVersion, upgrader.Description);
            log.Info(message);
            // The step runs before the version is recorded. If it throws, the stored version still
            // names the last completed step.
            upgrader.Upgrade(pUpgradeEnvironment);

            // setup for next iteration...
            pUpgradeEnvironment.IntermediateVersion = toDatabaseVersion;

            // update the database version number...
            try
            {
               // update the version in the database...
               DatabaseVersion.UpdateDatabaseVersion(pUpgradeEnvironment.DatabaseConnection, toDatabaseVersion);
            }
            catch (System.Exception ex)
            {
               // A failure to record the version stops the loop. The step's changes have already
               // been applied at this point, but the stored version is still the previous one.
               throw new DBUtilityException(DBUtilityErrorType.DatabaseUpgradeFailed,
                  String.Format(CultureInfo.CurrentCulture, DBUtilityStrings.FailedToUpdateVersionErrorMessage, toDatabaseVersion), ex);
            }
         }
      }
      #endregion

      #region Private Methods

      private bool HasUpgradePath(DatabaseVersion pStartingVersion)
      {
         var nextVersion = pStartingVersion;
         while (upgraders.ContainsKey(nextVersion))
         {
            nextVersion = upgraders[nextVersion].UpgradesTo;
         }

         return nextVersion.CompareTo(RequiredVersion) == 0;
      }

      private void InitializeUpgraders()
      {
        AddUpgrader(new UnicodeMigrationUpgrader());
         AddUpgrader(new DBOSchemaUpgrader());
         AddUpgrader(new SimpleUpgrader("2.0.0.0", "3.0.0.0", DBUtilityStrings.UpgraderDescription_InsertTblGroupsSP));
         AddUpgrader(new SimpleUpgrader("3.0.0.0", "4.0.0.0", DBUtilityStrings.UpgraderDescription_DropResultCodes));
         AddUpgrader(new SimpleUpgrader("4.0.0.0", "5.0.0.0", DBUtilityStrings.UpgraderDescription_FixAbortedTransfers));
         AddUpgrader(new SimpleUpgrader("5.0.0.0", "6.0.0.0", DBUtilityStrings.UpgraderDescription_FixFinishedTransfers));
         AddUpgrader(new SimpleUpgrader("6.0.0.0", "7.0.0.0", DBUtilityStrings.UpgraderDescription_ReFixFinishedTransfers));
      }

      private void AddUpgrader(IUpgrader pUpgrader)
      {
        // A second upgrader with the same from-version throws during construction instead of
        // silently replacing the first, which keeps each chain unambiguous.
        if (upgraders.ContainsKey(pUpgrader.UpgradesFrom))
        {
          throw new InvalidOperationException("Encountered upgrade handler with duplicate From value: " + pUpgrader);
        }

        log.Debug("UpgradeProcessor.AddUpgrader(): Adding upgrade handler: " + pUpgrader);
        upgraders.Add(pUpgrader.UpgradesFrom, pUpgrader);
      }

      private IUpgrader GetUpgrader(DatabaseVersion pDatabaseVersion)
      {
         log.Debug("UpgradeProcessor.GetUpgrader(): Retrieving upgrade handler for version: " + pDatabaseVersion);

        // Returns null instead of throwing, leaving it to each caller to choose its own error
        // type: DBUtilityException during verify and upgrade, InvalidOperationException during
        // validation.
        IUpgrader retVal = null;
        if (upgraders.ContainsKey(pDatabaseVersion))
        {
          retVal = upgraders[pDatabaseVersion];
        }

        log.Debug("UpgradeProcessor.GetUpgrader(): Retrieved upgrader: " + retVal);

        return retVal;
      }

      private void CalculateRequiredVersion()
      {
         requiredVersion = upgraders.Aggregate((l, r) => l.Value.UpgradesTo > r.Value.UpgradesTo ? l : r).Value.UpgradesTo;

         log.Debug("UpgradeProcessor.CalculateRequiredVersion(): Required database version: " + requiredVersion);
      }

      private void ValidateUpgradePaths()
      {
        // The initial version is checked in addition to every registered from-version, so a
        // database starting from InitialVersion is also guaranteed a complete path.
        ValidateUpgradePath(DatabaseVersion.InitialVersion);

         foreach (var version in upgraders.Keys)
        {
          ValidateUpgradePath(version);
        }

        log.Debug("UpgradeProcessor.ValidateUpgradePaths(): Validated all upgrade paths.");
      }

      private void ValidateUpgradePath(DatabaseVersion pDatabaseVersion)
      {
        var currentVersion = new DatabaseVersion(pDatabaseVersion);
        // Walks UpgradesTo links until the version equals RequiredVersion. It throws as soon as a
        // version along the way has no upgrader, for example a gap between two registered steps.
        while (!currentVersion.Equals(RequiredVersion))
        {
          var upgrader = GetUpgrader(currentVersion);
          if (upgrader == null)
          {
            throw new InvalidOperationException("Detected an invalid upgrade path. Failed to locate an upgrade handler capable of upgrading from version: " + currentVersion);
          }

          currentVersion = upgrader.UpgradesTo;
        }
      }
      #endregion
   }
}
