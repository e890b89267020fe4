using System;
using System.Data.Common;
using System.Globalization;
using System.Text;

using log4net;

using DBUtility.Exception;
using DBUtility.Resources;

namespace DBUtility.DatabaseProperties
{
    /// <summary>
    /// Represents a set of properties necessary to connect to an Oracle database.
    /// </summary>
    internal class OracleDatabaseProperties : AbstractDatabaseProperties
    {
        /// <summary>
        /// Builds an Oracle connection string with a TCP descriptor; the port comes from the
        /// explicit option first, then from a host:port suffix, then from 1521.
        /// </summary>
        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(OracleDatabaseProperties));

        /// <summary>
        /// The name of the default provider to use to access this data source.
        /// </summary>
        private const string PROVIDER_NAME = "Oracle.DataAccess.Client";

        /// <summary>
        /// The port to connect to unless otherwise specified.
        /// </summary>
        private const int DEFAULT_PORT = 1521;

        /// <summary>
        /// Name of the schema within the database that EFT should use.
        /// </summary>
        protected string schemaName;

        /// <summary>
        /// Default constructor that provides initialization of default values.
        /// </summary>
        public OracleDatabaseProperties()
        {
            ProviderName = PROVIDER_NAME;
        }

        /// <summary>
        /// Initializes this instance using the DBUtility options specified.
        /// Note: this method my be called to force "re-initialization" of the instance's properties.
        /// </summary>
        /// <param name="pOptions">DBUtility options that should be used to construct the properties object.</param>
        /// <exception cref="ArgumentNullException">If pOptions is NULL</exception>
        public override void InitializeProperties(DBUtilityOptions pOptions)
        {
            log.Debug("OracleDatabaseProperties.InitializeProperties(): BEGIN.");

            if (pOptions == null)
            {
                throw new ArgumentNullException("pOptions");
            }

            // The base call either stores a full connection string or validates the server, port
            // and timeout; in the first case nothing more is needed here.
            base.InitializeProperties(pOptions);

            // If a full connection string was supplied (and handled within the base class), 
            // the rest of the properties are moot.
            if (ConnectionString != null)
            {
                return;
            }

            // If a schema name is supplied, validate the length.
            schemaName = pOptions.GetOption(DBUtilityOption.DatabaseName);

            // Schema names longer than 30 characters are rejected; the value is optional and may
            // be null.
            if (schemaName != null && schemaName.Length > global::DBUtility.DatabaseHandler.OracleDatabaseHandler.MAX_OBJECT_NAME_LENGTH)
            {
                throw new DBUtilityException(DBUtilityErrorType.InvalidCommandLineArguments,
                    string.Format(CultureInfo.CurrentCulture, DBUtilityStrings.SchemaNameTooLongErrorMessage, DBUtilityOption.DatabaseName.GetCommandLineArgument(), global::DBUtility.DatabaseHandler.OracleDatabaseHandler.MAX_OBJECT_NAME_LENGTH));
            }

            // These overwrite the values the base class read, now as required options, so a
            // missing instance, user or password throws here.
            InstanceName = GetRequiredOption(pOptions, DBUtilityOption.InstanceName);
            UserName = GetRequiredOption(pOptions, DBUtilityOption.UserName);
            Password = GetRequiredOption(pOptions, DBUtilityOption.Password);

            // Must run after all properties are set, because ConstructConnectionString reads them.
            InitializeConnectionString();
        }

        /// <summary>
        /// Constructs a connection string based upon the current state of the instance.
        /// </summary>
        /// <returns>A connection string suitable for passing to the provider specified by the ProviderName property.</returns>
        protected override string ConstructConnectionString()
        {
            log.Debug("OracleDatabaseProperties.ConstructConnectionString(): BEGIN");

            // Oracle connectivity requires a variety of different properties so lets construct a string piece by piece.
            // The following is an example from the documentation that perfectly describes our desired connection id, 
            // including some missing components like schema name:
            // "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=dlsun242)(PORT=1521)))(CONNECT_DATA=(SERVICE_NAME=ORCL)));Persist Security Info=True;User Id=SCOTT;Password=TIGER;"
            // The first bit that specifies connection source is the tricky part.  For example, the following example connects
            // to the local machine (localhost) using a named connection in the tnsnames.ora file called "my_instance".
            // "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=localhost)(PORT=1521)))(CONNECT_DATA=(SERVICE_NAME=my_instance)));Persist Security Info=True;User Id=SCOTT;Password=TIGER;"
            string tempServerName = ServerName;
            // Port is a string so that the host:port suffix can be used as given, without parsing
            // it.
            string tempPort = DEFAULT_PORT.ToString(CultureInfo.InvariantCulture);

            // If an explicit port was supplied, use it instead (taking precedence over port embedded with server name).
            if (Port.HasValue)
            {
                // The server name should be taken at face value in this case, implying that
                // no port appends exist on the server name.
                tempPort = Port.Value.ToString(CultureInfo.CurrentCulture);
            }
            // No explicit port was supplied, so check for ports attached to the end of the supplied server name (e.g. localhost:15210)
            else
            {
                // Split is limited to two parts, so for example db1:1522 gives host db1 and port
                // 1522, and anything after a second colon stays in the port text.
                string[] servers = ServerName.Split(new[] { Convert.ToChar(":") }, 2);

                // The port was suffixed to the server name (e.g. localhost:15210)
                if (servers.Length == 2)
                {
                    tempServerName = servers[0];
                    tempPort = servers[1];
                }
            }

            // construct connection string
            StringBuilder connectionStringBuilder = new StringBuilder("Data Source=(DESCRIPTION=");
            connectionStringBuilder.AppendFormat("(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1})))", tempServerName, tempPort);
            connectionStringBuilder.AppendFormat("(CONNECT_DATA=(SERVICE_NAME={0})));", InstanceName);
            // User and password are quoted where needed, so values containing ; or = stay one value.
            connectionStringBuilder.Append("Persist Security Info=true");
            DbConnectionStringBuilder.AppendKeyValuePair(connectionStringBuilder, "User Id", this.UserName);
            DbConnectionStringBuilder.AppendKeyValuePair(connectionStringBuilder, "Password", this.Password);

            return connectionStringBuilder.ToString();
        }
    }
}
