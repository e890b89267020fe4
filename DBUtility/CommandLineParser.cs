/*
 * Turns the DBUtility command line into a filled-in DBUtilityOptions object using NDesk.Options.
 * The constructor only builds a table that pairs each DBUtilityOption's command-line prototype
 * with a callback. Parse then feeds the arguments through that table, and each callback writes its
 * value into the one shared options instance. Arguments the table does not recognise are handed to
 * options.Initialize afterwards. The DBUtilityOptions property exposes the filled-in instance, so
 * it should be read after Parse.
 */
using System;
using System.Globalization;
using DBUtility.Exception;
using log4net;
using NDesk.Options;

namespace DBUtility
{
   /// <summary>
   /// This class contains the methods for parsing the DBUtility command line arguments.
   /// </summary>
   internal class CommandLineParser 
   {
      /// <summary>
      /// Nothing is parsed here. The lambdas only capture this, and they read the options field
      /// when they run. The field initializer creates that instance before the constructor body, so
      /// every callback writes into the same object the property later returns.
      /// </summary>
      public CommandLineParser()
      {
         // Collection initializer for the NDesk OptionSet. Each entry pairs the prototype string
         // returned by GetCommandLineOption with an Action<string>, and the OptionSet calls that
         // action with the value it extracted each time the option appears.
         optSet = new OptionSet
                  {
                     {
                        DBUtilityOption.LogFile.GetCommandLineOption(),
                        v =>
                        { 
                           // The value goes to SetOption unchanged. Unlike Action, a repeated
                           // occurrence of this or any other plain option is not rejected here, so
                           // the result of repeating it is left to SetOption.
                           options.SetOption(DBUtilityOption.LogFile, v);
                        }
                     },
                     {
                        DBUtilityOption.Action.GetCommandLineOption(), 
                        v => 
                        { 
                           // Action is routed through HandleActionOption instead of calling
                           // SetOption directly, so a second action argument on the same command
                           // line raises an error.
                           HandleActionOption(v);
                        }
                     },
                     {
                        DBUtilityOption.ScriptDir.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.ScriptDir, v);
                        }
                     },
                     {
                        DBUtilityOption.ServerName.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.ServerName, v);
                        }
                     },
                     {
                        DBUtilityOption.Port.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.Port, v);
                        }
                     },
                     {
                        DBUtilityOption.InstanceName.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.InstanceName, v);
                        }
                     },
                     {
                        DBUtilityOption.DatabaseName.GetCommandLineOption(),
                        v =>
                        {
                           options.SetOption(DBUtilityOption.DatabaseName, v);
                        }
                     },
                     {
                        DBUtilityOption.UserName.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.UserName, v);
                        }
                     },
                     {
                        DBUtilityOption.Password.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.Password, v);
                        }
                     },
                     {
                        DBUtilityOption.AuthenticationType.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.AuthenticationType, v);
                        }
                     },
                     {
                        DBUtilityOption.DatabaseType.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.DatabaseType, v);
                        }
                     },
                     {
                        DBUtilityOption.ApplicationName.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.ApplicationName, v);
                        }
                     },
                     {
                        DBUtilityOption.ConnectionTimeout.GetCommandLineOption(),
                        v =>
                        { 
                           options.SetOption(DBUtilityOption.ConnectionTimeout, v);
                        }
                     },
                     {
                        DBUtilityOption.ScriptFile.GetCommandLineOption(),
                        v => 
                        { 
                           options.SetOption(DBUtilityOption.ScriptFile, v);
                        }
                     },
                     {
                        DBUtilityOption.ErrorFile.GetCommandLineOption(),
                        v => 
                        { 
                           options.SetOption(DBUtilityOption.ErrorFile, v);
                        }
                     },
                     {
                        DBUtilityOption.OptionsFile.GetCommandLineOption(),
                        v => 
                        { 
                           options.SetOption(DBUtilityOption.OptionsFile, v);
                        }
                     },
                     {
                        DBUtilityOption.ResultFile.GetCommandLineOption(),
                        v => 
                        { 
                           options.SetOption(DBUtilityOption.ResultFile, v);
                        }
                     },
                     {
                        DBUtilityOption.InstallerDir.GetCommandLineOption(),
                        v => 
                        { 
                           options.SetOption(DBUtilityOption.InstallerDir, v);
                        }
                     },
                     {
                        DBUtilityOption.InstallationDir.GetCommandLineOption(),
                        v => 
                        { 
                           options.SetOption(DBUtilityOption.InstallationDir, v);
                        }
                     },
                     {
                        DBUtilityOption.AppDataDir.GetCommandLineOption(),
                        v => 
                        { 
                           options.SetOption(DBUtilityOption.AppDataDir, v);
                        }
                     },
                     {
                        DBUtilityOption.BackupDir.GetCommandLineOption(),
                        v => 
                        { 
                           options.SetOption(DBUtilityOption.BackupDir, v);
                        }
                     },                     
                     {
                        DBUtilityOption.ConnectionString.GetCommandLineOption(),
                        v =>
                        {
                           options.SetOption(DBUtilityOption.ConnectionString, v);
                        }
                     },
                     {
                        DBUtilityOption.Pause.GetCommandLineOption(),
                        v =>
                        {
                           // Flag-style options ignore v and always store the string produced by
                           // true.ToString(), which is "True". Code that reads Pause, Verbose or
                           // Help therefore gets a string, not a bool.
                           options.SetOption(DBUtilityOption.Pause, true.ToString());
                        }
                     },
                     {
                        DBUtilityOption.Verbose.GetCommandLineOption(),
                        v =>
                        {
                           options.SetOption(DBUtilityOption.Verbose, true.ToString());
                        }
                     },
                     {
                        DBUtilityOption.Help.GetCommandLineOption(),
                        v =>
                        {
                           options.SetOption(DBUtilityOption.Help, true.ToString());
                        }
                     },
                  };
      }

      #region Public Methods

      /// <summary>
      /// Returns the same instance the parse callbacks write into. Before Parse runs, it holds only
      /// what a freshly constructed DBUtilityOptions contains.
      /// </summary>
      public DBUtilityOptions DBUtilityOptions
      {
         get
         {
            return options;
         }
      }

      /// <summary>
      /// This method is used to parse the DBUtility command line arguments.
      /// </summary>
      /// <param name="args">the command line arguments</param>
      public void Parse(string[] args)
      {
         log.Debug("CommandLineParser.Parse(): Parsing arguments...");

         try
         {
            // optSet.Parse invokes the matching callbacks in argument order and returns the
            // arguments it did not consume. Those arguments then go to options.Initialize, so
            // Initialize runs only after every recognised option has already been stored.
            var remainingArgs = optSet.Parse(args);
            options.Initialize(remainingArgs);
         }
         catch (OptionException oe)
         {
            // Only OptionException, the NDesk parse error, is translated here. It becomes an
            // InvalidCommandLineArguments DBUtilityException that embeds oe.Message and keeps oe
            // as the inner exception. This try block catches no other exception type.
            throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments, 
               String.Format(CultureInfo.CurrentCulture, Resources.DBUtilityStrings.CommandLineParseErrorMessage, oe.Message), oe);
         }
      }

      #endregion

      #region Private Methods

      /// <summary>
      /// Enforces that the action may be given at most once. GetDBUtilityAction is expected to
      /// report None until the first action is stored. On the first occurrence the check passes and
      /// the value is saved; on a second occurrence the action is no longer None, so the method
      /// throws before overwriting it.
      /// </summary>
      private void HandleActionOption(string pArgument)
      {
         if (options.GetDBUtilityAction() != DBUtilityAction.None)
         {
            throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments, Resources.DBUtilityStrings.DuplicateActionErrorMessage);
         }

         options.SetOption(DBUtilityOption.Action, pArgument);
      }
      #endregion

      #region Private Member Variables

      /// <summary>
      /// Diagnostic logger for this class, shared by all instances.
      /// </summary>
      private static readonly ILog log = LogManager.GetLogger(typeof(CommandLineParser));

      /// <summary>
      /// Built once in the constructor and reused by Parse; its callbacks are bound to this
      /// parser's options field.
      /// </summary>
      private OptionSet optSet;
      /// <summary>
      /// The single options object that every callback writes to and that the DBUtilityOptions
      /// property returns.
      /// </summary>
      private DBUtilityOptions options = new DBUtilityOptions();

      #endregion
   }
}
