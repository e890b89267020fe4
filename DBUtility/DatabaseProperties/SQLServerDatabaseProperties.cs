/*
 * Turns the parsed command-line options into a SQL Server connection string. InitializeProperties
 * lets the base class process the shared options and stops there if a connection string was
 * already supplied. Otherwise it validates the database name, application name and authentication
 * type before calling base.InitializeConnectionString. ConstructConnectionString assembles the
 * string from the server, instance, port, credentials, timeout and application name. Invalid
 * options raise DBUtilityException with InvalidCommandLineArguments.
 */
using System;
using System.Data.SqlClient;
using DBUtility.Exception;
using DBUtility.Resources;
using DBUtility.Utilities;
using log4net;

namespace DBUtility.DatabaseProperties
{
    class SQLServerDatabaseProperties : AbstractDatabaseProperties
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SQLServerDatabaseProperties));

        /// <summary>
        /// Invariant name of the SqlClient ADO.NET provider, written to the base class in the
        /// constructor.
        /// </summary>
        private static String PROVIDER_NAME = "System.Data.SqlClient";

        /// <summary>
        /// Null when no database name option was given; an empty string is kept and written to the
        /// connection string.
        /// </summary>
        private String databaseName;
        private String applicationName;
        /// <summary>
        /// Windows selects integrated security in ConstructConnectionString; any other value sends
        /// the user name and password instead.
        /// </summary>
        private AuthenticationType authenticationType;

        public SQLServerDatabaseProperties()
        {
            base.ProviderName = PROVIDER_NAME;
        }

        public override void InitializeProperties(DBUtilityOptions pOptions)
        {
            log.Debug("SQLServerDatabaseProperties.InitializeProperties(): BEGIN.");
            if (pOptions == null)
            {
                throw new ArgumentNullException("pOptions");
            }

            // Runs before the early return below, so the base class processes the shared options
            // even when a connection string is supplied.
            base.InitializeProperties(pOptions);

            if (base.ConnectionString != null)
            {
                // If ConnectionString is already set, then various params are ignored and their validation may be skipped.
                return;
            }

            // ************************************************************************************************************************
            // Database Name (Optional)
            // SQL Server allows zero-length strings for the database name, so we should not treat instances of empty databases natively.
            // ************************************************************************************************************************
            this.databaseName = pOptions.GetOption(DBUtilityOption.DatabaseName);
            // Only over-long names are rejected: a 128-character name passes and a 129-character
            // name throws.
            if (this.databaseName != null && this.databaseName.Length > global::DBUtility.DatabaseHandler.SQLServerDatabaseHandler.MAX_OBJECT_NAME_LENGTH)
            {
                throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                                                          String.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                                        DBUtilityStrings.DatabaseNameTooLongErrorMessage,
                                                                        DBUtilityOption.DatabaseName.GetCommandLineArgument(),
                                                                        global::DBUtility.DatabaseHandler.SQLServerDatabaseHandler.MAX_OBJECT_NAME_LENGTH));
            }

            // ************************************************************************************************************************
            // Application Name (Optional)
            // ************************************************************************************************************************
            this.applicationName = pOptions.GetOption(DBUtilityOption.ApplicationName);
            // Applies the same 128-character object-name limit to the application name.
            if (this.applicationName != null && this.applicationName.Length > global::DBUtility.DatabaseHandler.SQLServerDatabaseHandler.MAX_OBJECT_NAME_LENGTH)
            {
                throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                                                          String.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                                        DBUtilityStrings.ApplicationNameTooLongErrorMessage,
                                                                        DBUtilityOption.ApplicationName.GetCommandLineArgument(),
                                                                        global::DBUtility.DatabaseHandler.SQLServerDatabaseHandler.MAX_OBJECT_NAME_LENGTH));
            }

            // ************************************************************************************************************************
            // Authentication Type (Required)
            // ************************************************************************************************************************
            String authenticationTypeString = GetRequiredOption(pOptions, DBUtilityOption.AuthenticationType);
            // Enum.Parse with ignoreCase true accepts, for example, "windows" for
            // AuthenticationType.Windows; unparsable text is rethrown as a DBUtilityException that
            // keeps the original as its inner exception.
            try
            {
                this.authenticationType = (AuthenticationType)Enum.Parse(typeof(AuthenticationType), authenticationTypeString, true);
            }
            catch (System.Exception ex)
            {
                throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                                                          String.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                                        DBUtilityStrings.InvalidAuthenticationTypeErrorMessage,
                                                                        DBUtilityOption.AuthenticationType.GetCommandLineArgument(),
                                                                        authenticationTypeString),
                                                          ex);
            }
            // SQL Server authentication cannot proceed without a user name, while a password stays
            // optional.
            if (AuthenticationType.SQLServer.Equals(this.authenticationType) && base.UserName == null)
            {
                throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                                                          String.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                                        DBUtilityStrings.MissingRequiredOptionErrorMessage,
                                                                        DBUtilityOption.UserName.GetCommandLineArgument()));
            }

            // Reached only after every check above has passed, so an invalid option throws before
            // any connection string is built.
            base.InitializeConnectionString();
        }

        override protected String ConstructConnectionString()
        {
            log.Debug("SQLServerDatabaseProperties.ConstructConnectionString(): BEGIN");
            SqlConnectionStringBuilder connectionStringBuilder = new SqlConnectionStringBuilder();

            String dataSource = base.ServerName;
            if (base.InstanceName != null)
            {
                // Example: ServerName db01, InstanceName SQLEXPRESS and Port 1433 give
                // db01\SQLEXPRESS,1433; without an instance the result is db01,1433.
                dataSource += "\\" + base.InstanceName;
            }
            if (base.Port != null)
            {
                dataSource += "," + base.Port;
            }
            // "server" is a keyword SqlConnectionStringBuilder maps to Data Source.
            connectionStringBuilder["server"] = dataSource;

            if (this.databaseName != null)
            {
                connectionStringBuilder["database"] = this.databaseName;
            }

            if (AuthenticationType.Windows.Equals(this.authenticationType))
            {
                // With integrated security no UID or PWD is written, so UserName and Password are
                // ignored.
                connectionStringBuilder["Integrated Security"] = true;
            }
            else
            {
                connectionStringBuilder["Integrated Security"] = false;
                connectionStringBuilder["UID"] = base.UserName;
                // A null password leaves PWD out rather than writing an empty value.
                if (base.Password != null)
                {
                    connectionStringBuilder["PWD"] = base.Password;
                }
            }

            // "Timeout" is accepted by SqlConnectionStringBuilder as a synonym for Connect
            // Timeout, measured in seconds.
            connectionStringBuilder["Timeout"] = base.ConnectionTimeoutSeconds;

            if (this.applicationName != null)
            {
                connectionStringBuilder["Application Name"] = this.applicationName;
            }

            // The builder quotes each value as needed, so names containing semicolons or quotes do
            // not split the string.
            return connectionStringBuilder.ConnectionString;
        }
    }
}
