using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;
using System.Reflection;
using DBUtility.DatabaseHandler;
using DBUtility.Exception;
using DBUtility.Resources;
using DBUtility.Utilities;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Kajabity.Tools.Java;
using NDesk.Options;

namespace DBUtility {
/**
 * Main class for the Database Utility.  This class parses the command line,
 * invokes the appropriate uitilities to process the given commands, and
 * writes output and errors to the console.
 */
  class DBUtility {

    private static readonly ILog log = LogManager.GetLogger(typeof(DBUtility));

    private const string APPENDER_NAME = "dbutility-file-appender";
    private const string CONSOLE_LAYOUT_PATTERN = "%m%n";
    private const string FILE_LAYOUT_PATTERN = "%d{ISO8601} %-5p %m%n";
    private const int DEFAULT_MAX_BACKUP_INDEX = 10;
    private const string DEFAULT_MAX_FILE_SIZE = "10MB";

    // Class Variables
    private bool helpOptionSpecified = false;
    private bool pauseOptionSpecified = false;
    private DBUtilityAction currentAction;
    private bool fileLoggingInitialized = false;
    private bool consoleLoggingInitialized = false;
    private string errorFilename = null;
    private ConsoleAppender consoleAppender = null;

    /**
     * The main processing driver of the utility.
     *
     * <param name="pArgs">the command line arguments to process</param>
     * <returns><see cref="DBUtilityErrorType"/> the exit status of the process,
     *          <see cref="DBUtilityErrorType.Success"/> for success
     * </returns>
     */
    public DBUtilityErrorType Process( string[] pArgs ) {
      // Any DBUtilityException or other exception from parsing or the action is turned into a
      // status here, so the pause below still runs after a failure.
      DBUtilityErrorType returnValue = SubprocessWrapper(pArgs);
      if ( pauseOptionSpecified ) {
        Pause();
      }
      return returnValue;
    }

    /**
     * Wrapper for the subprocess, processes any exceptions and returns the status.
     *
     * <param name="pArgs">the command line arguments to process</param>
     * <returns><see cref="DBUtilityErrorType"/> the exit status of the process,
     *          <see cref="DBUtilityErrorType.Success"/> for success
     * </returns>
     */
    public DBUtilityErrorType SubprocessWrapper( string[] pArgs ) {
      // A DBUtilityException keeps its own error type as the exit status; any other exception
      // becomes GeneralError, with the original kept as the inner exception so its message reaches
      // the log and error file.
      try {
        // Initialize the process
        Subprocess( pArgs );
        // Success
        return DBUtilityErrorType.Success;
      } catch ( DBUtilityException e ) {
        HandleException( e );
        return e.ErrorType;
      } catch ( System.Exception e ) {
        HandleException( new DBUtilityException( DBUtilityErrorType.GeneralError,
            DBUtilityStrings.UnhandledExceptionErrorMessage, e ) );
        return DBUtilityErrorType.GeneralError;
      }
    }

    /**
     * Process the command line arguments and invoke the requisite functionality
     *
     * <param name="pArgs">the command line arguments to process</param>
     */
    private void Subprocess( string[] pArgs ) {
      // Initialize console logging prior to anything else
      InitializeConsoleLog();
      // Parse the command line options
      CommandLineParser parser = new CommandLineParser();
      // Console logging is already set up at this point, so messages raised while parsing can
      // reach the console.
      parser.Parse( pArgs );
      DBUtilityOptions options = parser.DBUtilityOptions;
      // Pre-validate certain options
        // Verbose logging
        if ( options.HasOption( DBUtilityOption.Verbose )) {
          // Runs before the log file appender exists, so this debug message only shows on the
          // console if the threshold has just been lowered.
          EnableVerboseLogging();
        }
        // Pause
        pauseOptionSpecified = options.HasOption( DBUtilityOption.Pause );
        // Log file
        if ( options.HasOption( DBUtilityOption.LogFile )) {
          InitializeLogging( options.GetOption( DBUtilityOption.LogFile ));
        }
        // Error file
        if ( options.HasOption( DBUtilityOption.ErrorFile )) {
          // Stored before the action and help checks so that WriteLastError can record errors
          // raised by those checks.
          errorFilename = options.GetOption( DBUtilityOption.ErrorFile );
          log.Debug( "DBUtility.Subprocess(): Error file: " + errorFilename );
        }
        // Action
        log.Debug( "DBUtility.Subprocess(): Current action option: " +
            options.GetOption( DBUtilityOption.Action ));
        // Stored so DisplayUsage can show the usage text for this action; an invalid action throws
        // here, before help is checked, and currentAction then keeps its default value.
        currentAction = options.GetDBUtilityAction();
        log.Debug( "DBUtility.Subprocess(): Resolved action: " + currentAction );
        // Help is a special case, it technically is not a required option, but we will bail if -h is specified
        helpOptionSpecified = options.HasOption( DBUtilityOption.Help );
        // An empty argument list or -h always ends in an InvalidCommandLineArguments exception, so
        // HandleException prints the usage and the exit status is not Success.
        if (( pArgs.Length == 0 ) || helpOptionSpecified ) {
          throw new DBUtilityException( DBUtilityErrorType.InvalidCommandLineArguments,
              DBUtilityStrings.NoArgumentsErrorMessage );
        }
        // Check Action option
        CheckRequiredOption( options, DBUtilityOption.Action );

      // Invoke the requested action
      HandleAction( options );
    } // Subprocess()

    /**
     * Handle the appropriate action.
     * 
     * <param name="pOptions">The command line options</param>
     */
    private static void HandleAction( DBUtilityOptions pOptions ) {
      log.Debug( "DBUtility.HandleAction(): Handling action: " + pOptions.GetDBUtilityAction());
      switch ( pOptions.GetDBUtilityAction()) {
        // Each handler resolves the database type itself, so a missing or unknown type fails
        // inside the handler and not here.
        case DBUtilityAction.CheckVersion: {
          HandleActionCheckVersion( pOptions );
          break;
        } // #CheckVersion
        case DBUtilityAction.UpgradeSchema: {
          HandleActionUpgradeSchema( pOptions );
          break;
        } // #UpgradeSchema
        case DBUtilityAction.CreateScript: {
          HandleActionCreateScript( pOptions );
          break;
        } // #CreateScript
        case DBUtilityAction.UpgradeScript: {
          HandleActionUpgradeScript( pOptions );
          break;
        } // #UpgradeScript
        case DBUtilityAction.UpgradePreview: {
          HandleActionUpgradePreview( pOptions );
          break;
        }
        // Unhandled Action
        case DBUtilityAction.None: {
          // This should have been caught already
            throw new DBUtilityException( DBUtilityErrorType.InvalidCommandLineArguments,
                String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.MissingRequiredOptionErrorMessage,
                  DBUtilityOption.Action.GetCommandLineArgument()));
        } // #None
        // Unhandled Action
        default: {
          // Reached only if DBUtilityAction has a value that this switch does not handle.
          throw new DBUtilityException( DBUtilityErrorType.GeneralError,
              "Unhandled Action: " + pOptions.GetDBUtilityAction());
        } // #Default
      } // switch
    } // HandleAction()

    /**
     * Handles the <c>CheckVersion</c> action.
     * 
     * <param name="pOptions">The command line options</param>
     */
    private static void HandleActionCheckVersion( DBUtilityOptions pOptions ) {
      log.Info( DBUtilityStrings.CheckingVersionMessage );
      IDatabaseHandler databaseHandler = ResolveDatabaseHandler( pOptions );
      databaseHandler.InitializeProperties( pOptions );
      DatabaseManager dbManager = DatabaseManager.NewInstance( databaseHandler, pOptions );
      // The result of IsDatabaseValid is not used; the state it leaves in DatabaseState is what
      // gets recorded, and this action never throws on an older or newer version.
      dbManager.IsDatabaseValid();
      RecordDatabaseState( pOptions, dbManager.DatabaseState, false );
    } // HandleActionCheckVersion()

    /**
     * Handles the <c>UpgradeSchema</c> action. Upgrades the schema of the target database.
     * <para>A deploy should already have been stopped and no further database connections
     * should be allowed during this process.</para>
     * 
     * <param name="pOptions">The command line options</param>
     */
    private static void HandleActionUpgradeSchema( DBUtilityOptions pOptions ) {
      log.Info( DBUtilityStrings.UpgradingSchemaMessage );
      IDatabaseHandler databaseHandler = ResolveDatabaseHandler( pOptions );
      databaseHandler.InitializeProperties( pOptions );
      DatabaseManager dbManager = DatabaseManager.NewInstance( databaseHandler, pOptions );
      dbManager.ConnectToDatabaseServer();
      try {
        // Throws for Error, Uninitialized and VersionNewer states, so only an older or current
        // database gets this far; the connection is closed in either case.
        ProcessDatabaseState( dbManager );
        // A current database is left unchanged, and the state after the upgrade is the one recorded
        // below.
        if ( DatabaseState.VersionOlder.Equals( dbManager.DatabaseState )) {
          dbManager.UpgradeDatabase();
        }
      }
      finally {
        dbManager.DisconnectFromDatabaseServer();
      }
      // Records the third value as false because this action does not check prerequisites.
      RecordDatabaseState( pOptions, dbManager.DatabaseState, false );
    } // HandleActionUpgradeSchema()

    /**
     * Handles the <c>CreateScript</c> action. This action does not require a connection to a database,
     * and simply generates the sql files that are
     * necessary to create the database objects for the requested database back-end.  The resulting
     * files will reside in the <c>ScriptsDirectory</c> (by default <c>scripts</c>)
     * <para>If the script directory option is not explicitly configured, default to the directory that
     * matches the requested database back-end in the current directory.  Specifically, if type <c>SQLServer</c>
     * is requested, the default directory will be <c>scripts/sqlserver</c>.</para>
     * 
     * <param name="pOptions">The command line options</param>
     */
    private static void HandleActionCreateScript( DBUtilityOptions pOptions ) {
      log.Info( DBUtilityStrings.GenerateCreateScriptMessage );
      // Required options
      CheckRequiredOption( pOptions, DBUtilityOption.ScriptFile );
      // Requested files and directories
      string scriptFile = pOptions.GetOption( DBUtilityOption.ScriptFile );
      IDatabaseHandler databaseHandler = ResolveDatabaseHandler( pOptions );
      // Computed before the existence check, so a bad database type is reported before an existing
      // script file is.
      string scriptsDirectory = ScriptsDirectoryResolver.ResolveScriptsDirectory( pOptions, databaseHandler );
      // Bail if the file exists
      if ( File.Exists( scriptFile )) {
        throw new DBUtilityException( DBUtilityErrorType.GeneralError,
            String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.ScriptFileAlreadyExistsErrorMessage,
            scriptFile ));
      }
      // Generate the script file
      String[] files = {
          "create_1_tables.sql",
          "create_2_primary_keys.sql",
          "create_3_foreign_keys.sql",
          "create_4_indexes.sql",
          "create_5_sprocs.sql",
          "create_6_views.sql"
      };
      try {
        using ( ScriptCreationExecutor executor = new ScriptCreationExecutor( scriptFile, databaseHandler)) {
          foreach ( string file in files ) {
            // Plain concatenation, so the resolved scripts directory must already end with a path
            // separator.
            executor.ExecuteSQLFile( scriptsDirectory + file );
          }
        }
      } catch ( System.Exception ) {
        // Cleanup
        if ( File.Exists( scriptFile )) {
          File.Delete( scriptFile );
        }
        throw;
      }
    } // HandleActionCreateScript()

    /**
     * Process the database state.  Throws an exception if the state is not workable.
     * 
     * <param name="pDatabaseManager">The database manager</param>
     */
    private static void ProcessDatabaseState( DatabaseManager pDatabaseManager ) {
      string statusMessage;
      // Error, Uninitialized and VersionNewer are refused; VersionOlder only warns and
      // VersionCurrent only logs, and the caller decides what to do for those two.
      switch ( pDatabaseManager.DatabaseState ) {
        // Database state is corrupted, cannot proceed
        case DatabaseState.Error: {
          throw new DBUtilityException( DBUtilityErrorType.DatabaseInErrorState,
              DBUtilityStrings.InErrorStateMessage );
        } // #Error
        // Database state is uninitialized, cannot proceed
        case DatabaseState.Uninitialized: {
          throw new DBUtilityException( DBUtilityErrorType.DatabaseInErrorState,
              DBUtilityStrings.InUninitializedStateMessage );
        } // #Uninitialized
        // Database state is older, can proceed
        case DatabaseState.VersionOlder: {
          statusMessage = String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.InOlderStateMessage,
              pDatabaseManager.CurrentVersion, pDatabaseManager.RequiredVersion );
          log.Warn( statusMessage );
          break;
        } // #VersionOlder
        // Database state is current, can proceed
        case DatabaseState.VersionCurrent: {
          statusMessage = String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.InCurrentStateMessage,
              pDatabaseManager.CurrentVersion );
          log.Info( statusMessage );
          break;
        } // #VersionCurrent
        // Database state is newer, cannot proceed
        case DatabaseState.VersionNewer: {
          throw new DBUtilityException( DBUtilityErrorType.DatabaseInErrorState,
              String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.InNewerStateMessage,
              pDatabaseManager.CurrentVersion, pDatabaseManager.RequiredVersion ));
        } // #VersionNewer
        // Unhandled DatabaseState
        default: {
          throw new DBUtilityException( DBUtilityErrorType.GeneralError,
              "Unhandled DatabaseState: " + pDatabaseManager.DatabaseState );
        } // #Default
      } // switch
    } // ProcessDatabaseState()

    /**
     * Handles the <c>UpgradeScript</c> action. This action generates a script to
     * upgrade the schema of the target database.
     * 
     * <param name="pOptions">The command line options</param>
     */
    private static void HandleActionUpgradeScript( DBUtilityOptions pOptions ) {
      log.Info( DBUtilityStrings.GenerateUpgradeScriptMessage );
      // Required options
      CheckRequiredOption( pOptions, DBUtilityOption.ScriptFile );
      // Requested files and directories
      string scriptFile = pOptions.GetOption( DBUtilityOption.ScriptFile );
      // Bail if the file exists
      if ( File.Exists( scriptFile )) {
        throw new DBUtilityException( DBUtilityErrorType.GeneralError,
            String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.ScriptFileAlreadyExistsErrorMessage,
            scriptFile ));
      }
      // Initialize the script log
      ScriptLog.Initialize( scriptFile );
      // Generate the upgrade script
      IDatabaseHandler databaseHandler = ResolveDatabaseHandler( pOptions );
      databaseHandler.InitializeProperties( pOptions );
      DatabaseManager dbManager = DatabaseManager.NewInstance( databaseHandler, pOptions );
      dbManager.ConnectToDatabaseServer();
      try {
        ProcessDatabaseState( dbManager );
        if ( DatabaseState.VersionOlder.Equals( dbManager.DatabaseState )) {
          dbManager.GenerateUpgradeScript( ScriptLog.Log );
        }
      }
      finally {
        dbManager.DisconnectFromDatabaseServer();
      }
      RecordDatabaseState( pOptions, dbManager.DatabaseState, false );
    } // HandleActionUpgradeScript()

    /**
     * Handles the <c>UpgradePreview</c> action. This action generates a script to
     * upgrade the schema of the target database and also errors if any prerequisites
     * are not met.
     * 
     * <param name="pOptions">The command line options</param>
     */
    private static void HandleActionUpgradePreview( DBUtilityOptions pOptions ) {
      log.Info( DBUtilityStrings.UpgradePreviewMessage );
      // Required options
      CheckRequiredOption( pOptions, DBUtilityOption.ScriptFile );
      // Requested files and directories
      string scriptFile = pOptions.GetOption( DBUtilityOption.ScriptFile );
      // Bail if the file exists
      if ( File.Exists( scriptFile )) {
        throw new DBUtilityException( DBUtilityErrorType.GeneralError,
            String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.ScriptFileAlreadyExistsErrorMessage,
            scriptFile ));
      }
      // Initialize the script log
      ScriptLog.Initialize( scriptFile );
      // Generate the upgrade script
      IDatabaseHandler databaseHandler = ResolveDatabaseHandler( pOptions );
      databaseHandler.InitializeProperties( pOptions );
      DatabaseManager dbManager = DatabaseManager.NewInstance( databaseHandler, pOptions );
      dbManager.ConnectToDatabaseServer();
      // The result is recorded as HasPrerequisitesFailure, so per the parameter, true means at
      // least one prerequisite failed.
      bool previewResult;
      try {
        previewResult = dbManager.PreviewDatabaseUpgrade();
      }
      finally {
        dbManager.DisconnectFromDatabaseServer();
      }
      RecordDatabaseState( pOptions, dbManager.DatabaseState, previewResult );
    } // HandleActionUpgradePreview()


    /**
     * Records the database state in the result file if option was specified.
     * 
     * <param name="pOptions">The command line options</param>
     * <param name="pDatabaseState">The database State</param>
     * <param name="pHasPrerequisitesFailure">true if there were any prerequisites failures encountered with the database state</param>
     */
    private static void RecordDatabaseState( DBUtilityOptions pOptions, DatabaseState pDatabaseState,
        bool pHasPrerequisitesFailure ) {
      // Without the result file option nothing is written and any old result file stays as it is.
      if ( !pOptions.HasOption( DBUtilityOption.ResultFile ) ) {
        log.Debug( "DBUtility.RecordDatabaseState(): No result file specified on command line, "
            + "database state will not be recorded." );
        return;
      }
      string filename = pOptions.GetOption( DBUtilityOption.ResultFile );
      // Remove existing result file
      if ( File.Exists( filename ) ) {
        log.Debug( "DBUtility.RecordDatabaseState(): Deleting existing result file: " + filename );
        // An old result file is removed first, so a reader never sees a stale state mixed with the
        // new one.
        File.Delete( filename );
      }
      JavaProperties props = new JavaProperties();
      // Stored as the enum's integer value in invariant culture, so readers must map numbers and
      // not names, and reordering DatabaseState changes the file's meaning.
      props.SetProperty( "DatabaseState", ( ( int ) pDatabaseState ).ToString( CultureInfo.InvariantCulture ));
      // bool.ToString gives "True" or "False", capitalised.
      props.SetProperty( "HasPrerequisitesFailure", pHasPrerequisitesFailure.ToString() );
      using ( FileStream fileStream = new FileStream( filename, FileMode.Create )) {
        props.Store( fileStream, null );
      }
      log.Debug( "DBUtility.RecordDatabaseState(): Recorded database state to result file: " + filename );
    } // RecordDatabaseState()


    /**
     * Ensures that the specified required option exists, and throws an exception otherwise.
     * 
     * <param name="pOptions">The current command line options</param>
     * <param name="pOption">The required option to check</param>
     */
    private static void CheckRequiredOption( DBUtilityOptions pOptions, DBUtilityOption pOption ) {
      // Only presence is checked, so an option given with an empty value, as in "-scriptFile=",
      // passes.
      if ( !pOptions.HasOption( pOption ) ) {
        throw new DBUtilityException( DBUtilityErrorType.InvalidCommandLineArguments,
            String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.MissingRequiredOptionErrorMessage,
            pOption.GetCommandLineArgument()));
      }
    } // CheckRequiredOption()

    /**
     * Resolve the database type option on the command line and return the enum value.
     *
     * <param name="pOptions">The command line options</param>
     * <returns>the database type enum value</returns>
     */
    private static DatabaseType ResolveDatabaseType( DBUtilityOptions pOptions ) {
      CheckRequiredOption( pOptions, DBUtilityOption.DatabaseType );
      DatabaseType resolvedType = DatabaseType.None;
      string type = pOptions.GetOption( DBUtilityOption.DatabaseType );
      try {
        // We are case-insensitive
        resolvedType = ( DatabaseType )Enum.Parse( typeof( DatabaseType ), type, true );
      } catch ( System.Exception e ) {
        throw new DBUtilityException( DBUtilityErrorType.InvalidCommandLineArguments,
            String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.InvalidTypeErrorMessage,
                type, DBUtilityOption.DatabaseType.GetCommandLineArgument()), e );
      }
      log.Debug( "DBUtility.ResolveDatabaseType(): Resolved database type: " + resolvedType );
      return resolvedType;
    } // ResolveDatabaseType()

    /**
     * Resolve the database type and return the appropriate schema/sequence manager.
     *
     * <param name="pOptions">The command line options</param>
     * <returns><see cref="IDatabaseHandler"/>the database type manager</returns>
     */
    private static IDatabaseHandler ResolveDatabaseHandler( DBUtilityOptions pOptions ) {
      DatabaseType type = ResolveDatabaseType( pOptions );
      // No null check is made on the result; every caller uses the handler straight away.
      return DatabaseHandlerFactory.GetDatabaseHandler( type );
    } // ResolveDatabaseHandler()

    /**
     * Handle a DBUtilityException by printing the exception messages to the console, and
     * including the usage if the exception type was an InvalidCommandLineArguments.
     *
     * <param name="pException">The exception to handle</param>
     */
    private void HandleException( DBUtilityException pException ) {
      // Exception submessage
      string message = pException.Message;
      string submessage = null;
      if ( pException.InnerException != null ) {
        submessage = pException.InnerException.Message;
      }
      // Stays just the message when there is no inner exception; otherwise it is formatted with
      // the inner exception's message, one level deep only.
      string subexceptionMessage = message;
      if ( submessage != null ) {
        subexceptionMessage = String.Format( CultureInfo.CurrentCulture,
            DBUtilityStrings.ExceptionSubmessageLogFormat, message, submessage );
      }
      // Log exception at debug level since we are letting the user
      // know at the console
      log.Debug( subexceptionMessage, pException );
      // Invalid command line arguments
      if ( DBUtilityErrorType.InvalidCommandLineArguments.Equals( pException.ErrorType ) ) {
        // Bail if -h, help, only give usage
        if ( !helpOptionSpecified ) {
          // Exception message
          Console.WriteLine();
          log.Error( subexceptionMessage );
          WriteLastError( subexceptionMessage );
        }
        // Usage
        Console.WriteLine();
        DisplayUsage();
        Console.WriteLine();
      }
      // All other exceptions
      else {
        Console.WriteLine();
        log.Error( subexceptionMessage );
        WriteLastError( subexceptionMessage );
      }
    } // HandleException

    /**
     * Write the last encountered error to the error file.
     *
     * <param name="pError">The error to write</param>
     */
    private void WriteLastError( string pError ) {
      // No file configured - skip
      if ( errorFilename == null ) {
        log.Debug( "DBUtility.WriteLastError(): Error file is not set, skipping error file write." );
        return;
      }
      // Cleanup existing file
      FileInfo file = new FileInfo( errorFilename );
      // If the old error file cannot be deleted the new error is dropped, so the file can never
      // hold an error from an earlier run.
      if ( file.Exists ) {
        log.Debug( "DBUtility.WriteLastError(): Removing existing error file \"" + file.FullName + "\"" );
        try {
          file.Delete();
        }
        catch ( System.Exception e ) {
          log.Error( "Failed to delete existing error file \"" + file.FullName + "\"", e );
          return;
        }
      }
      // Write the error
      try {
        using ( StreamWriter errorFile = new StreamWriter( errorFilename )) {
          errorFile.WriteLine( pError );
        } // using errorFile
      }
      catch ( System.Exception e ) {
        log.Error( "Failed to write error \"" + pError + "\" to error file \"" + file.FullName + "\"", e );
      }
    } // WriteLastError()

    /**
     * Display the utility usage from the appropriate resources file.
     */
    private void DisplayUsage() {
      Assembly assembly = Assembly.GetExecutingAssembly();
      // Use the appropriate resource file based on current action
      ResourceManager resourceManager = new ResourceManager( "DBUtility.Resources.DBUtilityStrings", assembly );
      // Resource keys follow the action name, such as Usage_None or Usage_CheckVersion, so adding
      // an action needs a matching usage string.
      String usageResourceKey = String.Format( CultureInfo.InvariantCulture, "Usage_{0}", currentAction.ToString());
      String usage = resourceManager.GetString( usageResourceKey );
      if ( usage == null ) {
        log.Error( "Failed to locate usage resource for key: " + usageResourceKey );
        return;
      }
      Version version = assembly.GetName().Version;
      string assemblyName = Path.GetFileName( assembly.Location );
      // The usage string takes the executable file name as {0} and the assembly version as {1}.
      Console.Write( String.Format( CultureInfo.CurrentCulture, usage, assemblyName, version.ToString()));
    } // DisplayUsage()

    /**
     * Pause the current thread and wait for a keypress.
     */
    private static void Pause() {
      Console.WriteLine( DBUtilityStrings.ConsolePausePrompt );
      // Passing true hides the pressed key. This throws if standard input is redirected, as in
      // unattended runs.
      Console.ReadKey( true );
    } // Pause()

    /**
     * Enables verbose logging to the console.
     */
    private void EnableVerboseLogging() {
      log.Debug( "Enabling verbose logging." );
      // Must call InitializeConsoleLog first
      if ( consoleAppender == null ) {
        log.Error( "EnableVerboseLogging: Called before console appender initialized." );
        return;
      }
      Hierarchy hierarchy = ( Hierarchy )LogManager.GetRepository();
      // Lowers only the console appender's threshold; the root level is already ALL.
      consoleAppender.Threshold = hierarchy.LevelMap["ALL"];
    } // EnableVerboseLogging()

    /** 
     * Initialize the console logger.
     */
    private void InitializeConsoleLog() {
      // The guard lets this run once per instance; a second call would add a second console
      // appender and print every message twice.
      if ( consoleLoggingInitialized ) {
        log.Debug( "DBUtility.InitializeConsoleLog(): Console logging is already initialized..." );
        return;
      }
      consoleLoggingInitialized = true;
      Hierarchy hierarchy = ( Hierarchy )LogManager.GetRepository();
      Logger root = hierarchy.Root;
      // The root accepts every level, and each appender's threshold does the filtering, so the
      // file gets debug output while the console stays at INFO.
      root.Level = hierarchy.LevelMap["ALL"];
      // Console appender
      consoleAppender = new ConsoleAppender();
      consoleAppender.Layout = new PatternLayout( CONSOLE_LAYOUT_PATTERN );
      consoleAppender.Threshold = hierarchy.LevelMap["INFO"];
      root.AddAppender( consoleAppender );
      hierarchy.Configured = true;
    } // InitializeConsoleLog()

    /**
     * Initialize the log file logger.  This may be called multiple times, but will
     * only initialize once.
     * 
     * <param name="pLogFile">the file to log to</param>
     */
    private void InitializeLogging( string pLogFile ) {
      if ( pLogFile == null ) {
        log.Error( "pLogFile == null" );
        return;
      }
      // May be called multiple times, only initialize once
      if ( fileLoggingInitialized ) {
        log.Debug( "File logging has already been initialized..." );
        return;
      }
      // Set before the appender is built, so if ActivateOptions throws, a later call will not try
      // again.
      fileLoggingInitialized = true;
      Hierarchy hierarchy = ( Hierarchy )LogManager.GetRepository();
      Logger root = hierarchy.Root;
      // Log file appender
      RollingFileAppender fileAppender = new RollingFileAppender();
      fileAppender.Name = APPENDER_NAME;
      fileAppender.Layout = new PatternLayout( FILE_LAYOUT_PATTERN );
      fileAppender.Threshold = hierarchy.LevelMap["ALL"];
      // Appends across runs; rolling at 10MB keeps up to 10 backups, so at most about 110MB is
      // kept.
      fileAppender.AppendToFile = true;
      fileAppender.File = pLogFile;
      fileAppender.MaxSizeRollBackups = DEFAULT_MAX_BACKUP_INDEX;
      fileAppender.MaximumFileSize = DEFAULT_MAX_FILE_SIZE;
      // log4net appenders configured in code must be activated before use, otherwise the file is
      // not opened.
      fileAppender.ActivateOptions();
      root.AddAppender( fileAppender );
    } // InitializeLogging()
  } // Class DBUtility
} // Namespace
