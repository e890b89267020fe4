/*
 * Drives the DBUtility command-line tool in process through Tool.Run, which returns an exit code
 * and hands back the output text, and checks the effects on test databases. The cases cover
 * argument errors, the CheckVersion, UpgradeSchema, CreateScript, UpgradeScript and UpgradePreview
 * actions, options files, connection strings built from separate options, ServerIntegration and
 * DatabaseVersion comparison. Exit codes seen here are 0 for success, 1 for a failed action, 2 for
 * invalid arguments, 3 for a failed connection and 4 for upgrading an uninitialized database. The
 * class is in the xUnit "database" collection, and tests that touch data each use their own
 * database name.
 */
using System;
using System.IO;
using DBUtility;
using DBUtility.DatabaseHandler;
using Xunit;

namespace Caldavel.Tests
{
    [Collection("database")]
    public class DBUtilityTests
    {
        /// <summary>
        /// The scripts are read from the test's output folder, which is passed as -scriptDir.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        private static string Temp(string name)
        {
            // The random part keeps every call's path unique, and the given name stays readable at
            // the end.
            string path = Path.Combine(Path.GetTempPath(), "dbutility-" + Guid.NewGuid().ToString("N") + "-" + name);
            return path;
        }

        private static int Run(out string output, string database, params string[] more)
        {
            // Puts the SQL Server type, a -connectionString option for the named database and the
            // script folder before the caller's options, so the tests pass only the action and its
            // file options.
            var args = new System.Collections.Generic.List<string> { "-databaseType=SQLServer", "-connectionString=" + Db.Odbc(database), "-scriptDir=" + Dir };
            args.AddRange(more);
            return Tool.Run(out output, args.ToArray());
        }

        /// <summary>A database at 3.0.0.0: the tables of that version and its version row.</summary>
        private static void CreateVersion3(string database)
        {
            Db.Recreate(database);
            string script = Temp("create.sql");
            // The tool generates the create script for the current schema, and that script is run
            // before the version row is moved back to 3.0.0.0.
            Assert.Equal(0, Tool.Run(out _, "-action=CreateScript", "-databaseType=SQLServer", "-scriptDir=" + Dir, "-scriptFile=" + script));
            Db.RunScript(database, script, true);
            // tbl_ResultCodes and the two transfer rows, which differ only in their last column,
            // give the later upgrade steps something to drop and convert.
            Db.Execute(database, "UPDATE TBL_SCHEMA_VERSION SET VERSION = '3.0.0.0'", "CREATE TABLE tbl_ResultCodes (Code INTEGER)",
                "INSERT INTO tbl_Actions VALUES (1, 'upload')", "INSERT INTO tbl_SocketConnections VALUES ('c1', '2026-01-02 03:04:05', '127.0.0.1', 'AdhocSite', 'u')",
                "INSERT INTO tbl_Transfers VALUES ('t1', 'c1', 1, '2026-01-02 03:04:05', 'a.txt', 10, 0, 0)",
                "INSERT INTO tbl_Transfers VALUES ('t2', 'c1', 1, '2026-01-02 03:04:05', 'b.txt', 10, 0, 1)");
        }

        [Fact]
        public void UsageAndHelpEndWithInvalidArguments()
        {
            string output;
            // With no arguments, with -help alone, or with -help after an action, the tool prints
            // usage and exits with 2. Help for an action shows that action's own usage line
            // without the 'No action requested' message.
            Assert.Equal(2, Tool.Run(out output));
            Assert.Contains("Usage: DBUtility.exe -action=ACTION", output);
            Assert.Equal(2, Tool.Run(out output, "-help"));
            Assert.Equal(2, Tool.Run(out output, "-action=UpgradePreview", "-help"));
            Assert.Contains("-action=UpgradePreview -databaseType=TYPE -scriptFile=FILE", output);
            Assert.DoesNotContain("No action requested", output);
        }

        [Fact]
        public void CommandLineErrorsAreReported()
        {
            string output;
            string errorFile = Temp("error.txt");
            // -errorFile sends the error text to that file instead of the returned output.
            Assert.Equal(2, Tool.Run(out output, "-action=Explode", "-errorFile=" + errorFile));
            Assert.Contains("Unknown action \"Explode\"", File.ReadAllText(errorFile));
            // Each of these errors exits with 2 and its own message: a repeated action, an option
            // without a value, an unknown database type, and a missing -scriptFile.
            Assert.Equal(2, Tool.Run(out output, "-action=CheckVersion", "-action=UpgradeSchema"));
            Assert.Contains("Only one action", output);
            Assert.Equal(2, Tool.Run(out output, "-action=CheckVersion", "-logFile"));
            Assert.Contains("Missing required value for option '-logFile'", output);
            Assert.Equal(2, Tool.Run(out output, "-action=CheckVersion", "-databaseType=Sybase"));
            Assert.Contains("Unknown database type \"Sybase\"", output);
            Assert.Equal(2, Tool.Run(out output, "-action=CreateScript", "-databaseType=SQLServer"));
            Assert.Contains("The required option -scriptFile is missing", output);
        }

        [Fact]
        public void CheckVersionOnNewCurrentAndOlderDatabases()
        {
            string output, result = Temp("result.properties");
            Db.Recreate("dbu_check");
            Assert.Equal(0, Run(out output, "dbu_check", "-action=CheckVersion", "-resultFile=" + result));
            Assert.Contains("The database has not been initialized.", output);
            Assert.Contains("DatabaseState=1", File.ReadAllText(result));

            CreateVersion3("dbu_check");
            Assert.Equal(0, Run(out output, "dbu_check", "-action=CheckVersion", "-resultFile=" + result));
            Assert.Contains("The database version 3.0.0.0 is older than the required version 7.0.0.0.", output);
            Assert.Contains("DatabaseState=2", File.ReadAllText(result));

            Db.Execute("dbu_check", "UPDATE TBL_SCHEMA_VERSION SET VERSION = '7.0.0.0'");
            Assert.Equal(0, Run(out output, "dbu_check", "-action=CheckVersion", "-resultFile=" + result));
            Assert.Contains("DatabaseState=3", File.ReadAllText(result));
        }

        [Fact]
        public void UpgradeSchemaStepByStepAndFailingStep()
        {
            string output, log = Temp("dbutility.log"), errorFile = Temp("error.txt");
            CreateVersion3("dbu_upgrade");
            Assert.Equal(0, Run(out output, "dbu_upgrade", "-action=UpgradeSchema", "-logFile=" + log));
            Assert.Equal("7.0.0.0", Db.Scalar("dbu_upgrade", "SELECT VERSION FROM TBL_SCHEMA_VERSION"));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("dbu_upgrade", "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'tbl_resultcodes'")));
            Assert.Equal(2, Convert.ToInt32(Db.Scalar("dbu_upgrade", "SELECT Status FROM tbl_Transfers WHERE TransferID = 't1'")));
            Assert.Equal(1, Convert.ToInt32(Db.Scalar("dbu_upgrade", "SELECT Status FROM tbl_Transfers WHERE TransferID = 't2'")));
            Assert.Contains("Upgrading the database from version 5.0.0.0 to version 6.0.0.0", File.ReadAllText(log));
            // The log shows the connection string with the password replaced by eight asterisks,
            // and never the real password.
            Assert.Contains(";PWD=********", File.ReadAllText(log));
            Assert.DoesNotContain("PWD=eft", File.ReadAllText(log));

            // 2.0.0.0 -> 3.0.0.0 holds a T-SQL procedure that PostgreSQL refuses.
            Db.Execute("dbu_upgrade", "UPDATE TBL_SCHEMA_VERSION SET VERSION = '2.0.0.0'", "DROP TABLE tbl_Groups");
            // A failing step exits with 1, writes the generic message to the error file and leaves
            // the version at 2.0.0.0.
            Assert.Equal(1, Run(out output, "dbu_upgrade", "-action=UpgradeSchema", "-errorFile=" + errorFile));
            Assert.Contains("An unexpected error occurred.", File.ReadAllText(errorFile));
            Assert.Equal("2.0.0.0", Db.Scalar("dbu_upgrade", "SELECT VERSION FROM TBL_SCHEMA_VERSION"));

            Db.Recreate("dbu_upgrade");
            // A database without tables is refused for upgrade with exit code 4.
            Assert.Equal(4, Run(out output, "dbu_upgrade", "-action=UpgradeSchema"));
            Assert.Contains("The database has not been initialized.", output);
        }

        [Fact]
        public void ScriptsAndPreviewGoToTheScriptFile()
        {
            string output, create = Temp("create.sql"), upgrade = Temp("upgrade.sql"), preview = Temp("preview.sql");
            // The Oracle create script ends its blocks with a line holding only a slash. A second
            // run onto the same file exits with 1 instead of overwriting it.
            Assert.Equal(0, Tool.Run(out output, "-action=CreateScript", "-databaseType=Oracle", "-scriptDir=" + Dir, "-scriptFile=" + create));
            string text = File.ReadAllText(create);
            Assert.Contains("CREATE TABLE tbl_AdhocTransactions", text);
            Assert.Contains("END;" + Environment.NewLine + "/", text);
            Assert.Equal(1, Tool.Run(out output, "-action=CreateScript", "-databaseType=Oracle", "-scriptDir=" + Dir, "-scriptFile=" + create));
            Assert.Contains("already exists", output);

            CreateVersion3("dbu_script");
            // UpgradeScript writes the steps in ascending version order, separated by GO, and
            // leaves the database itself at 3.0.0.0.
            Assert.Equal(0, Run(out output, "dbu_script", "-action=UpgradeScript", "-scriptFile=" + upgrade));
            text = File.ReadAllText(upgrade);
            Assert.Contains("DROP TABLE tbl_ResultCodes" + Environment.NewLine + "GO", text);
            Assert.True(text.IndexOf("'4.0.0.0'") < text.IndexOf("'7.0.0.0'"));
            Assert.Equal("3.0.0.0", Db.Scalar("dbu_script", "SELECT VERSION FROM TBL_SCHEMA_VERSION"));

            // The preview includes the current version, a verification note for each step, the
            // oldest transaction and the final version update.
            Assert.Equal(0, Run(out output, "dbu_script", "-action=UpgradePreview", "-scriptFile=" + preview));
            text = File.ReadAllText(preview);
            Assert.Contains("-- Current database version: 3.0.0.0", text);
            Assert.Contains("-- Verifying upgrade from version 6.0.0.0 to version 7.0.0.0", text);
            Assert.Contains("-- Oldest transaction: ", text);
            Assert.Contains("UPDATE TBL_SCHEMA_VERSION SET VERSION = '7.0.0.0'", text);
        }

        [Fact]
        public void OptionsFileSuppliesOptionsAndVerboseLogs()
        {
            string output, options = Temp("options.properties");
            Db.Recreate("dbu_options");
            // The options file holds key=value lines without leading dashes, and # starts a
            // comment. The '=' signs inside the connection string are escaped with a backslash so
            // they stay part of the value.
            File.WriteAllText(options, "# options\naction=CheckVersion\ndatabaseType=SQLServer\nconnectionString=" + Db.Odbc("dbu_options").Replace("=", "\\=") + "\n");
            Assert.Equal(0, Tool.Run(out output, "-optionsFile=" + options, "-verbose"));
            Assert.Contains("The database has not been initialized.", output);
            // -verbose adds trace lines that name the action being handled.
            Assert.Contains("DBUtility.HandleAction(): Handling action: CheckVersion", output);
            string readOnly = Path.Combine(Dir, "readonly-options.properties");
            File.WriteAllText(readOnly, File.ReadAllText(options));
            // chattr +i makes the copy immutable, so the tool must be able to load an options file
            // it cannot write. The finally clears the flag again so the file stays replaceable.
            Chattr("+i", readOnly);
            try { Assert.Equal(0, Tool.Run(out output, "-optionsFile=" + readOnly)); }
            finally { Chattr("-i", readOnly); }
            Assert.Contains("The database has not been initialized.", output);
            File.WriteAllText(options, "action=\\u12\n");
            Assert.Equal(2, Tool.Run(out output, "-optionsFile=" + options));
            Assert.Contains("Failed to load the options file", output);
        }

        private static void Chattr(string flag, string file)
        {
            // Needs the chattr command and the right to change file attributes. Its exit code is
            // not checked.
            using (var process = System.Diagnostics.Process.Start("chattr", flag + " " + file))
                process.WaitForExit();
        }

        [Fact]
        public void SeparateConnectionOptionsMakeTheConnectionString()
        {
            string output;
            // Server and port are joined by a comma in the built SQL Server string. Port 1 with a
            // 2-second timeout fails to connect, exits with 3 and echoes the string it used.
            Assert.Equal(3, Tool.Run(out output, "-action=CheckVersion", "-databaseType=SQLServer", "-serverName=127.0.0.1", "-port=1",
                "-authenticationType=SQLServer", "-userName=sa", "-password=", "-connectionTimeout=2"));
            Assert.Contains("Failed to connect to the database using: Data Source=127.0.0.1,1;Integrated Security=False;User ID=sa;Password=;", output);
            Assert.Equal(3, Tool.Run(out output, "-action=CheckVersion", "-databaseType=Oracle", "-serverName=dbhost", "-instanceName=ORCL",
                "-userName=a;b", "-password=secret"));
            // For Oracle, a user name containing ';' is quoted and the password is masked in the
            // message.
            Assert.Contains("(SERVICE_NAME=ORCL)));Persist Security Info=true;User Id=\"a;b\";Password=********", output);

            // Initialized again, the properties take the new options only.
            IDatabaseHandler handler = DatabaseHandlerFactory.GetDatabaseHandler(DatabaseType.SQLServer);
            var options = new DBUtilityOptions();
            options.SetOption(DBUtilityOption.ServerName, "first");
            options.SetOption(DBUtilityOption.Port, "1500");
            options.SetOption(DBUtilityOption.AuthenticationType, "Windows");
            handler.InitializeProperties(options);
            options = new DBUtilityOptions();
            options.SetOption(DBUtilityOption.ServerName, "second");
            options.SetOption(DBUtilityOption.AuthenticationType, "Windows");
            handler.InitializeProperties(options);
            // The port 1500 from the first initialization must not carry over, so the string
            // starts with the second server and no port.
            Assert.StartsWith("Data Source=second;", handler.DatabaseProperties.ConnectionString);
        }

        [Fact]
        public void ServerIntegrationAnswersForValidAndOutOfDateDatabase()
        {
            var integration = new ServerIntegration();
            // This is the same required version that CheckVersion reports.
            Assert.Equal("7.0.0.0", integration.ResolveRequiredDatabaseVersion());
            CreateVersion3("dbu_integration");
            Assert.False(integration.IsDatabaseValid(Db.Odbc("dbu_integration"), DatabaseType.SQLServer));
            Assert.Contains("older than the required version", integration.ResultString);
            Db.Execute("dbu_integration", "UPDATE TBL_SCHEMA_VERSION SET VERSION = '7.0.0.0'");
            Assert.True(integration.IsDatabaseValid(Db.Odbc("dbu_integration"), DatabaseType.SQLServer));
            Assert.False(integration.ExceptionOccurred);
            Assert.False(integration.IsDatabaseValid("", DatabaseType.SQLServer));
        }

        [Fact]
        public void VersionsCompareByNumber()
        {
            Assert.True(new DatabaseVersion("10.0.0.0") > new DatabaseVersion("9.0.0.0"));
            Assert.True(new DatabaseVersion("2.0") == new DatabaseVersion("2.0"));
            Assert.True((DatabaseVersion)null < new DatabaseVersion("0.0.0.0"));
            Assert.Equal(1, new DatabaseVersion("1.0.0.0").CompareTo(null));
            Assert.Throws<ArgumentException>(() => new DatabaseVersion("1.0").CompareTo("1.0"));
        }
    }
}
