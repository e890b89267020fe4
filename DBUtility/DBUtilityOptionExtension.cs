namespace DBUtility
{
  using System;
  using System.Reflection;
  using System.Resources;

  using global::DBUtility.Resources;

  using log4net;

  /// <summary>
  /// Provides access to DBUtility.DBUtilityOptions specific strings
  /// </summary>
  public static class DBUtilityOptionExtension
  {
    #region Fields

    /// <summary>log4net logger</summary>
    private static readonly ILog log = LogManager.GetLogger(typeof(DBUtilityOptionExtension));

    /// <summary>The Resource Manager for loading string using a string id</summary>
    private static ResourceManager RESOURCE_MANAGER = new ResourceManager("DBUtility.Resources.DBUtilityStrings", Assembly.GetExecutingAssembly());

    #endregion

    #region Public methods

    /// <summary>
    /// Retrieve the command line argument string for the given option (prefixed with a hyphen -).
    /// </summary>
    /// 
    /// <param name="pOption">
    /// The option value for which to fetch the command line argument.
    /// </param>
    /// 
    /// <returns>
    /// The command line argument associated with the given option.
    /// </returns>
    public static string GetCommandLineArgument(this DBUtilityOption pOption)
    {
      // Example: an option stored as "cs=" produces "-cs".
      return "-" + pOption.GetCommandLineArgumentWithoutEquals();
    }

    /// <summary>
    /// Retrieve the command line argument for the given option (not prefixed with a hyphen).
    /// </summary>
    /// 
    /// <param name="pOption">
    /// The option value for which to fetch the command line argument.
    /// </param>
    /// 
    /// <returns>
    /// The command line argument associated with the given option.
    /// </returns>
    public static string GetCommandLineArgumentWithoutEquals(this DBUtilityOption pOption)
    {
      string commandLineArgument = pOption.GetCommandLineOption();

      // If option has equals on end, strip it first
      if (commandLineArgument.EndsWith("=", StringComparison.OrdinalIgnoreCase))
      {
        // Removes only one trailing "=", so "cs=" becomes "cs".
        return commandLineArgument.Substring(0, commandLineArgument.Length - 1);
      }

      return commandLineArgument;
    }

    /// <summary>
    /// Retrieve the command line argument for the given option.
    /// </summary>
    /// 
    /// <param name="pOption">
    /// The option value for which to fetch the command line argument.
    /// </param>
    /// 
    /// <returns>
    /// The command line argument associated with the given option.
    /// </returns>
    public static string GetCommandLineOption(this DBUtilityOption pOption)
    {
      try
      {
        // The resource key is "Option_" followed by the enum member name, for example
        // "Option_ConnectionString". Renaming an enum member means renaming its resource entry as
        // well.
        return RESOURCE_MANAGER.GetString("Option_" + pOption);
      }
      catch (System.Exception ex)
      {
        log.Error("DBUtilityOptionExtension.GetCommandLineOption(): Failed to retrieve command line argument for: " + pOption, ex);
        // The error is logged and then rethrown with its original stack, so callers still see the
        // failure.
        throw;
      }
    }
    #endregion
  }
}
