namespace DBUtility
{
  using System;
  using System.Data.Common;
  using System.Diagnostics.CodeAnalysis;
  using System.Globalization;

  using log4net;

  using global::DBUtility.Exception;
  using global::DBUtility.Resources;

  /// <summary>Wraps a System.Version so that database versions can be compared.</summary>
  public class DatabaseVersion : IEquatable<DatabaseVersion>, IComparable
  {
    /// <summary>The log for this class</summary>
    private static readonly ILog log = LogManager.GetLogger(typeof(DatabaseVersion));

    /// <summary>The version value representing the default version</summary>
    private const string INITIAL_VERSION_STRING = "0.0.0.0";

    /// <summary>
    /// Holds the single schema version row read by GetDatabaseVersion and written by
    /// UpdateDatabaseVersion; its presence alone marks the database as initialized.
    /// </summary>
    private const string VERSION_TABLE_NAME = "TBL_SCHEMA_VERSION";

    /// <summary>
    /// Checked only when the version table is absent, so a database that has this table but no
    /// version table still counts as initialized.
    /// </summary>
    private const string INITIALIZED_TABLE_NAME = "TBL_ACTIONS";

    /// <summary>The instance of a DatabaseVersion representing the intitial/default version.</summary>
    private static readonly DatabaseVersion INITIAL_VERSION = new DatabaseVersion(INITIAL_VERSION_STRING);

    /// <summary>Construct a DatabaseVersion from a string argument.</summary>
    /// 
    /// <param name="pVersion">The version as a string.</param>
    public DatabaseVersion(string pVersion)
    {
      // System.Version needs two to four numeric components, so "1" or "1.0.a" throws here instead
      // of producing a default.
      version = new Version(pVersion);
    }

    /// <summary>Construct a DatabaseVersion from an instance of System.Version.</summary>
    /// 
    /// <param name="pVersion">The version as a System.Version.</param>
    public DatabaseVersion(Version pVersion)
    {
      if (pVersion == null)
      {
        throw new ArgumentException("pVersion cannot be null");
      }
      
      version = pVersion;
    }

    /// <summary>Construct a DatabaseVersion from an instance of DatabaseVersion.</summary>
    /// 
    /// <param name="pVersion">The version as a DatabaseVersion.</param>
    public DatabaseVersion(DatabaseVersion pVersion)
    {
      if (pVersion == null)
      {
        throw new ArgumentException("pVersion cannot be null");
      }

      // Cloned so this instance never shares a Version object with its source.
      version = (Version) pVersion.version.Clone();
    }

    /// <summary>Return the inital/default version.</summary>
    public static DatabaseVersion InitialVersion
    {
      // Every caller gets the same shared instance, so it has to stay unmodified.
      get { return INITIAL_VERSION; }
    }

    #region IEquatable<DatabaseVersion> Members

    /// <inheritdoc/>
    public bool Equals(DatabaseVersion other)
    {
      // NOTE: See .NET documentation on IEquatable<T> and Object.Equals(Object)
      if (other == null)
      {
        return false;
      }

      return version.Equals(other.version);
    }

    #endregion

    #region Object Overrides

    /// <inheritdoc/>
    public override bool Equals(object obj)
    {
      if (obj == null)
      {
        return false;
      }

      DatabaseVersion databaseVersion = obj as DatabaseVersion;
      if (databaseVersion == null)
      {
        return false;
      }

      // Defer equality comparison to IEquatable implementation
      return Equals(databaseVersion);
    }

    #endregion

    #region IComparable Members

    /// <inheritdoc/>
    public int CompareTo(object obj)
    {
      if (obj == null)
      {
        // A null argument sorts before any instance, matching the null rules of the relational
        // operators.
        return 1;
      }

      DatabaseVersion databaseVersion = obj as DatabaseVersion;
      if (databaseVersion == null)
      {
        // Comparing to a different type throws rather than returning an ordering.
        throw new ArgumentException("Object is not a DatabaseVersion");
      }

      return version.CompareTo(databaseVersion.version);
    }

    #endregion

    #region Object Overrides

    /// <inheritdoc/>
    public override int GetHashCode()
    {
      // NOTE: As discussed in .NET documentation, any fields used in Equals must
      //       be used in GetHashCode to function properly

      // Defer hash code to version field
      return version.GetHashCode();
    }

    #endregion

    #region Methods

    /// <summary>Compares two database versions for equality.</summary>
    public static bool operator ==(DatabaseVersion pDatabaseVersion1, DatabaseVersion pDatabaseVersion2)
    {
      if (ReferenceEquals(pDatabaseVersion1, pDatabaseVersion2))
      {
        return true;
      }

      // Both null returns true above; false is returned if either one of 1 or 2
      // is null and the other isn't
      if (ReferenceEquals(pDatabaseVersion1, null) || ReferenceEquals(pDatabaseVersion2, null))
      {
        return false;
      }

      // System.Version's == compares by value, so two separate instances holding the same numbers
      // are equal.
      return pDatabaseVersion1.version == pDatabaseVersion2.version;
    }

    /// <summary>Returns true if the first database version is greater than the second.</summary>
    public static bool operator >(DatabaseVersion pDatabaseVersion1, DatabaseVersion pDatabaseVersion2)
    {
      if (ReferenceEquals(pDatabaseVersion1, pDatabaseVersion2))
      {
        return false;
      }

      // Return false if 1 is null
      if (pDatabaseVersion1 == null)
      {
        // Here a null left side is never greater than anything, and a null right side is less than
        // any instance.
        return false;
      }

      // If 1 is not null and 2 is null, then return true
      if (pDatabaseVersion2 == null)
      {
        return true;
      }

      return pDatabaseVersion1.version > pDatabaseVersion2.version;
    }

    /// <summary>Returns true if the first database version is greater than or equal to the second.</summary>
    public static bool operator >=(DatabaseVersion pDatabaseVersion1, DatabaseVersion pDatabaseVersion2)
    {
      if (ReferenceEquals(pDatabaseVersion1, pDatabaseVersion2))
      {
        return true;
      }

      // Return false if 1 is null and 2 is not null
      if (pDatabaseVersion1 == null)
      {
        return false;
      }

      // If 1 is not null and 2 is null, then return true
      if (pDatabaseVersion2 == null)
      {
        return true;
      }

      return pDatabaseVersion1.version >= pDatabaseVersion2.version;
    }

    /// <summary>Compares two database versions for inequality.</summary>
    public static bool operator !=(DatabaseVersion pDatabaseVersion1, DatabaseVersion pDatabaseVersion2)
    {
      return !(pDatabaseVersion1 == pDatabaseVersion2);
    }

    /// <summary>Returns true if the first database version is less than the second.</summary>
    public static bool operator <(DatabaseVersion pDatabaseVersion1, DatabaseVersion pDatabaseVersion2)
    {
      if (ReferenceEquals(pDatabaseVersion1, pDatabaseVersion2))
      {
        return false;
      }

      // Make sure to return true if 1 is null and that false is returned if 1
      // is not null and 2 is null.
      if (pDatabaseVersion1 == null)
      {
        // Null sorts lowest, so null < x is true for any non-null x.
        return true;
      }

      // If 1 is not null and 2 is null, then return false
      if (pDatabaseVersion2 == null)
      {
        return false;
      }

      return pDatabaseVersion1.version < pDatabaseVersion2.version;
    }

    /// <summary>Returns true if the first database version is less than or equal to the second.</summary>
    public static bool operator <=(DatabaseVersion pDatabaseVersion1, DatabaseVersion pDatabaseVersion2)
    {
      if (ReferenceEquals(pDatabaseVersion1, pDatabaseVersion2))
      {
        return true;
      }

      // Make sure to return true if 1 is null and that false is returned if 1
      // is not null and 2 is null.
      if (pDatabaseVersion1 == null)
      {
        // A null left side is at or below any right side.
        return true;
      }

      // If 1 is not null and 2 is null, then return false
      if (pDatabaseVersion2 == null)
      {
        return false;
      }

      return pDatabaseVersion1.version <= pDatabaseVersion2.version;
    }

    #endregion

    #region Object Overrides

    /// <inheritdoc/>
    public override string ToString()
    {
      return version.ToString();
    }

    #endregion

    /// <summary>The underlying version representation</summary>
    private Version version = new Version(INITIAL_VERSION_STRING);

    /// <summary>
    /// Determine if the database is initialized by looking for the TBL_ACTIONS table or the
    /// TBL_SCHEMA_VERSION table.
    /// </summary>
    public static bool IsDatabaseInitialized(DatabaseConnection pDatabaseConnection)
    {
      if (pDatabaseConnection == null)
      {
        throw new ArgumentNullException("pDatabaseConnection");
      }

      // If the database has the schema version table entry, just return true
      if (VersionTableExists(pDatabaseConnection))
      {
        return true;
      }

      // Otherwise check for the presence of the actions table
      return pDatabaseConnection.TableExists(INITIALIZED_TABLE_NAME);
    }

    /// <summary>Query the database for the version of the database schema.</summary>
    public static DatabaseVersion GetDatabaseVersion(DatabaseConnection pDatabaseConnection)
    {
      log.Debug("DatabaseVersion.GetDatabaseVersion(): BEGIN");

      if (pDatabaseConnection == null)
      {
        throw new ArgumentNullException("pDatabaseConnection");
      }

      // Returned as it is when there is no version table, so an empty database reads as 0.0.0.0.
      DatabaseVersion databaseVersion = InitialVersion;

      // First verify that the database version table exists,
      // returning initial version if it does not exist
      if (!VersionTableExists(pDatabaseConnection))
      {
        return databaseVersion;
      }

      // Query the version info column from the version table
      using (DbCommand command = pDatabaseConnection.CreateCommand())
      {
        command.Connection = pDatabaseConnection.Connection;
        command.CommandText = pDatabaseConnection.Handler.GetTypedResource(SqlCommand.SelectVersion);

        using (DbDataReader reader = command.ExecuteReader())
        {
          if (reader.Read())
          {
            // The first column is expected to hold a string; any rows after the first are ignored.
            return new DatabaseVersion((string) reader[0]);

          }
          else
          {
            // A version table with no rows is an error rather than the initial version, because
            // the table existing means a version should already be recorded.
            throw new DBUtilityException(DBUtilityErrorType.GeneralError, DBUtilityStrings.NoRowsInVersionTableErrorMessage);
          }
        }
      }
    }

    /// <summary>Update the version of the database schema in database metadata.</summary>
    public static void UpdateDatabaseVersion(DatabaseConnection pDatabaseConnection, DatabaseVersion pVersion)
    {
      log.Debug("DatabaseVersion.UpdateDatabaseVersion(): BEGIN");

      if (pDatabaseConnection == null)
      {
        throw new ArgumentNullException("pDatabaseConnection");
      }

      if (pVersion == null)
      {
        throw new ArgumentNullException("pVersion");
      }

      string sql = pDatabaseConnection.Handler.GetTypedResource(SqlCommand.UpdateVersion);
      // The version text is put into the typed SQL with String.Format, so that resource must
      // contain a {0} placeholder. InvariantCulture keeps the formatting the same on every locale.
      sql = String.Format(CultureInfo.InvariantCulture, sql, pVersion.ToString());

      pDatabaseConnection.ExecuteNonQuery(sql);
    }

    /// <summary>Return true iff the version table exists in the database.</summary>
    public static bool VersionTableExists(DatabaseConnection pDatabaseConnection)
    {
      log.Debug("DatabaseVersion.VersionTableExists(): BEGIN");

      if (pDatabaseConnection == null)
      {
        throw new ArgumentNullException("pDatabaseConnection");
      }

      return pDatabaseConnection.TableExists(VERSION_TABLE_NAME);
    }

    /// <summary>Creates the version table in the database and inserts the database version</summary>
    public static void CreateVersionTable(DatabaseConnection pDatabaseConnection, DatabaseVersion pVersion)
    {
      log.Debug("DatabaseVersion.CreateVersionTable(): BEGIN");

      if (pDatabaseConnection == null)
      {
        throw new ArgumentNullException("pDatabaseConnection");
      }
      if (pVersion == null)
      {
        throw new ArgumentNullException("pVersion");
      }

      // The table has to be created before the insert below can add the first version row.
      string sql = pDatabaseConnection.Handler.GetTypedResource(SqlCommand.CreateVersionTable);
      pDatabaseConnection.ExecuteNonQuery(sql);

      sql = pDatabaseConnection.Handler.GetTypedResource(SqlCommand.InsertVersion);
      // This uses the same {0} placeholder substitution as UpdateDatabaseVersion.
      sql = String.Format(CultureInfo.InvariantCulture, sql, pVersion.ToString());
      pDatabaseConnection.ExecuteNonQuery(sql);
    }
  }
}
