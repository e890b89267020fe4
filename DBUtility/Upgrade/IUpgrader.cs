namespace DBUtility.Upgrade
{
  /// <summary>One step of the upgrade chain.</summary>
  internal interface IUpgrader
  {
    DatabaseVersion UpgradesFrom { get; }
    DatabaseVersion UpgradesTo { get; }
    string Description { get; }
    void Upgrade(IUpgradeEnvironment pUpgradeEnvironment);
    bool VerifyStateForUpgrade(IUpgradeEnvironment pUpgradeEnvironment);
  }

  /// <summary>The connection, versions and directories an upgrade runs with.</summary>
  internal interface IUpgradeEnvironment
  {
    DatabaseConnection DatabaseConnection { get; }
    DatabaseVersion StartingVersion { get; }
    DatabaseVersion EndingVersion { get; }
    DatabaseVersion IntermediateVersion { get; set; }
    string ScriptsDirectory { get; }
  }
}
