using System;
using System.Data.Common;
using System.Globalization;

using log4net;

using DBUtility.Exception;
using DBUtility.Resources;

namespace DBUtility.DatabaseProperties
{
    /// <summary>
    /// Represents a set of properties necessary to connect to a specific type of database.
    /// </summary>
    public abstract class AbstractDatabaseProperties : IDatabaseProperties
    {
        /// <summary>
        /// Holds connection settings from command-line options; a full connection string, when
        /// given, skips all per-field parsing and validation.
        /// </summary>
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(AbstractDatabaseProperties));

        private const long MIN_INITIAL_CONNECT_TIMEOUT_SECONDS = 0;
        /// <summary>
        /// The accepted range is 0 to 3600 seconds inclusive, and the default of 30 applies when no
        /// value is supplied.
        /// </summary>
        private const long MAX_INITIAL_CONNECT_TIMEOUT_SECONDS = 3600;
        private const long DEFAULT_INITIAL_CONNECT_TIMEOUT_SECONDS = 30;

        /// <summary>
        /// The DbProviderFactory that should be used to access resources provided by this data source.
        /// </summary>
        private string providerName;

        /// <summary>
        /// Cached connection string
        /// </summary>
        private string connectionString;

        /// <summary>
        /// Username to use when connecting to the server/host.
        /// </summary>
        private string userName;

        /// <summary>
        /// Password associated with the server/host.
        /// </summary>
        private string password;

        private string serverName;

        /// <summary>
        /// Port associated with the data source, or null if the driver's default port should be used.
        /// </summary>
        private int? port = null;

        private string instanceName;

        /// <summary>
        /// Number of seconds to wait for a connection to be established.
        /// </summary>
        private long connectionTimeoutSeconds = DEFAULT_INITIAL_CONNECT_TIMEOUT_SECONDS;

        protected AbstractDatabaseProperties()
        {
        }

        /// <summary>
        /// The DbProviderFactory that should be used to access resources provided by this data source.
        /// </summary>
        public string ProviderName { get { return providerName; } protected set { providerName = value; } }

        /// <summary>
        /// Username to use when connecting to the server/host/data source.
        /// </summary>
        public string UserName { get { return userName; } protected set { userName = value; } }

        /// <summary>
        /// Password associated with the server/host/data source.
        /// </summary>
        public string Password { get { return password; } protected set { password = value; } }

        /// <summary>
        /// Name of the server/host containing the database.
        /// </summary>
        public string ServerName { get { return serverName; } }

        /// <summary>
        /// Port associated with the data source.
        /// Value is null if the driver's default port should be used.
        /// </summary>
        public long? Port { get { return port; } }

        /// <summary>
        /// Name of the specific database instance associated with the data source.
        /// </summary>
        public string InstanceName { get { return instanceName; } protected set { instanceName = value; } }

        /// <summary>
        /// Connection string for the database.
        /// </summary>
        public string ConnectionString { get { return connectionString; } }

        /// <summary>
        /// Number of seconds to wait for a connection to be established.
        /// </summary>
        public long ConnectionTimeoutSeconds { get { return connectionTimeoutSeconds; } }

        /// <summary>
        /// Constructs a connection string containing the database properties, with sensitive information (i.e. password) masked.
        /// </summary>
        /// <remarks>Because masking is handled via a simple string replacement there is a (very low) chance that a legitimate area of the connection string
        /// could be masked if the password appears in some other section.  For example, if the connection string to an Oracle database were 
        /// "Data Source=ora_db_connection;User Id=my_username;Password=my_password;" and the password was "db_co", then the resulting value would
        /// still be correct since the errant masked string is in a part that does NOT contain a password.  However, if the password had been "word", 
        /// the resulting value would be incorrect since the errant masked string is in a part that DOES contain a password.
        /// </remarks>
        public string DisplayableConnectionString
        {
            get
            {
                if (connectionString == null)
                {
                    return null;
                }
                else if (string.IsNullOrEmpty(password))
                {
                    return connectionString;
                }
                else
                {
                    // Every occurrence of the password text is replaced, not only the Password=
                    // value, so a short or common password can also mask unrelated parts of the
                    // string.
                    return connectionString.Replace(password, "********");
                }
            }
        }

        /// <summary>
        /// Initializes this instance using the specified DBUtility options, which are presumably supplied by the user via command-line options.
        /// </summary>
        /// <param name="pOptions">DBUtility options that should be used to construct the properties object.</param>
        /// <exception cref="ArgumentNullException">If pOptions is NULL.</exception>
        /// <exception cref="DBUtilityException">If any options are invalid.</exception>
        /// <remarks>This method can be called multiple times to "re-initialize" the instance.</remarks>
        public virtual void InitializeProperties(DBUtilityOptions pOptions)
        {
            log.Debug("AbstractDatabaseProperties.InitializeProperties(): BEGIN.");

            if (pOptions == null)
            {
                throw new ArgumentNullException("pOptions");
            }

            // Re-initialization starts again from the defaults, so that a connection string, port or
            // timeout of an earlier call is not kept.
            connectionString = null;
            port = null;
            connectionTimeoutSeconds = DEFAULT_INITIAL_CONNECT_TIMEOUT_SECONDS;

            // With a full connection string, ServerName, Port and user stay unset; the password is
            // read from the string so that display output masks it.
            if (pOptions.HasOption(DBUtilityOption.ConnectionString))
            {
                // If a connection string is supplied, simply use it.
                connectionString = pOptions.GetOption(DBUtilityOption.ConnectionString);
                password = null;
                try
                {
                    DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                    object value;
                    if (builder.TryGetValue("Password", out value) || builder.TryGetValue("PWD", out value))
                    {
                        password = (string)value;
                    }
                }
                catch (ArgumentException)
                {
                    // A string that does not parse is left to the provider, which reports the failed connection.
                }

                log.Debug("AbstractDatabaseProperties.InitializeProperties(): A full connection string has been specified, skipping verification of specific connection arguments.");
            }
            else
            {
                // ServerName is required so simply grab it.
                serverName = GetRequiredOption(pOptions, DBUtilityOption.ServerName);

                // If a port is supplied, validate it. Value is optional, then just default it.
                string tempPort = pOptions.GetOption(DBUtilityOption.Port);

                if (tempPort != null && tempPort.Length > 0)
                {
                    try
                    {
                        // A value that does not parse and a value outside 0 to 65535 both end up
                        // as the same invalid-port error, because the range exception is caught
                        // and wrapped again.
                        port = int.Parse(tempPort, CultureInfo.CurrentCulture);

                        if (port < 0 || port > 65535)
                        {
                            throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                                string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.InvalidPortErrorMessage, tempPort, DBUtilityOption.Port.GetCommandLineArgument()));
                        }
                    }
                    catch (System.Exception cause)
                    {
                        throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                            string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.InvalidPortErrorMessage, tempPort, DBUtilityOption.Port.GetCommandLineArgument()), cause);
                    }
                }

                // InstanceName is required so simply grab it.
                instanceName = pOptions.GetOption(DBUtilityOption.InstanceName);

                // UserName is required so simply grab it.
                userName = pOptions.GetOption(DBUtilityOption.UserName);

                // Password is required so simply grab it.
                password = pOptions.GetOption(DBUtilityOption.Password);

                // If a connection timeout is supplied, validate it.
                string tempConnectionTimeoutSeconds = pOptions.GetOption(DBUtilityOption.ConnectionTimeout);

                if (tempConnectionTimeoutSeconds != null && tempConnectionTimeoutSeconds.Length > 0)
                {
                    try
                    {
                        // Parsed as int although the field is long; values outside the int range
                        // fail to parse and are reported as an invalid timeout.
                        connectionTimeoutSeconds = int.Parse(tempConnectionTimeoutSeconds, CultureInfo.CurrentCulture);

                        // Zero is accepted as the lower bound of the range.
                        if (connectionTimeoutSeconds < 0 || connectionTimeoutSeconds > MAX_INITIAL_CONNECT_TIMEOUT_SECONDS)
                        {
                            throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                                string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.InvalidConnectionTimeoutErrorMessage, tempConnectionTimeoutSeconds, DBUtilityOption.ConnectionTimeout.GetCommandLineArgument(), MIN_INITIAL_CONNECT_TIMEOUT_SECONDS, MAX_INITIAL_CONNECT_TIMEOUT_SECONDS));
                        }
                    }
                    catch (System.Exception cause)
                    {
                        throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                            string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.InvalidConnectionTimeoutErrorMessage, tempConnectionTimeoutSeconds, DBUtilityOption.ConnectionTimeout.GetCommandLineArgument(), MIN_INITIAL_CONNECT_TIMEOUT_SECONDS, MAX_INITIAL_CONNECT_TIMEOUT_SECONDS), cause);
                    }
                }
            }
        }

        /// <summary>
        /// Initializes this instance's ConnectionString by invoking the ConstructConnectionString implementation if none exists.
        /// </summary>
        /// <remarks>This method should be invoked by derived types only after all properties have been initialized, since the implementation
        /// is dependent on those properties being present.</remarks>
        protected void InitializeConnectionString()
        {
            if (connectionString == null)
            {
                connectionString = ConstructConnectionString();

                log.Debug("AbstractDatabaseProperties.InitializeConnectionString(): Constructed connection string: " + DisplayableConnectionString);
            }
            else
            {
                log.Debug("AbstractDatabaseProperties.InitializeConnectionString(): Connection string has already been constructed: " + DisplayableConnectionString);
            }
        }

        /// <summary>
        /// Constructs a connection string based upon the current state of the instance.
        /// </summary>
        /// <returns>A connection string suitable for passing to the provider specified by the ProviderName property.</returns>
        protected abstract string ConstructConnectionString();

        /// <summary>
        /// Retrieves the specified option from the given options collection or throws an exception if the option does not exist or is empty.
        /// </summary>
        /// <param name="pOptions">Options collection containing command-line arguments.</param>
        /// <param name="pOption">The DBUtilityOption that should be retrieved.</param>
        /// <returns>The value of the specified option, if it exists.</returns>
        /// <exception cref="ArgumentNullException">If pOptions is NULL.</exception>
        /// <exception cref="DBUtilityException">If the specified option does not exist or is empty.</exception>
        protected static string GetRequiredOption(DBUtilityOptions pOptions, DBUtilityOption pOption)
        {
            // Both null and empty values count as missing, and the error names the command-line
            // argument.
            if (pOptions == null)
            {
                throw new ArgumentNullException("pOptions");
            }

            string value = pOptions.GetOption(pOption);

            if (value == null || value.Length == 0)
            {
                throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                    string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.MissingRequiredOptionErrorMessage, pOption.GetCommandLineArgument()));
            }

            return value;
        }
    }
}
