using System;
using System.Globalization;
using System.IO;
using DBUtility.DatabaseHandler;
using DBUtility.Exception;
using log4net;
using Microsoft.Win32;

namespace DBUtility
{
   /// <summary>
   /// This class contains methods for resolving the location of the database create/upgrade scripts directory.
   /// </summary>
   public static class ScriptsDirectoryResolver
   {
      #region Private Member Variables

      private const string EFT_APP_DATA_PATH = @"SOFTWARE\CaldaVel Inc.\EFT Server 4.0\Config";
      private const string EFT_APP_DATA_KEY = "AppDataPath";

      private static readonly ILog log = LogManager.GetLogger(typeof(ScriptsDirectoryResolver));

      #endregion

      /// <summary>
      /// Resolves the database scripts directory.
      /// </summary>
      /// <param name="pOptions">the DBUtility options</param>
      /// <param name="pDatabaseHandler">the database handler</param>
      /// <returns>the database scripts directory</returns>
      public static string ResolveScriptsDirectory(DBUtilityOptions pOptions, IDatabaseHandler pDatabaseHandler)
      {
         if (pOptions == null)
         {
            throw new ArgumentNullException("pOptions");
         }

         // first, check to see if a scripts directory was specified as a command line argument
         var baseDirectory = pOptions.GetOption(DBUtilityOption.ScriptDir);
         // A null option still goes through CheckDirectory, which then checks the bare scripts
         // subdirectory relative to the current working directory; only if that fails does the
         // registry path get tried.
         var checkDir = CheckDirectory(baseDirectory, pDatabaseHandler);
         // A hit here wins over the registry, so an explicit or working-directory location always
         // takes precedence.
         if (checkDir != null)
         {
            return checkDir;
         }

         // check to see if the scripts directory was specified was (in)correctly set as a command line argument
         if (baseDirectory != null)
         {
            // An option that was given but does not lead to an existing scripts folder is reported
            // as a bad argument rather than silently falling back to the registry.
            throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments, 
               String.Format(CultureInfo.CurrentCulture, Resources.DBUtilityStrings.InvalidScriptsDirErrorMessage, DBUtilityOption.ScriptDir.GetCommandLineArgument()));
         }

         // we get here, then we could not resolve the scripts directory from the command line
         // so, check to see if we can we resolve the scripts directory based on our application data directory
         log.Debug("ScriptsDirectory.CheckDirectory(): " + 
                   "Attempting to locate the EFT application data path by reading the registry key:  " +
                   @"SOFTWARE\CaldaVel Inc.\EFT Server 4.0\Config:AppDataPath");

         // open the EFT configuration key
         var eftConfigKey = Registry.LocalMachine.OpenSubKey(EFT_APP_DATA_PATH);
         // OpenSubKey returns null when the key is absent; this is the only registry failure
         // reported outside the try block.
         if (eftConfigKey == null)
         {
            log.Debug("ScriptsDirectory.CheckDirectory(): " +
                      @"Failed to locate registry subkey: SOFTWARE\CaldaVel Inc.\EFT Server 4.0\Config");

            throw new DBUtilityException(DBUtilityErrorType.GeneralError, 
               String.Format(CultureInfo.CurrentCulture, Resources.DBUtilityStrings.UnableToResolveScriptsDirErrorMessage, DBUtilityOption.ScriptDir.GetCommandLineArgument()));
         }

         // read the EFT application data path from the registry
         try
         {
            // The cast throws if the value is not a string; a missing value yields null, which
            // CheckDirectory treats like an absent option and checks the subdirectory relative to
            // the working directory.
            var applicationDataDirectory = (string)eftConfigKey.GetValue(EFT_APP_DATA_KEY);
            checkDir = CheckDirectory(applicationDataDirectory, pDatabaseHandler);
            if (checkDir != null)
            {
               return checkDir;
            }

            log.Debug("ScriptsDirectory.CheckDirectory(): " +
                          @"Failed to read the registry key: SOFTWARE\CaldaVel Inc.\EFT Server 4.0\Config:AppDataPath");

            // This exception is raised inside the try, so it is caught below and rethrown with the
            // same message; the only visible difference is the extra debug log line.
            throw new DBUtilityException(DBUtilityErrorType.GeneralError, 
               String.Format(CultureInfo.CurrentCulture, Resources.DBUtilityStrings.UnableToResolveScriptsDirErrorMessage, DBUtilityOption.ScriptDir.GetCommandLineArgument()));
         }
         catch (System.Exception ex)
         {
            log.Debug("ScriptsDirectory.CheckDirectory(): " +
                      @"Encountered exception while reading the registry key: SOFTWARE\CaldaVel Inc.\EFT Server 4.0\Config:AppDataPath", ex);

            throw new DBUtilityException(DBUtilityErrorType.GeneralError, 
               String.Format(CultureInfo.CurrentCulture, Resources.DBUtilityStrings.UnableToResolveScriptsDirErrorMessage, DBUtilityOption.ScriptDir.GetCommandLineArgument()));
         }
         finally
         {
            eftConfigKey.Close();
         }
      }

      /// <summary>
      /// Returns the full scripts path with a trailing backslash when it exists, or null otherwise,
      /// so callers can try the next source.
      /// </summary>
      private static string CheckDirectory(string pBaseDirectory, IDatabaseHandler pDatabaseHandler)
      {
         log.Debug("ScriptsDirectory.CheckDirectory(): " +
                   "Checking base directory: " + pBaseDirectory);

         // With no base directory the path is relative, for example "Sub\" for a subdirectory
         // named "Sub".
         var scriptsDirectory = pDatabaseHandler.ScriptsSubdirectory + "\\";
         if (pBaseDirectory != null)
         {
            pBaseDirectory = pBaseDirectory.Trim();
            // An empty or whitespace-only base stays empty, so the result is again the relative
            // subdirectory; otherwise a backslash is added only when missing, giving
            // "C:\Data\Sub\" from "C:\Data" or "C:\Data\".
            if (pBaseDirectory.Length > 0 && 
                !pBaseDirectory.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
            {
               pBaseDirectory += "\\";
            }
            scriptsDirectory = pBaseDirectory + pDatabaseHandler.ScriptsSubdirectory + "\\";
         }

         log.Debug("ScriptsDirectory.CheckDirectory(): " +
                   "Checking scripts directory: " + scriptsDirectory);
         if (Directory.Exists(scriptsDirectory))
         {
            log.InfoFormat(Resources.DBUtilityStrings.UsingScriptsDirectoryMessage, scriptsDirectory);
            return scriptsDirectory;
         }

         log.Debug("ScriptsDirectory.CheckDirectory(): " +
                   "Invalid scripts directory: " + scriptsDirectory);

         return null;
      }
   }
}
