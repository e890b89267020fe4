namespace DBUtility.Upgrade
{
  /// <summary>One step of the upgrade chain.</summary>
  internal interface IUpgrader
  {
    DatabaseVersion UpgradesFrom { get; }
    DatabaseVersion UpgradesTo { get; }
    string Description { get; }
    IUpgradeEnvironment UpgradeEnvironment { get; set; }
    void Upgrade(IUpgradeEnvironment pUpgradeEnvironment);
    bool VerifyStateForUpgrade(IUpgradeEnvironment pUpgradeEnvironment);
  }

  /// <summary>The connection, versions and directories an upgrade runs with.</summary>
  internal interface IUpgradeEnvironment
  {
    DatabaseConnection DatabaseConnection { get; }
    DatabaseHandler.IDatabaseHandler DatabaseHandler { get; }
    DatabaseVersion StartingVersion { get; }
    DatabaseVersion EndingVersion { get; }
    DatabaseVersion IntermediateVersion { get; set; }
    string ScriptsDirectory { get; }
    string InstallDirectory { get; }
    string AppDataDirectory { get; }
    string BackupDirectory { get; }
    string TempDirectory { get; }
  }
}
