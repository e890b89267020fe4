/*
 * Checks a database's state from a connection string and database type, and reports the schema
 * version the upgrade processor requires, without letting exceptions escape. Each public call
 * first clears ResultString and ExceptionOccurred, then fills them with a display string or
 * exception text, so callers must read them after each call, before the next call overwrites them.
 */
namespace DBUtility
{
  using System;

  using global::DBUtility.DatabaseHandler;
  using global::DBUtility.Upgrade;

  /// <summary>This class provides the interface for the server to check the database state and the required database version</summary>
  public class ServerIntegration
  {
    /// <summary>
    /// Holds the state string or exception text from the latest call only.
    /// </summary>
    String resultString;

    bool exceptionOccurred;

    public ServerIntegration()
    {

    }

    public String ResultString
    {
      get { return resultString; }
    }

    public bool ExceptionOccurred
    {
      get { return exceptionOccurred; }
    }

    public Boolean IsDatabaseValid(String pConnectionString, DatabaseType pDatabaseType)
    {
      resultString = "";
      exceptionOccurred = false;

      if (String.IsNullOrEmpty(pConnectionString))
      {
        // An empty argument returns false with this message while ExceptionOccurred stays false,
        // which tells an argument problem apart from a thrown exception.
        resultString = "ServerIntegration.IsDatabaseValid(): Invalid argument: pConnectionString";
        return false;
      }

      try
      {
        DBUtilityOptions options = new DBUtilityOptions();
        options.SetOption(DBUtilityOption.ConnectionString, pConnectionString);

        IDatabaseHandler handler = DatabaseHandlerFactory.GetDatabaseHandler(pDatabaseType);
        // The handler receives the options holding the connection string before
        // DatabaseManager.NewInstance is given both.
        handler.InitializeProperties(options);

        DatabaseManager manager = DatabaseManager.NewInstance(handler, options);
        bool isValid = manager.IsDatabaseValid();

        resultString = manager.GetDatabaseStateAsDisplayString();

        return isValid;
      }
      catch (System.Exception ex)
      {
        exceptionOccurred = true;
        // The full exception text, including its stack trace, becomes the result string, and false
        // is returned.
        resultString = ex.ToString();
        return false;
      }
    }

    public String ResolveRequiredDatabaseVersion()
    {
      resultString = "";
      exceptionOccurred = false;

      try
      {
        UpgradeProcessor upgradeProcessor = new UpgradeProcessor();
        return upgradeProcessor.RequiredVersion.ToString();
      }
      catch (System.Exception ex)
      {
        exceptionOccurred = true;
        resultString = ex.ToString();
        // Null rather than a version string signals failure; ResultString then carries the
        // exception text.
        return null;
      }
    }
  }
}
