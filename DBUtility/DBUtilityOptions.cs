using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using DBUtility.Exception;
using DBUtility.Resources;
using log4net;
using Kajabity.Tools.Java;

namespace DBUtility {
/**
 * Command line options that have been parsed and verified from the provided CommandLineParser.
 * Serves as the source of truth for the option values.
 * <para>An -optionsFile specified on the command line will be loaded into the options dictionary
 * first, and then individual options (such as -database and -port) will be loaded into the options
 * dictionary second.</para> 
 * This approach allows for individual options to override the options loaded from the -optionsFile.
 * <para>An option may be in the options dictionary but unset (equals empty string).  This means
 * that the option was specified on the command line with no value (e.g., -secure on the command line
 * will be mapped to _DBUtilityOptions["SECURE"] = "").  This enables flags to be specified on the command line,
 * as well as command line options to override (unset) options from an option file. 
 * </para>
 */
  public class DBUtilityOptions {

    private static readonly ILog log = LogManager.GetLogger(typeof(DBUtilityOptions));

    /** Default action if none is specified on the command line */
    private static readonly DBUtilityAction DEFAULT_DB_UTILITY_ACTION = DBUtilityAction.None;

    /** The option values, keyed by the uppercased option name */
    private Dictionary<string, string> options = new Dictionary<string, string>();

    /**
     * Default constructor
     */
    public DBUtilityOptions() {
    } // DBUtilityOptions()

    /**
     * Initialize the DBUtilityOptions by procesing the initial available options.
     * First, process the -optionsFile, if specified, adding or replacing any options
     * found to internal maps.
     * Then, process commandline options, and add them to the internal maps.
     *
     * <param name="pExtraOptions">all unparsed command line arguments</param>
     */
    public void Initialize( List<string> pExtraOptions ) {
      // Optional -optionsFile processing first
      ProcessOptionsFile();
      // Extra options
      ProcessExtraOptions( pExtraOptions );
      log.Debug( "DBUtilityOptions.Initialize(): Loaded Options: " + ToString());
    } // Initialize()

    /**
     * Retrieve the database action enumerated type from the current command line arguments.
     *
     * <returns>the enumerated database action
     * </returns>
     */
    public DBUtilityAction GetDBUtilityAction() {
      // An empty value, as in "-action=", is treated the same as a missing action.
      string action = GetOption( DBUtilityOption.Action );
      log.Debug( "DBUtilityOptions.DBUtilityAction(): _actionValue: " + action );
      // Optional, default to NONE
      if ( action == null || action.Length == 0 ) {
        return DEFAULT_DB_UTILITY_ACTION;
      }
      // ArgumentExceptions from the ENUM parsing will be stackable on this Exception
      try {
        // Parsing ignores case, and numeric strings are also accepted as an action.
        return ( DBUtilityAction )Enum.Parse( typeof( DBUtilityAction ), action, true );
      } catch ( System.Exception e ) {
        throw new DBUtilityException( DBUtilityErrorType.InvalidCommandLineArguments,
            String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.InvalidActionErrorMessage,
            action, DBUtilityOption.Action.GetCommandLineArgument()), e );
      }
    } // DBUtilityAction()

    /**
     * Determine if the options has a particular option.
     * <para>An option may have been specified with no value (e.g., -execute), meaning
     * it is enabled but does not have a value.  This method will still return true.
     * This may be used to determine if an optional option was provided or not.</para>
     *
     * <param name="pOption">the option to check</param>
     * <returns>true if the option was specified as any value (including empty), false if it does not exist</returns>
     */
    public bool HasOption( DBUtilityOption pOption ) {
      // The same upper-cased key form as SetOption, so "-Action" and "-ACTION" refer to one
      // option.
      bool hasOption = options.ContainsKey(
          pOption.GetCommandLineArgumentWithoutEquals().ToUpper( CultureInfo.InvariantCulture ));
      log.Debug( "DBUtilityOptions.HasOption(): Has " + pOption + "=" + hasOption );
      return hasOption;
    } // HasOption()

    /**
     * Retrieve the value of an option.  May return an empty string if the option is
     * does not have a value (specified with no value, e.g. -execute), or null if the
     * option does not exist.
     * <para>If you are checking to see if any value was specified (e.g., enabled via -execute),
     * check the return for null (if it is not null, it was specified).</para>
     *
     * <param name="pOption">the option to retrieve</param>
     * <returns>the value of the option, which may be null if the option was not configured</returns>
     */
    public string GetOption( DBUtilityOption pOption ) {
      if ( HasOption( pOption )) {
        // The key is computed again and looked up twice; a present key returns its value, which
        // may be an empty string.
        return options[pOption.GetCommandLineArgumentWithoutEquals().ToUpper( CultureInfo.InvariantCulture )];
      } else {
        return null;
      }
    } // GetOption()

    /**
     * Set an option value.  May be an empty string.
     *
     * <param name="pOption">the option to set</param>
     * <param name="pValue">the value to use</param>
     */
    public void SetOption( DBUtilityOption pOption, string pValue ) {
      SetOption( pOption.GetCommandLineArgumentWithoutEquals(), pValue );
    } // SetOption()


    /**
     * Return the database options as simple key=value pairs, separated by commas.
     *
     * <returns>the database options as a simple string, format key=value,key=value,...
     * </returns>
     */
    public override string ToString() {
      StringBuilder optionString = new StringBuilder();
      // Dictionary order is not guaranteed, so this string is only for logging. Every value is
      // shown as is, including any password.
      foreach ( KeyValuePair<string, string> entry in options ) {
        if ( optionString.Length > 0 ) {
          optionString.Append( ", " );
        }
        optionString.Append( entry.Key );
        optionString.Append( "=" );
        optionString.Append( entry.Value );
      }
      return optionString.ToString();
    } // ToString()

    /**
     * Get an option value from the options file if one was specified.  If the file could not
     * be found or the file was invalid in some way, an exception is raised indicating such
     * problems.
     */
    private void ProcessOptionsFile() {
      // Not configured, skip
      if ( !HasOption( DBUtilityOption.OptionsFile )) {
        log.Debug( "DBUtilityOptions.ProcessOptionsFile(): Options file not specified on command line, " +
            "skipping processing of options from file." );
        return;
      }
      // Canonical path
      string filename = GetOption( DBUtilityOption.OptionsFile );
      // Relative paths resolve against the current working directory.
      FileInfo canonicalFile = new FileInfo( filename );
      // Check file existence
      if ( !canonicalFile.Exists ) {
        throw new DBUtilityException( DBUtilityErrorType.InvalidCommandLineArguments,
            String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.InvalidOptionErrorMessage,
            DBUtilityOption.OptionsFile.GetCommandLineArgument(),
            DBUtilityStrings.UnableToReadFileErrorMessage ));
      }
      log.Debug( "DBUtilityOptions.ProcessOptionsFile(): Loading options from file: " + filename );
      // Define the JavaProperties from the file location
      JavaProperties props = new JavaProperties();
      try {
        // A missing or unreadable file that gets past the existence check throws an IOException,
        // which is not caught here; only parse errors are turned into an invalid-arguments error.
        using ( FileStream fileStream = new FileStream( filename, FileMode.Open, FileAccess.Read )) {
          props.Load( fileStream );
        }
      }
      // Catch any character parsing exceptions from the #JavaProperties#Load() and throw accordingly
      catch ( ParseException e ) {
        throw new DBUtilityException( DBUtilityErrorType.InvalidCommandLineArguments,
            String.Format( CultureInfo.CurrentCulture, DBUtilityStrings.FailedToLoadPropertiesErrorMessage,
            filename, e.Message ), e );
      }
      // Iterate over the tokenized strings and load the options accordingly
      IDictionaryEnumerator enumerator = props.GetEnumerator();
      while ( enumerator.MoveNext()) {
        log.Debug( "DBUtilityOptions.ProcessOptionsFile(): Incorporating option from file: " +
            enumerator.Key + "=" + enumerator.Value );
        // Keys and values from the file are not checked against known options, so unknown keys are
        // stored as well.
        SetOption(( string )enumerator.Key, ( string )enumerator.Value );
      }
    } // ProcessOptionsFile()

    /**
     * Process the extra commandline options and load them accordingly into the
     * internal options.
     *
     * <param name="pExtraOptions">the list of extra options to process</param>
     */
    private void ProcessExtraOptions( List<string> pExtraOptions ) {
      int pos;
      string optionName, optionValue;
      foreach ( string arg in pExtraOptions ) {
        log.Debug( "DBUtilityOptions.ProcessExtraOptions(): Processing unrecognized argument: " + arg );
        // See if there is an '=' in the next argument (could be the first char)
        pos = arg.IndexOf( '=' );
        // Equals first char, skip this argument
        if ( pos == 0 ) {
          // An argument that begins with '=' has no name and is silently dropped.
          continue;
        }
        // No '=' at all, just assume it to be a flag option
        if ( pos < 0 ) {
          // Add it as a flag
          SetOption( arg, String.Empty );
          log.Debug( "DBUtilityOptions.ProcessExtraOptions(): Setting extra option: " + arg );
          continue;
        }
        // May or may not have a value,IndexOf('=') != -1
        optionName = arg.Substring( 0, pos );
        // Flag, no value.  IndexOf('=') = position of last character in string
        // IndexOf('=') != 0 checked above
        if ( pos == arg.Length - 1 ) {
          // Flag, no value
          SetOption( optionName, String.Empty );
          log.Debug( "DBUtilityOptions.ProcessExtraOptions(): Setting extra option: " + optionName );
        }
        // Otherwise just substring the entire value
        else {
          optionValue = arg.Substring( pos + 1 );
          SetOption( optionName, optionValue );
          log.Debug( "DBUtilityOptions.ProcessExtraOptions(): Setting extra option: " +
              optionName + " to " + optionValue );
        }
      } // foreach extra argument
    } // ProcessExtraOptions()

    /**
     * Set an option in the internal option map and convert to uppercase.
     *
     * <param name="pOption">the option to set</param>
     * <param name="pValue">the value to use</param>
     */
    private void SetOption( string pOption, string pValue ) {
      log.Debug( "DBUtilityOptions.SetOption(): Setting " + pOption + "=" + pValue );
      // The indexer adds or replaces, so a repeated option keeps its last value and never throws.
      options[pOption.ToUpper( CultureInfo.InvariantCulture )] = pValue;
    } // SetOption()

  } // Class DBUtilityOptions
} // Namespace
