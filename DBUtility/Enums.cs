namespace DBUtility
{
   /// <summary>The actions of the utility; Usage_&lt;name&gt; in the resources is each one's usage text.</summary>
   public enum DBUtilityAction
   {
      None,
      CheckVersion,
      UpgradeSchema,
      CreateScript,
      UpgradeScript,
      UpgradePreview
   }

   /// <summary>The options of the utility; Option_&lt;name&gt; in the resources is each one's prototype.</summary>
   public enum DBUtilityOption
   {
      Action,
      LogFile,
      ScriptDir,
      ServerName,
      Port,
      InstanceName,
      DatabaseName,
      UserName,
      Password,
      AuthenticationType,
      DatabaseType,
      ApplicationName,
      ConnectionTimeout,
      ScriptFile,
      ErrorFile,
      OptionsFile,
      ResultFile,
      InstallerDir,
      InstallationDir,
      AppDataDir,
      BackupDir,
      ConnectionString,
      Pause,
      Verbose,
      Help
   }

   /// <summary>The process exit codes.</summary>
   public enum DBUtilityErrorType
   {
      Success = 0,
      GeneralError = 1,
      InvalidCommandLineArguments = 2,
      DatabaseConnectionFailed = 3,
      DatabaseInErrorState = 4,
      DatabaseUpgradeFailed = 5
   }

   /// <summary>Written to the result file by number.</summary>
   public enum DatabaseState
   {
      Error = 0,
      Uninitialized = 1,
      VersionOlder = 2,
      VersionCurrent = 3,
      VersionNewer = 4
   }

   public enum DatabaseType
   {
      None,
      SQLServer,
      Oracle
   }

   public enum AuthenticationType
   {
      Windows,
      SQLServer
   }

   /// <summary>Names of the typed SQL resources read through IDatabaseHandler.GetTypedResource.</summary>
   public enum SqlCommand
   {
      TableExists,
      SelectVersion,
      UpdateVersion,
      CreateVersionTable,
      InsertVersion
   }
}
