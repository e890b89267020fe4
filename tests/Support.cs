/*
 * Helpers shared by the tests. Db runs SQL over ODBC against PostgreSQL. Tool runs DBUtility.exe
 * under mono and captures its output. SiteService calls SATBasic.svc over JSON or SOAP 1.1 and
 * polls an SMTP log file. SmtpSink is an in-process SMTP receiver. Each Db call opens and closes
 * its own connection, so no connection or transaction state carries from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Caldavel.Tests
{
    /// <summary>The PostgreSQL stand-in that start-services.sh starts (role eft, password eft).</summary>
    static class Db
    {
        public static string Odbc(string database)
        {
            // The database name is joined into the string unquoted, so it must be a plain
            // identifier with no semicolons.
            return "DRIVER={PostgreSQL Unicode};SERVER=127.0.0.1;PORT=5432;DATABASE=" + database + ";UID=eft;PWD=eft";
        }

        /// <summary>Drops and creates the database, with the DATETIME domain the SQL Server scripts use.</summary>
        public static void Recreate(string database)
        {
            // This runs against the postgres database because a database cannot be dropped while
            // connected to it. Each statement goes as its own command because CREATE DATABASE
            // cannot run inside a transaction block together with other statements.
            Execute("postgres", "DROP DATABASE IF EXISTS " + database, "CREATE DATABASE " + database);
            // Domains belong to one database, so the domain is created over a connection to the
            // new database.
            Execute(database, "CREATE DOMAIN datetime AS timestamp");
        }

        /// <summary>
        /// Runs the statements in order, one command each, over one connection. The first failing
        /// statement throws, and the ones after it do not run.
        /// </summary>
        public static void Execute(string database, params string[] statements)
        {
            using (var connection = new OdbcConnection(Odbc(database)))
            {
                connection.Open();
                foreach (string sql in statements)
                    using (var command = new OdbcCommand(sql, connection))
                        command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ODBC binds parameters by position, so each value fills the next "?" placeholder in
        /// order. The result is the first column of the first row, or null if there are no rows.
        /// </summary>
        public static object Scalar(string database, string sql, params object[] parameters)
        {
            using (var connection = new OdbcConnection(Odbc(database)))
            {
                connection.Open();
                using (var command = new OdbcCommand(sql, connection))
                {
                    foreach (object parameter in parameters)
                        command.Parameters.AddWithValue("?", parameter);
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>Runs a script the way psql would after CreateScript: GO lines end statements.</summary>
        public static void RunScript(string database, string file, bool ignoreErrors)
        {
            // Each statement the reader yields goes through Execute on its own connection. With
            // ignoreErrors set, an OdbcException from one statement is swallowed and the next one
            // still runs.
            using (var reader = new DBUtility.Utilities.SQLCommandReader(file, true))
                foreach (string sql in reader)
                {
                    try { Execute(database, sql); }
                    catch (OdbcException) { if (!ignoreErrors) throw; }
                }
        }
    }

    /// <summary>Runs DBUtility.exe as a user does, under Mono.</summary>
    static class Tool
    {
        public static int Run(out string output, params string[] args)
        {
            // Each argument is wrapped in double quotes so an argument with spaces stays one
            // argument. The working directory is the test output folder, where DBUtility.exe is
            // looked up.
            var info = new ProcessStartInfo("mono", "DBUtility.exe " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono ignore differences in case and path separators when
            // resolving file paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                // stderr is read asynchronously while stdout is read synchronously. Reading both
                // one after the other could stall if the child filled the stderr pipe while the
                // test waited on stdout.
                var error = process.StandardError.ReadToEndAsync();
                // The output is all of stdout followed by all of stderr, not interleaved.
                output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    /// <summary>SATBasic.svc on the site that start-services.sh starts, and the mail in its SMTP sink.</summary>
    static class SiteService
    {
        private const string Url = "http://127.0.0.1:8080/SATBasic.svc/";
        /// <summary>
        /// The contract namespace qualifies the operation element, each parameter element and the
        /// Result element looked up in the reply.
        /// </summary>
        private static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/", Contract = "JsonSATBasic";

        /// <summary>
        /// Posts the body as JSON to the operation's path and returns the raw response text.
        /// </summary>
        public static string Json(string operation, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(Url + operation, body);
            }
        }

        /// <summary>Calls the operation over SOAP 1.1 with parameters given as name, value, ...; answers the result's values.</summary>
        public static string[] Soap(string operation, params object[] parameters)
        {
            var call = new XElement(Contract + operation);
            // Parameters come in pairs: the name at even indexes and the value after it. For
            // example, Soap("Op", "a", 1, "b", "x") sends <Op><a>1</a><b>x</b></Op>. An odd count
            // throws IndexOutOfRangeException.
            for (int i = 0; i < parameters.Length; i += 2)
                call.Add(new XElement(Contract + (string)parameters[i], parameters[i + 1]));
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                client.Headers["SOAPAction"] = "\"JsonSATBasic/SATBasic/" + operation + "\"";
                // Single throws unless the reply holds exactly one element named after the
                // operation plus "Result".
                XElement result = XElement.Parse(client.UploadString(Url + "soap", new XElement(Soap11 + "Envelope", new XElement(Soap11 + "Body", call)).ToString()))
                    .Descendants(Contract + operation + "Result").Single();
                // A result with child elements yields each child's text, as for a list. Otherwise
                // the result is one entry holding its own text.
                return result.HasElements ? result.Elements().Select(e => e.Value).ToArray() : new[] { result.Value };
            }
        }

        /// <summary>Waits for the count of messages in /tmp/adhoc-smtp.log that hold the text.</summary>
        public static string[] Mails(int count, string text)
        {
            for (int i = 0; ; i++)
            {
                // The whole log is read again on each try, split at the separator line, and only
                // the parts that contain the text are kept.
                string[] mails = File.ReadAllText("/tmp/adhoc-smtp.log").Split(new[] { "---------- MESSAGE FOLLOWS ----------" }, StringSplitOptions.None)
                    .Where(m => m.Contains(text)).ToArray();
                // This returns after at most 51 reads, about five seconds of sleeps, even with
                // fewer mails than asked for, so callers must check the length. A missing log file
                // throws.
                if (mails.Length >= count || i == 50)
                    return mails;
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>A minimal SMTP server on 127.0.0.1:2526 that keeps what it receives.</summary>
    sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Messages and Recipients are parallel: entry n of Recipients holds the RCPT addresses of
        /// message n. Both are added under the lock on Messages, so readers should take that lock
        /// too.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        public readonly List<List<string>> Recipients = new List<List<string>>();
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 2526);
        private readonly Thread thread;

        /// <summary>
        /// The listener starts before the thread, so a client that connects early waits in the
        /// backlog. The thread is a background thread, so it does not keep the process alive.
        /// </summary>
        public SmtpSink()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Serves one client at a time: it greets, then answers each command line until QUIT or the
        /// client closes, then accepts the next client.
        /// </summary>
        private void Serve()
        {
            // Stopping the listener in Dispose makes AcceptTcpClient throw. The catch-all turns
            // that into a quiet end of the thread, and any other error ends it the same way.
            try
            {
                while (true)
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    using (var reader = new StreamReader(stream, Encoding.ASCII))
                    using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 sink");
                        var rcpt = new List<string>();
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // The verb is the first four characters in upper case. Lines shorter
                            // than that are compared as sent.
                            string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
                            if (verb == "DATA")
                            {
                                writer.WriteLine("354 go on");
                                var data = new StringBuilder();
                                // Message lines are kept up to the line holding only a dot.
                                while ((line = reader.ReadLine()) != null && line != ".")
                                    data.AppendLine(line);
                                lock (Messages) { Messages.Add(data.ToString()); Recipients.Add(rcpt); }
                                // A new list is used after each message, so a second message in
                                // the same session starts with no recipients.
                                rcpt = new List<string>();
                                writer.WriteLine("250 ok");
                            }
                            else if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                            else
                            {
                                // The address is the text after the first '<' with a trailing '>'
                                // trimmed, so "RCPT TO:<a@b>" gives "a@b". With no '<', IndexOf
                                // gives -1 and the whole line is kept.
                                if (verb == "RCPT") rcpt.Add(line.Substring(line.IndexOf('<') + 1).TrimEnd('>'));
                                // Every other command, HELO and MAIL included, gets a plain 250
                                // reply.
                                writer.WriteLine("250 ok");
                            }
                        }
                    }
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Only the listener is stopped. The serving thread ends through the exception this
            // causes in AcceptTcpClient.
            listener.Stop();
        }
    }
}
