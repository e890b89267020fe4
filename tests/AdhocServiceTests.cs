using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldaVel.EFTAdhoc.Services;
using CaldaVel.EFTServices;
using Xunit;

namespace Caldavel.Tests
{
    [Collection("database")]
    public class AdhocServiceTests
    {
        private readonly SATBasic service = new SATBasic();

        private string NewAccount()
        {
            string name = service.GenerateUsername();
            Assert.True(service.CreateAccount(name, "Pw" + name));
            return name;
        }

        [Fact]
        public void GeneratedNamesAndPasswordsFollowTheSettings()
        {
            string name = service.GenerateUsername();
            Assert.Equal(8, name.Length);
            Assert.False(new User("AdhocSite", name).Exist());
            string password = service.GeneratePassword("ab");
            Assert.Equal(10, password.Length);
            Assert.DoesNotContain("ab", password.ToLowerInvariant());
            Assert.NotEqual(password, service.GeneratePassword("ab"));
        }

        [Fact]
        public void CreateAccountMakesTheTemporaryUser()
        {
            string name = NewAccount();
            User user = UserHelper.GetDetail("AdhocSite", name);
            Assert.True(user.IsActive);
            Assert.True(user.CanExpire);
            Assert.Equal(DateTime.Today.AddDays(7), user.ExpirationDate);
            Assert.Equal("/Usr/" + name, user.HomeFolder);
            Assert.True(user.ConnectionsSettings.HTTP.Inherited);
            Assert.False(user.ConnectionsSettings.HTTP.Value);
            Assert.True(user.ConnectionsSettings.HTTPS.Value);
            Assert.True(Directory.Exists("/tmp/eft-standin/AdhocSite/Usr/" + name));
        }

        [Fact]
        public void FinishAccountSavesDetailsAndLogsTheTransaction()
        {
            Db.Recreate("adhoctest");
            string script = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
            Assert.Equal(0, Tool.Run(out _, "-action=CreateScript", "-databaseType=SQLServer", "-scriptDir=" + AppDomain.CurrentDomain.BaseDirectory, "-scriptFile=" + script));
            Db.RunScript("adhoctest", script, true);

            string name = NewAccount();
            EFTAdhoc.finalizeTemporaryUserInformation(name, "Guest One", "visitor", "1", "2", "g@example.com", "x", "y", "z", "none", false);
            User user = UserHelper.GetDetail("AdhocSite", name);
            Assert.Equal("Guest One", user.FullName);
            Assert.Equal("visitor", user.Description);
            Assert.True(user.IsActive);

            var files = new List<EFTFileInfo> { new EFTFileInfo("/Usr/a/report.pdf"), new EFTFileInfo("/Usr/a/data.csv") };
            Assert.True(EFTAdhoc.logTransactionToDatabase("10.1.2.3", name, "pw", EFTAdhoc.GetExpirationDays(), "me@example.com", "you@example.com", "", "", "Subject 'quoted'", "Body", files));
            Assert.Equal("Subject 'quoted'", Db.Scalar("adhoctest", "SELECT Subject FROM tbl_AdhocTransactions WHERE TemporaryUserName = '" + name + "'"));
            Assert.Equal(2L, Convert.ToInt64(Db.Scalar("adhoctest", "SELECT COUNT(*) FROM vw_AdhocTransactionFiles WHERE TemporaryUserName = '" + name + "'")));
        }

        [Fact]
        public void InvitationGoesToEveryRecipientWithThePasswordApart()
        {
            using (var sink = new SmtpSink())
            {
                Assert.True(service.SendEmailNotifications("guest1", "Pass1", "a@example.com,b@example.com", "me@example.com", "c@example.com", "d@example.com",
                    "Files for you", "Hello", true, true, "/Usr/x/one.txt|/Usr/x/two.txt"));
                Assert.True(service.ReportProblem("it broke"));
                Assert.Equal(3, sink.Messages.Count);
                Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com", "me@example.com" }, sink.Recipients[0].OrderBy(r => r).ToArray());
                Assert.Contains("https://files.example.com/?user=guest1", sink.Messages[0]);
                Assert.Contains("one.txt, two.txt", sink.Messages[0]);
                Assert.DoesNotContain("Pass1", sink.Messages[0]);
                Assert.Contains("Pass1", sink.Messages[1]);
                Assert.Equal(new[] { "admin@example.com" }, sink.Recipients[2]);
                Assert.Contains("it broke", sink.Messages[2]);
            }
        }

        [Fact]
        public void UploadPreparationGivesTheHomeFolderTheUploadMask()
        {
            string name = NewAccount();
            service.PrepareAccountforTempUpload(name);
            var user = UserHelper.GetDetail("AdhocSite", name);
            user.Connect();
            var permission = user.Connection.GetISite("AdhocSite").GetFolderPermissions("/Usr/" + name).Single();
            Assert.Equal(name, permission.Client);
            Assert.True(permission.FileUpload && permission.FileDownload && permission.FileDelete);
            Assert.False(permission.FileAppend || permission.FileRename || permission.DirList);
        }

        [Fact]
        public void AddressAndDomainChecks()
        {
            Assert.True(service.isValidEmailAddress("someone@example.com"));
            Assert.False(service.isValidEmailAddress("someone@"));
            Assert.False(service.isValidEmailAddress("some one@example.com"));
            Assert.True(service.isValidEmailDomain("x@example.com"));
            Assert.False(service.isValidEmailDomain("x@blocked.example"));
            Assert.False(service.isValidEmailDomain("x@mail.BLOCKED.example"));
            Assert.False(service.isValidEmailDomain("x@bücher.example"));
            Assert.True(service.isValidEmailDomain("x@notblocked.example"));
            Assert.Equal(new[] { "7", "jo@example.com", "Jo Smith" }, service.GetDisplayEmail("7", "Jo Smith <jo@example.com>"));
        }
    }
}
