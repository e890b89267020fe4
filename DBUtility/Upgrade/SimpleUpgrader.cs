namespace DBUtility.Upgrade
{
  using log4net;

  using global::DBUtility.Resources;
  using global::DBUtility.Utilities;

  /// <summary>An upgrade step that runs the script upgrade_&lt;from&gt;-&lt;to&gt;.sql and needs no checks.</summary>
  internal class SimpleUpgrader : AbstractUpgrader
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(SimpleUpgrader));

    public SimpleUpgrader(string pUpgradesFrom, string pUpgradesTo, string pDescription)
      : base(pUpgradesFrom, pUpgradesTo, pDescription)
    {
    }

    /// <inheritdoc/>
    public override void Upgrade(IUpgradeEnvironment pUpgradeEnvironment)
    {
      string upgradeFile = pUpgradeEnvironment.ScriptsDirectory + "upgrade_" + upgradesFrom + "-" + upgradesTo + ".sql";
      log.Info("Executing commands from " + upgradeFile + ".");
      using (SQLCommandReader sqlReader = new SQLCommandReader(upgradeFile, true))
      {
        foreach (string sql in sqlReader)
        {
          // Statements run one at a time, so a failure leaves the earlier ones applied.
          pUpgradeEnvironment.DatabaseConnection.ExecuteNonQuery(sql);
        }
      }
    }

    /// <inheritdoc/>
    public override bool VerifyStateForUpgrade(IUpgradeEnvironment pUpgradeEnvironment)
    {
      ScriptLog.Comment(DBUtilityStrings.UpgradePreview_PassNoChecksRequired);
      return false;
    }
  }
}
