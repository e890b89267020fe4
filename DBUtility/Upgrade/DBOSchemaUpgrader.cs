namespace DBUtility.Upgrade
{
  using System.Runtime.CompilerServices;

  using log4net;

  using global::DBUtility.Utilities;
  using global::DBUtility.Resources;

  /// <summary>This upgrader updates the database to the DBO schema in version 2.0.0.0.</summary>
  internal class DBOSchemaUpgrader : AbstractUpgrader
  {
    /// <summary>The log for this class</summary>
    private static readonly ILog log = LogManager.GetLogger(typeof(DBOSchemaUpgrader));

    /// <summary>Database version this upgrader upgrades to</summary>
    public static DatabaseVersion UPGRADES_TO = new DatabaseVersion("2.0.0.0");

    /// <summary>Creates the upgrader</summary>
    public DBOSchemaUpgrader()
      : base("1.0.0.0", UPGRADES_TO.ToString(), DBUtilityStrings.UpgraderDescription_DBOSchema)
    {
    }

    /// <inheritdoc/>
    public override void Upgrade(IUpgradeEnvironment pUpgradeEnvironment)
    {
      string upgradeFile = pUpgradeEnvironment.ScriptsDirectory + @"\upgrade_1.0.0.0-2.0.0.0.sql";

      log.Info("Executing commands from " + upgradeFile + ".");

      // Run the SQL commands in the upgrade SQL file
      using (SQLCommandReader sqlReader = new SQLCommandReader(upgradeFile, true))
      {
        // Each statement runs separately as it is read, so a failure partway through leaves the
        // earlier statements already applied.
        foreach (string sql in sqlReader)
        {
          pUpgradeEnvironment.DatabaseConnection.ExecuteNonQuery(sql);
        }
      }
    }

    /// <inheritdoc/>
    public override bool VerifyStateForUpgrade(IUpgradeEnvironment pUpgradeEnvironment)
    {
      ScriptLog.Comment(DBUtilityStrings.UpgradePreview_PassNoChecksRequired);

      // Returns false after logging that no checks are required.
      return false;
    }
  }
}
