/*
 * Carries what an upgrade step needs, as an IUpgradeEnvironment: the database connection and
 * handler, the starting, ending and intermediate versions, and five directory paths. All values
 * are fixed by the constructor except IntermediateVersion, the one settable member. It starts as a
 * separate copy of the starting version, so assigning or replacing it leaves StartingVersion as it
 * was. Upgraders such as DBOSchemaUpgrader read ScriptsDirectory and DatabaseConnection from it to
 * find and run their SQL scripts.
 */
namespace DBUtility.Upgrade
{
  using Chillitom;

  using global::DBUtility.DatabaseHandler;

  /// <summary>Holds the connection, versions and directories used while upgrading the database.</summary>
  internal class DefaultUpgradeEnvironment : IUpgradeEnvironment
  {
    #region Public properties

    /// <inheritdoc/>
    public DatabaseConnection DatabaseConnection
    {
      get { return databaseConnection; }
    }

    /// <inheritdoc/>
    public IDatabaseHandler DatabaseHandler
    {
      get { return databaseHandler; }
    }

    /// <inheritdoc/>
    public DatabaseVersion StartingVersion
    {
      get { return startingVersion; }
    }

    /// <inheritdoc/>
    public DatabaseVersion EndingVersion
    {
      get { return endingVersion; }
    }

    /// <inheritdoc/>
    public DatabaseVersion IntermediateVersion
    {
      // Begins equal to StartingVersion but as a distinct object.
      get { return intermediateVersion; }
      // The setter stores any value as given, including null, with no range check against the
      // starting or ending version.
      set { intermediateVersion = value; }
    }

    /// <inheritdoc/>
    public string ScriptsDirectory
    {
      get { return scriptsDirectory; }
    }

    /// <inheritdoc/>
    public string InstallDirectory
    {
      get { return installDirectory; }
    }

    /// <inheritdoc/>
    public string AppDataDirectory
    {
      get { return appDataDirectory; }
    }

    /// <inheritdoc/>
    public string BackupDirectory
    {
      get { return backupDirectory; }
    }

    /// <inheritdoc/>
    public string TempDirectory
    {
      get { return tempDirectory; }
    }
    #endregion

    #region Fields

    /// <summary>
    /// Stored exactly as passed to the constructor; these fields are not null-checked.
    /// </summary>
    private DatabaseConnection databaseConnection;
    private IDatabaseHandler databaseHandler;

    private DatabaseVersion startingVersion;
    private DatabaseVersion endingVersion;
    private DatabaseVersion intermediateVersion;

    /// <summary>
    /// Paths are kept unchanged; DBOSchemaUpgrader appends a backslash and a script file name to
    /// ScriptsDirectory.
    /// </summary>
    private string scriptsDirectory;
    private string installDirectory;
    private string appDataDirectory;
    private string tempDirectory;
    private string backupDirectory;

    #endregion

    #region Construction

    /// <summary>
    /// Creates the upgrade environment; the intermediate version starts as a copy of the starting version.
    /// </summary>
    public DefaultUpgradeEnvironment(DatabaseConnection pDatabaseConnection,
                                     IDatabaseHandler pDatabaseHandler,
                                     DatabaseVersion pStartingVersion,
                                     DatabaseVersion pEndingVersion,
                                     string pScriptsDirectory,
                                     string pInstallDirectory,
                                     string pAppDataDirectory,
                                     string pTempDirectory,
                                     string pBackupDirectory)
    {
      // The arguments are assigned without validation.
      this.databaseConnection = pDatabaseConnection;
      this.databaseHandler    = pDatabaseHandler;
      this.startingVersion    = pStartingVersion;
      this.endingVersion      = pEndingVersion;
      this.scriptsDirectory   = pScriptsDirectory;
      this.installDirectory   = pInstallDirectory;
      this.appDataDirectory   = pAppDataDirectory;
      this.tempDirectory      = pTempDirectory;
      this.backupDirectory    = pBackupDirectory;

      this.intermediateVersion = new DatabaseVersion(pStartingVersion);
    }

    #endregion

    #region Overrides

    /// <summary>
    /// Converts the instance of the object to a string representation.
    /// </summary>
    /// 
    /// <returns>
    /// A string representation of this instance.
    /// </returns>
    public override string ToString()
    {
      // The builder is created and compiled again on every call, and it lists the ten private
      // fields rather than the public properties.
      var stringBuilder = new ToStringBuilder<DefaultUpgradeEnvironment>()
        .Include(e => e.databaseConnection)
        .Include(e => e.databaseHandler)
        .Include(e => e.startingVersion)
        .Include(e => e.endingVersion)
        .Include(e => e.intermediateVersion)
        .Include(e => e.scriptsDirectory)
        .Include(e => e.installDirectory)
        .Include(e => e.appDataDirectory)
        .Include(e => e.tempDirectory)
        .Include(e => e.backupDirectory)
        .MultiLine(true)
        .Compile();

      return stringBuilder.Stringify(this);
    }


    #endregion
  }
}
