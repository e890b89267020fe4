/*
 * Tests the ad hoc file-sharing service in two ways: through the hosted site with SiteService's
 * JSON and SOAP calls, and by calling SATBasic in process. The site tests generate a username,
 * then create, prepare and finish the account or send mail, and check the home folder, the rows in
 * the ad hoc transaction tables and the captured mails. The in-process tests check the temporary
 * user's settings and folder permissions through UserHelper, the messages caught by an SmtpSink,
 * the thread principal and the address checks. The class belongs to the xUnit "database"
 * collection, so it does not run in parallel with other classes in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using CaldaVel.EFTAdhoc.Services;
using CaldaVel.EFTServices;
using Xunit;

namespace Caldavel.Tests
{
    [Collection("database")]
    public class AdhocServiceTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own SATBasic.
        /// </summary>
        private readonly SATBasic service = new SATBasic();

        /// <summary>
        /// The password is 'Pw' plus the generated name, the same pattern the site tests use. The
        /// test fails if CreateAccount returns false.
        /// </summary>
        private string NewAccount()
        {
            string name = service.GenerateUsername();
            Assert.True(service.CreateAccount(name, "Pw" + name));
            return name;
        }

        [Fact]
        public void NamesPasswordsAndAddressChecksAnswerAsJsonOnTheSite()
        {
            // Trim removes the quotes of the JSON string; generated names are 8 characters long.
            string name = SiteService.Json("GenerateUsername", "{}").Trim('"');
            Assert.Equal(8, name.Length);
            // Over the site the caller is unauthenticated, so the principal demand refuses the
            // request. The error text is read from the body of the WebException's response.
            var refused = Assert.Throws<System.Net.WebException>(() => SiteService.Json("GeneratePassword", "{\"username\":\"ab\"}"));
            using (var reader = new StreamReader(refused.Response.GetResponseStream()))
                Assert.Contains("Demand for principal refused", reader.ReadToEnd());
            Assert.Equal("true", SiteService.Json("isValidEmailAddress", "{\"email\":\"someone@example.com\"}"));
            // A space in the local part makes the address invalid.
            Assert.Equal("false", SiteService.Json("isValidEmailAddress", "{\"email\":\"some one@example.com\"}"));
            Assert.Equal("true", SiteService.Json("isValidEmailDomain", "{\"email\":\"x@example.com\"}"));
            // Splits 'Name <address>' and returns the id first, then the address, then the display
            // name.
            Assert.Equal(new[] { "3", "jo@example.com", "Jo Smith" }, SiteService.Soap("GetDisplayEmail", "id", "3", "email", "Jo Smith <jo@example.com>"));
            // The version is two numbers joined by a dot.
            Assert.Matches(@"^\d+\.\d+$", SATBasic.GetVersionNumber());
        }

        [Fact]
        public void AccountIsCreatedPreparedAndFinishedOnTheSite()
        {
            string name = SiteService.Json("GenerateUsername", "{}").Trim('"');
            // SOAP results come back as string arrays; here a single "true".
            Assert.Equal(new[] { "true" }, SiteService.Soap("CreateAccount", "TemporaryUserName", name, "TemporaryPassword", "Pw" + name));
            Assert.True(Directory.Exists("/tmp/eft-standin/AdhocSite/Usr/" + name));
            Assert.Equal("true", SiteService.Json("PrepareAccountforTempUpload", "{\"TemporaryUserName\":\"" + name + "\"}"));
            Assert.Equal(new[] { "true" }, SiteService.Soap("FinishAccount", "TemporaryUserName", name, "TemporaryPassword", "Pw" + name, "FullName", "Guest One",
                "Description", "visitor", "Phone", "1", "Fax", "2", "Email", "g@example.com", "Custom1", "x", "Custom2", "y", "Custom3", "z", "Comments", "none",
                "AllowUploads", false, "From", "me@example.com", "To", "you@example.com", "Cc", "", "Bcc", "", "Subject", "Subject 'quoted'", "Body", "Body",
                "arTemporaryUploadedFiles", "/Usr/a/report.pdf|/Usr/a/data.csv"));
            // The recorded client IP is loopback, and the quotes in the subject are stored
            // unchanged. The two pipe-separated upload paths become two file rows joined to this
            // user's transaction.
            Assert.Equal("127.0.0.1", Db.Scalar("eftdb", "SELECT ClientIP FROM tbl_AdhocTransactions WHERE TemporaryUserName = ?", name));
            Assert.Equal("Subject 'quoted'", Db.Scalar("eftdb", "SELECT Subject FROM tbl_AdhocTransactions WHERE TemporaryUserName = ?", name));
            Assert.Equal(2L, Convert.ToInt64(Db.Scalar("eftdb", "SELECT COUNT(*) FROM tbl_AdhocTransactionFiles f JOIN tbl_AdhocTransactions t ON t.TransactionID = f.TransactionID WHERE t.TemporaryUserName = ?", name)));
        }

        [Fact]
        public void InvitationAndProblemReportGoToTheSiteSink()
        {
            string name = SiteService.Json("GenerateUsername", "{}").Trim('"');
            // SendMeCopy is false here, so only three mails are expected.
            Assert.Equal(new[] { "true" }, SiteService.Soap("SendEmailNotifications", "TemporaryUserName", name, "TemporaryPassword", "Pw" + name, "To", "a@example.com",
                "From", "me@example.com", "Cc", "", "Bcc", "", "Subject", "Files for you", "Body", "Hello", "AllowUploads", true, "SendMeCopy", false,
                "arTemporaryUploadedFiles", "/Usr/x/one.txt"));
            Assert.Equal("true", SiteService.Json("ReportProblem", "{\"data\":\"broke " + name + "\"}"));
            string[] mails = SiteService.Mails(3, name);
            // The mails are expected in this order: the invitation, the separate password mail,
            // and the problem report to the admin address. The invitation carries a login link but
            // not the password.
            Assert.Contains("https://files.example.com/?user=" + name, mails[0]);
            Assert.DoesNotContain("Pw" + name, mails[0]);
            Assert.Contains("Password for " + name + ": Pw" + name, mails[1]);
            Assert.Contains("To: admin@example.com", mails[2]);
        }

        [Fact]
        public void CreateAccountGivesTheTemporaryUserItsSettings()
        {
            string name = NewAccount();
            User user = UserHelper.GetDetail("AdhocSite", name);
            Assert.True(user.IsActive);
            Assert.True(user.CanExpire);
            // A temporary account expires seven days from today and is rooted at /Usr plus its
            // name.
            Assert.Equal(DateTime.Today.AddDays(7), user.ExpirationDate);
            Assert.Equal("/Usr/" + name, user.HomeFolder);
            // HTTP is inherited and off, while HTTPS is on.
            Assert.True(user.ConnectionsSettings.HTTP.Inherited);
            Assert.False(user.ConnectionsSettings.HTTP.Value);
            Assert.True(user.ConnectionsSettings.HTTPS.Value);
        }

        [Fact]
        public void InvitationGoesToEveryRecipientWithThePasswordApart()
        {
            using (var sink = new SmtpSink())
            {
                // Recipients are comma-separated. Here the To list is a and b, Cc is c, Bcc is d,
                // and uploads and SendMeCopy are both on.
                Assert.True(service.SendEmailNotifications("guest1", "Pass1", "a@example.com,b@example.com", "me@example.com", "c@example.com", "d@example.com",
                    "Files for you", "Hello", true, true, "/Usr/x/one.txt||/Usr/x/two.txt|"));
                // Two messages are sent. The invitation with the file list goes to To, Cc, Bcc
                // and, because of SendMeCopy, the sender. The password mail goes to the other four
                // only.
                Assert.Equal(2, sink.Messages.Count);
                Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com", "me@example.com" }, sink.Recipients[0].OrderBy(r => r).ToArray());
                // The empty segments from '||' and from the trailing '|' are dropped. The list
                // reads 'one.txt, two.txt' with no comma after the last name.
                Assert.Contains("one.txt, two.txt", sink.Messages[0]);
                Assert.DoesNotContain("two.txt,", sink.Messages[0]);
                Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com" }, sink.Recipients[1].OrderBy(r => r).ToArray());
            }
        }

        [Fact]
        public void UploadPreparationGivesTheHomeFolderTheUploadMask()
        {
            string name = NewAccount();
            service.PrepareAccountforTempUpload(name);
            var user = UserHelper.GetDetail("AdhocSite", name);
            user.Connect();
            // Single() requires exactly one permission entry on the home folder, and it belongs to
            // the user itself.
            var permission = user.Connection.GetISite("AdhocSite").GetFolderPermissions("/Usr/" + name).Single();
            Assert.Equal(name, permission.Client);
            // The upload mask allows upload, download and delete, and denies append, rename and
            // listing.
            Assert.True(permission.FileUpload && permission.FileDownload && permission.FileDelete);
            Assert.False(permission.FileAppend || permission.FileRename || permission.DirList);
        }

        [Fact]
        public void PasswordOnlyForAnAuthenticatedCaller()
        {
            // The thread principal is saved and restored, so the identity set here does not reach
            // other tests that run on this thread.
            IPrincipal caller = Thread.CurrentPrincipal;
            try
            {
                // An authenticated Forms identity satisfies the principal demand that refused the
                // site call.
                Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("ab", "Forms"), null);
                string password = service.GeneratePassword("ab");
                Assert.Equal(10, password.Length);
                // The password must not contain the username, compared case-insensitively.
                Assert.DoesNotContain("ab", password.ToLowerInvariant());
            }
            finally
            {
                Thread.CurrentPrincipal = caller;
            }
        }

        [Fact]
        public void AddressAndDomainChecks()
        {
            Assert.False(service.isValidEmailAddress("someone@"));
            Assert.True(service.isValidEmailDomain("x@example.com"));
            // Blocked domains match case-insensitively and through subdomains. notblocked.example,
            // which only ends with the same text, is allowed. A domain with non-ASCII letters is
            // rejected.
            Assert.False(service.isValidEmailDomain("x@blocked.example"));
            Assert.False(service.isValidEmailDomain("x@mail.BLOCKED.example"));
            Assert.False(service.isValidEmailDomain("x@bücher.example"));
            Assert.True(service.isValidEmailDomain("x@notblocked.example"));
        }
    }
}
