using System;
using System.Data.Common;
using System.Globalization;
using System.IO;

using log4net;

using DBUtility.DatabaseHandler;
using DBUtility.Exception;
using DBUtility.Resources;
using DBUtility.Upgrade;
using DBUtility.Utilities;

namespace DBUtility
{
    /// <summary>
    /// Handles interactions between the underlying database and database connectivity/state information.
    /// </summary>
    /// <remarks>
    /// DBUtility operations can either be performed in Normal mode (modifications are performed directly against the database),
    /// or in Preview mode (modifications are generated as a SQL script to be applied).  At any given time the receiver may have
    /// both a normal connection and a preview connection and can switch between these modes as necessary.
    /// </remarks>
    internal class DatabaseManager
    {
        /// <summary>
        /// Tracks one connection plus the state and version derived from it; the state fields are
        /// only updated by RefreshDatabaseState.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(DatabaseManager));

        /// <summary>
        /// The name of the EFT temp directory, relative to the specified installation directory.
        /// </summary>
        public static readonly string RELATIVE_EFT_TEMP_DIR = "Temp";

        /// <summary>
        /// Database handler that provides information about the type of database and resources.
        /// </summary>
        private IDatabaseHandler databaseHandler;

        /// <summary>
        /// The connection information associated with the underlying database access.
        /// </summary>
        private DatabaseConnection databaseConnection;

        /// <summary>
        /// Instance that manages database state, versions and schema upgrades.
        /// </summary>
        private Upgrade.UpgradeProcessor upgradeProcessor = new Upgrade.UpgradeProcessor();

        /// <summary>
        /// Database options that were specified by the user.
        /// </summary>
        private DBUtilityOptions options;

        /// <summary>
        /// The current version of the database.  If the database state is Uninitialized, this will be DatabaseVersion.InitialVersion.
        /// </summary>
        private DatabaseVersion databaseVersion = DatabaseVersion.InitialVersion;

        /// <summary>
        /// Current state of the database (e.g. whether or not the database exists, whether it is at a specific version, etc.).
        /// </summary>
        private DatabaseState databaseState;

        private DatabaseManager(IDatabaseHandler pDatabaseHandler, DBUtilityOptions pOptions)
        {
            databaseHandler = pDatabaseHandler;
            options = pOptions;
        }

        /// <summary>
        /// Provides the current version of the database, or DatabaseVersion.InitialVersion if the database is Uninitialized.
        /// </summary>
        public DatabaseVersion CurrentVersion { get { return databaseVersion; } }

        /// <summary>
        /// Provides the database version required by this instance of DBUtility.
        /// </summary>
        public DatabaseVersion RequiredVersion { get { return upgradeProcessor.RequiredVersion; } }

        /// <summary>
        /// Provides the current state of the database.
        /// </summary>
        public DatabaseState DatabaseState { get { return databaseState; } }

        private string ScriptsDirectory { get { return ScriptsDirectoryResolver.ResolveScriptsDirectory(options, databaseHandler); } }
        private string InstallerDirectory { get { return ResolveDirectoryOption(DBUtilityOption.InstallerDir); } }
        private string InstallationDirectory { get { return ResolveDirectoryOption(DBUtilityOption.InstallationDir); } }
        private string AppDataDirectory { get { return ResolveDirectoryOption(DBUtilityOption.AppDataDir); } }
        private string BackupDirectory { get { return ResolveDirectoryOption(DBUtilityOption.BackupDir); } }
        /// <summary>
        /// Built by plain concatenation with a backslash, which is why ResolveDirectoryOption
        /// strips a trailing backslash; for example an installation directory of C:\App\ gives
        /// C:\App\Temp.
        /// </summary>
        private string TempDirectory { get { return InstallationDirectory + "\\" + RELATIVE_EFT_TEMP_DIR; } }

        /// <summary>
        /// Provides a human-readable description of the current database state.
        /// </summary>
        public string GetDatabaseStateAsDisplayString()
        {
            // Every known state sets a message; the default branch covers enum values added later
            // without a matching case.
            string stateString = null;

            switch (databaseState)
            {
                case DatabaseState.Error:
                    stateString = DBUtilityStrings.InErrorStateMessage;
                    break;
                case DatabaseState.Uninitialized:
                    stateString = DBUtilityStrings.InUninitializedStateMessage;
                    break;
                case DatabaseState.VersionOlder:
                    stateString = string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.InOlderStateMessage, CurrentVersion, RequiredVersion);
                    break;
                case DatabaseState.VersionCurrent:
                    stateString = string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.InCurrentStateMessage, CurrentVersion);
                    break;
                case DatabaseState.VersionNewer:
                    stateString = string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.InNewerStateMessage, CurrentVersion, RequiredVersion);
                    break;
                default:
                    stateString = "Unrecognized DatabaseState: " + databaseState;
                    break;
            }

            return stateString;
        }

        /// <summary>
        /// Creating an instance does not connect; ConnectToDatabaseServer must run before state,
        /// version or upgrade members hold meaningful values.
        /// </summary>
        public static DatabaseManager NewInstance(IDatabaseHandler pDatabaseHandler, DBUtilityOptions pOptions)
        {
            return new DatabaseManager(pDatabaseHandler, pOptions);
        }

        /// <summary>
        /// Generates a status message describing the status of the database and returns a boolean indicating whether the database is valid.
        /// </summary>
        public bool IsDatabaseValid()
        {
            // Connecting also refreshes state, so the connection is closed straight away and the
            // check relies only on the state captured while it was open.
            ConnectToDatabaseServer();
            DisconnectFromDatabaseServer();
            string state = GetDatabaseStateAsDisplayString();

            // Only VersionCurrent counts as valid; Older is logged as a warning yet still makes
            // the method return false.
            switch (databaseState)
            {
                case DatabaseState.Error:
                    log.Error(state);
                    break;
                case DatabaseState.Uninitialized:
                    log.Error(state);
                    break;
                case DatabaseState.VersionOlder:
                    log.Warn(state);
                    break;
                case DatabaseState.VersionCurrent:
                    log.Info(state);
                    break;
                case DatabaseState.VersionNewer:
                    log.Error(state);
                    break;
                default:
                    log.Error(state);
                    break;
            }

            // A database that is newer than required is also reported as invalid.
            return databaseState == DatabaseState.VersionCurrent;
        }

        /// <summary>
        /// Performs a database upgrade and throws an exception if the database was not upgraded to the required version.
        /// </summary>
        public void UpgradeDatabase()
        {
            // create upgrade environment after database version/state has been refreshed
            IUpgradeEnvironment environment = CreateUpgradeEnvironment();

            // perform upgrade
            upgradeProcessor.Upgrade(environment);

            // refresh version/state again after upgrade
            RefreshDatabaseState();

            // verify required version 
            if (databaseState != DatabaseState.VersionCurrent)
            {
                // Thrown when the upgrade finished without error but the refreshed state is not
                // Current, including when the refresh itself failed and set the Error state.
                throw new DBUtilityException(DBUtilityErrorType.DatabaseUpgradeFailed, DBUtilityStrings.InvalidStateAfterUpgradeErrorMessage);
            }

            log.Info(DBUtilityStrings.DatabaseUpgradeSucceeded);
        }

        /// <summary>
        /// Generate a script that performs the database upgrade appropriate for the database handler.
        /// </summary>
        public void GenerateUpgradeScript(ILog pScriptLog)
        {
            // The environment shares this manager's connection, so setting the script log here
            // switches that connection into script-only mode; it is not cleared afterwards.
            IUpgradeEnvironment environment = CreateUpgradeEnvironment();
            environment.DatabaseConnection.ScriptLog = pScriptLog;

            upgradeProcessor.Upgrade(environment);
        }

        /// <summary>
        /// Perform a dry-run of the database upgrade process, providing a user with a summary of the upgrade approach.
        /// </summary>
        /// <returns>Returns TRUE if preview was successful, FALSE if unsuccessful (due to failed validation)</returns>
        public bool PreviewDatabaseUpgrade()
        {
            // The steps run in a fixed order because each one appends to the same script log,
            // producing state, validation, size, age and finally the SQL.
            PreviewHandleDatabaseState();
            bool validateSucceeded = PreviewHandleVerifyStateForUpgrade();
            PreviewHandleDatabaseSize();
            PreviewHandleDatabaseAge();
            PreviewHandleUpgradeScript();

            // Size, age and script output are produced even when validation fails; only the return
            // value reflects validation.
            return validateSucceeded;
        }

        /// <summary>
        /// Disconnects from the primary database connection, setting it to null.
        /// </summary>
        public void DisconnectFromDatabaseServer()
        {
            // Disconnect from database server.
            if (databaseConnection != null)
            {
                // A failed close is only logged, but the field then stays set, so a later
                // disconnect will try to close it again.
                try
                {
                    databaseConnection.Close();
                    databaseConnection = null;
                    log.Info("Successfully disconnected from the database.");
                }
                catch (DbException e)
                {
                    // We don't consider this an error so just log it.
                    log.Error("Failed to close the database connection.", e);
                }
            }
        }

        /// <summary>
        /// Establishes a connection to the primary database.  The connection is neither closed nor disposed by this method.
        /// </summary>
        public void ConnectToDatabaseServer()
        {
            // May be a full user-supplied string or one built by the properties class; it is
            // inspected below to choose the provider.
            string conn = databaseHandler.DatabaseProperties.ConnectionString;

            try
            {
                string providerName = databaseHandler.DatabaseProperties.ProviderName;

                // if the user supplied a generic ODBC or OLEDB connection string, attempt to resolve the appropriate data access library
                if (!string.IsNullOrEmpty(conn))
                {
                    // Any DSN= or DRIVER= anywhere in the string selects ODBC, and this check runs
                    // before the PROVIDER= check, so a string containing both is treated as ODBC.
                    if (conn.IndexOf("DSN=", StringComparison.OrdinalIgnoreCase) != -1 ||
                        conn.IndexOf("DRIVER=", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        log.Debug("DatabaseManager.ConnectToDatabaseServer(): Connection string contains ODBC-style parameters, using ODBC provider.");
                        providerName = "System.Data.Odbc";
                    }
                    else if (conn.IndexOf("PROVIDER=", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        log.Debug("DatabaseManager.ConnectToDatabaseServer(): Connection string contains OLEDB-style parameters, using OLEDB provider.");
                        providerName = "System.Data.OleDB";
                    }
                }

                log.Info("Connecting to database using provider: " + providerName);
                // Throws if the provider name is not registered with the framework; the catch
                // below reports this as a connection failure.
                DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);

                // Only the masked form of the connection string is logged, so the password is not
                // written to the log as long as it appears verbatim.
                log.Info("Connecting to database using connection string: " + databaseHandler.DatabaseProperties.DisplayableConnectionString);
                DbConnection connection = factory.CreateConnection();
                try
                {
                    connection.ConnectionString = conn;
                    connection.Open();
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }

                databaseConnection = new DatabaseConnection(databaseHandler, factory, connection);
            }
            catch (System.Exception e)
            {
                // Every failure, including provider lookup, is wrapped with the masked connection
                // string, and the original exception is kept as the inner exception.
                throw new DBUtilityException(DBUtilityErrorType.DatabaseConnectionFailed,
                    string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.DatabaseConnectionFailedErrorMessage, databaseHandler.DatabaseProperties.DisplayableConnectionString), e);
            }

            // after connecting, refresh the database state
            RefreshDatabaseState();
        }

        /// <summary>
        /// Determines the current state of the database, including version and whether or not it is initialized (exists).
        /// </summary>
        private void RefreshDatabaseState()
        {
            // Any failure while reading the version or checking initialization leaves the version
            // unchanged and sets the state to Error instead of throwing.
            try
            {
                // retrieve the database version
                this.databaseVersion = DatabaseVersion.GetDatabaseVersion(databaseConnection);

                // determine whether the database is initialized, that is, exists or not
                if (DatabaseVersion.IsDatabaseInitialized(databaseConnection))
                {
                    // compare the database version with the current required version
                    int comparisonResult = this.databaseVersion.CompareTo(upgradeProcessor.RequiredVersion);

                    // A negative result from CompareTo means the database is behind the version
                    // this build requires, so it can be upgraded.
                    if (comparisonResult < 0)
                    {
                        this.databaseState = DatabaseState.VersionOlder;
                    }
                    else if (comparisonResult > 0)
                    {
                        this.databaseState = DatabaseState.VersionNewer;
                    }
                    else
                    {
                        this.databaseState = DatabaseState.VersionCurrent;
                    }
                }
                else
                {
                    // An uninitialized database keeps whatever version GetDatabaseVersion
                    // returned; by the field's contract this should be InitialVersion.
                    this.databaseState = DatabaseState.Uninitialized;
                }
            }
            catch (System.Exception e)
            {
                log.Error("Failed to load database version information.", e);
                this.databaseState = DatabaseState.Error;
            }

            log.Debug("DatabaseManager.RefreshDatabaseState(): Database version: " + this.databaseVersion + ", Database state: " + this.databaseState);
        }

        /// <summary>
        /// Creates an environment in which the upgrade will take place based on user input and program settings.
        /// </summary>
        private IUpgradeEnvironment CreateUpgradeEnvironment()
        {
            // The current and required versions are captured now, so the environment must be
            // created after the state has been refreshed.
            DefaultUpgradeEnvironment environment = new DefaultUpgradeEnvironment(
                this.databaseConnection,
                this.databaseHandler,
                CurrentVersion,
                RequiredVersion,
                ScriptsDirectory,
                InstallationDirectory,
                AppDataDirectory,
                TempDirectory,
                BackupDirectory);
            log.Debug("DatabaseManager.CreateUpgradeEnvironment(): Upgrade environment: " + environment);

            return environment;
        }

        /// <summary>
        /// Falls back to the process working directory when the option is absent, so relative runs
        /// depend on where the tool is started.
        /// </summary>
        private string ResolveDirectoryOption(DBUtilityOption pOption)
        {
            if (options.HasOption(pOption))
            {
                string option = options.GetOption(pOption);

                // eliminate trailing back-slash, if present (concatenation is used to combine directory and file names)
                if (option.EndsWith(@"\", StringComparison.OrdinalIgnoreCase))
                {
                    // Only one trailing backslash is removed; for example C:\Dir\\ becomes
                    // C:\Dir\.
                    option = option.Substring(0, option.Length - 1);
                }

                return option;
            }

            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Handles preview of database state.
        /// </summary>
        private void PreviewHandleDatabaseState()
        {
            // Versions are written only for states where a version was read successfully; Error
            // and Uninitialized skip them.
            bool validateState = false;

            // validate database state
            switch (this.DatabaseState)
            {
                case DatabaseState.Error:
                    ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseState, DBUtilityStrings.UpgradePreview_DatabaseState_Error));
                    break;
                case DatabaseState.Uninitialized:
                    ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseState, DBUtilityStrings.UpgradePreview_DatabaseState_Uninitialized));
                    break;
                case DatabaseState.VersionOlder:
                    ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_UpgradeWarning1));
                    ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_UpgradeWarning2));
                    ScriptLog.Comment("");
                    ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_UpgradeWarning3));
                    ScriptLog.Comment("");
                    ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseState, DBUtilityStrings.UpgradePreview_DatabaseState_Older));
                    validateState = true;
                    break;
                case DatabaseState.VersionCurrent:
                    ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseState, DBUtilityStrings.UpgradePreview_DatabaseState_Current));
                    validateState = true;
                    break;
                case DatabaseState.VersionNewer:
                    ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseState, DBUtilityStrings.UpgradePreview_DatabaseState_Newer));
                    validateState = true;
                    break;
                default:
                    // Unlike the display string, preview refuses an unknown state and stops with
                    // an exception.
                    throw new DBUtilityException(DBUtilityErrorType.GeneralError, "Unrecognized DatabaseState: " + this.DatabaseState);
            }

            if (validateState)
            {
                ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseVersion_Current, CurrentVersion));
                ScriptLog.Comment(string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseVersion_Required, RequiredVersion));
            }
        }

        /// <summary>
        /// Handles preview of database size.
        /// </summary>
        private void PreviewHandleDatabaseSize()
        {
            // not appropriate in Uninitialized or Newer states
            if (!DatabaseState.VersionOlder.Equals(this.DatabaseState) && !DatabaseState.VersionCurrent.Equals(this.DatabaseState))
            {
                log.Debug("DatabaseManager.PreviewHandleDatabaseSize(): Database is not in the \"Older\" or \"Current\" state, skipping.");
                return;
            }

            string sizeDisplay = null;
            // Item1 is the size and may be null, in which case Item2 holds text to show instead.
            var size = databaseHandler.ResolveDatabaseSize(databaseConnection);

            if (size.Item1 == null)
            {
                // unable to determine the size, just display what was sent back
                sizeDisplay = string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseSize, size.Item2);
            }
            else
            {
                sizeDisplay = string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_DatabaseSize, size.Item1.ToString());
            }

            ScriptLog.Comment("");
            ScriptLog.Comment(sizeDisplay);
        }

        /// <summary>
        /// Handles preview of database age.
        /// </summary>
        private void PreviewHandleDatabaseAge()
        {
            // not appropriate in Uninitialized or Newer states
            if (!DatabaseState.VersionOlder.Equals(this.DatabaseState) && !DatabaseState.VersionCurrent.Equals(this.DatabaseState))
            {
                log.Debug("DatabaseManager.PreviewHandleDatabaseAge(): Database is not in the \"Older\" or \"Current\" state, skipping.");
                return;
            }

            string ageDisplay = null;
            // Item1 is a nullable date of the oldest transaction; when it is null, Item2 holds
            // text to show instead.
            var oldestTransaction = databaseHandler.ResolveOldestTransaction(databaseConnection);

            if (oldestTransaction.Item1 == null)
            {
                // unable to determine the date, maybe there are no transactions so just display a default message
                ageDisplay = string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_OldestTransaction, oldestTransaction.Item2);
            }
            else
            {
                // The D format gives the long date pattern of the current culture.
                ageDisplay = string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.UpgradePreview_OldestTransaction, oldestTransaction.Item1.Value.ToString("D", CultureInfo.CurrentCulture));
            }

            ScriptLog.Comment("");
            ScriptLog.Comment(ageDisplay);
        }

        /// <summary>
        /// Handles validation and partially returns the result of the Preview method.
        /// </summary>
        private bool PreviewHandleVerifyStateForUpgrade()
        {
            // Uninitialized, Newer and Error states fail validation outright without querying the
            // database.
            if (!DatabaseState.VersionOlder.Equals(this.DatabaseState) && !DatabaseState.VersionCurrent.Equals(this.DatabaseState))
            {
                log.Debug("DatabaseManager.PreviewHandleVerifyStateForUpgrade(): Database is not in the \"Older\" or \"Current\" state, skipping.");
                return false;
            }

            bool validateResult = false;

            // Validation checks the current user's rights against the version that was read from
            // the database.
            validateResult = databaseHandler.ValidateCurrentUser(databaseConnection, databaseVersion);

            // validate upgrade process
            {
                IUpgradeEnvironment environment = CreateUpgradeEnvironment();
                // This leaves the shared connection in script mode, so later preview steps and any
                // upgrade on this manager write to the log instead of executing.
                environment.DatabaseConnection.ScriptLog = ScriptLog.Log;
                // Both checks answer true for a problem found, so the two are combined with OR: the
                // preview reports a prerequisite failure if either check finds one.
                validateResult |= upgradeProcessor.VerifyStateForUpgrade(environment);
            }

            return validateResult;
        }

        /// <summary>
        /// Handles database preview upgrade script generation.
        /// </summary>
        private void PreviewHandleUpgradeScript()
        {
            // Only an Older database has SQL to show; a Current one gets state, size and age but
            // no script.
            if (!DatabaseState.VersionOlder.Equals(this.DatabaseState))
            {
                log.Debug("DatabaseManager.PreviewHandleUpgradeScript(): Database is not in the \"Older\" state, skipping.");
                return;
            }

            ScriptLog.Comment("");
            ScriptLog.Comment(DBUtilityStrings.UpgradePreview_SQLCommands);
            ScriptLog.Comment("");
            GenerateUpgradeScript(ScriptLog.Log);
        }
    }
}
