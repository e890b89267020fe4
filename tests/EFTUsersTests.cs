/*
 * Tests user handling through UserHelper, User, Site and EFTAdvBool against the site named by
 * SiteName on a running server. Each test makes its own user under a fresh random name, writes it
 * with an UpdateDetail overload or UpdateActiveUserDetail, then reads it back with GetDetail and
 * checks the fields. The only state the tests share is that server-side site, and only the delete
 * test removes a user it made. The last test checks EFTAdvBool on its own, with no server call.
 */
using System;
using System.Linq;
using CaldaVel.EFTServices;
using SFTPCOMINTERFACELib;
using Xunit;

namespace Caldavel.Tests
{
    public class EFTUsersTests
    {
        /// <summary>
        /// Every call in these tests targets this site, so it must already exist on the server.
        /// </summary>
        private const string SiteName = "AdhocSite";

        private static string NewName()
        {
            // The "N" format gives 32 hex digits with no hyphens, so names are "u" plus 10 of
            // them, 11 characters in all, and each test gets a user no other test touches.
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>
        /// Writes a user through the bool-based UpdateDetail overload with fixed values. The first
        /// test reads them back one for one: HTTPS, WTC and SFTP on, FTPS off, and custom fields c1
        /// to c3. Only the active state and the HTTP flag vary by caller.
        /// </summary>
        private static void Save(string name, bool? active, bool http)
        {
            UserHelper.UpdateDetail(SiteName, active, name, "desc", true, "/Usr/" + name, false, true, new DateTime(2030, 5, 6),
                "Secret123", "Full Name", name + "@example.com", http, true, false, true, false, true, true, "c1", "c2", "c3");
        }

        [Fact]
        public void SavedUserLoadsBackWithItsValues()
        {
            string name = NewName();
            Save(name, true, false);
            User user = UserHelper.GetDetail(SiteName, name);
            Assert.Equal("desc", user.Description);
            Assert.Equal("Full Name", user.FullName);
            Assert.Equal(name + "@example.com", user.Email);
            Assert.Equal("c2", user.CustomField2);
            Assert.Equal("/Usr/" + name, user.HomeFolder);
            Assert.True(user.CanExpire);
            Assert.Equal(new DateTime(2030, 5, 6), user.ExpirationDate);
            Assert.True(user.IsActive);
            // A plain bool was passed for the active state, so the enabled flag is an explicit
            // value, not inherited.
            Assert.False(user.Enable.Inherited);
            Assert.True(user.HasHomeFolder.Value);
            Assert.False(user.IsHomeFolderRoot.Value);
            Assert.False(user.ConnectionsSettings.HTTP.Value);
            Assert.True(user.ConnectionsSettings.HTTPS.Value);
            Assert.True(user.ConnectionsSettings.WTC.Value);
            Assert.False(user.ConnectionsSettings.FTPS.Value);
            Assert.True(user.ConnectionsSettings.SFTP.Value);
        }

        [Fact]
        public void InheritedValuesComeFromTheSettingsLevel()
        {
            string name = NewName();
            // As the last test shows, this pair maps to SFTPAdvBool_TRUE_OVERRIDABLE: the flag is
            // marked inherited, so its value comes from the settings level.
            var inherited = new EFTAdvBool(false, true);
            var off = new EFTAdvBool(false, false);
            // The cast picks the EFTAdvBool overload over the bool one. The custom fields are
            // passed as null.
            UserHelper.UpdateDetail(SiteName, (EFTAdvBool?)inherited, name, "d", off, "", off, off, DateTime.Today, "pw", "F", "e@example.com",
                inherited, inherited, off, off, off, off, false, null, null, null);
            User user = UserHelper.GetDetail(SiteName, name);
            Assert.True(user.Enable.Inherited);
            Assert.True(user.IsActive);
            Assert.True(user.ConnectionsSettings.HTTP.Inherited);
            // HTTP and HTTPS were both passed as inherited, yet they read back differently: the
            // value is taken from the settings level, not from what was sent.
            Assert.False(user.ConnectionsSettings.HTTP.Value);
            Assert.True(user.ConnectionsSettings.HTTPS.Inherited && user.ConnectionsSettings.HTTPS.Value);
            // FTP was passed as an explicit off, so it is not inherited.
            Assert.False(user.ConnectionsSettings.FTP.Inherited);
            Assert.False(user.CanExpire);

            // The obsolete form leaves the enabled state inherited.
#pragma warning disable 618
            UserHelper.UpdateDetail(SiteName, name, "d2", false, "", false, false, DateTime.Today, "", "F", "e@example.com", true, true, true, true, true, true, false);
#pragma warning restore 618
            user = UserHelper.GetDetail(SiteName, name);
            Assert.True(user.Enable.Inherited);
            // The changed description shows that the obsolete overload wrote the user and did not
            // only skip the enabled state.
            Assert.Equal("d2", user.Description);

            // A user made on the server itself has no expiration date of its own.
            string made = NewName();
            var server = new CIServer();
            // Connects to the server's admin interface directly, bypassing UserHelper, so the user
            // is made without any expiration set through this code.
            server.ConnectEx("127.0.0.1", 1100, "admin", "adminpass");
            server.GetSite(SiteName).CreateUserEx(made, "pw", 0, "", "", false, false, null, SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
            user = UserHelper.GetDetail(SiteName, made);
            Assert.False(user.CanExpire);
            // With no expiration date on the server, GetDetail leaves ExpirationDate at
            // default(DateTime).
            Assert.Equal(default(DateTime), user.ExpirationDate);
        }

        [Fact]
        public void UpdateActiveUserDetailEnablesAndChangesOnlyWhatItNames()
        {
            string name = NewName();
            // The user starts inactive with HTTP on.
            Save(name, false, true);
            Assert.False(UserHelper.GetDetail(SiteName, name).IsActive);
            // This overload takes no custom fields, so the check that custom field 1 is still c1
            // shows they survive the update.
            UserHelper.UpdateActiveUserDetail(SiteName, name, "new", true, "/Usr/" + name, false, true, new DateTime(2031, 1, 1), "",
                "New Name", "n@example.com", true, true, false, true, false, true, true);
            User user = UserHelper.GetDetail(SiteName, name);
            Assert.True(user.IsActive);
            Assert.Equal("New Name", user.FullName);
            Assert.Equal(new DateTime(2031, 1, 1), user.ExpirationDate);
            Assert.Equal("c1", user.CustomField1);
        }

        [Fact]
        public void MissingUserIsReportedAndDeleteRemovesUser()
        {
            string name = NewName();
            // GetDetail and Delete both throw ApplicationException for a missing user, while Exist
            // only returns false.
            Assert.Throws<ApplicationException>(() => UserHelper.GetDetail(SiteName, name));
            Assert.Throws<ApplicationException>(() => new User(SiteName, name).Delete());
            Assert.False(new User(SiteName, name).Exist());
            Save(name, true, true);
            Assert.True(new User(SiteName, name).Exist());
            // Even with both flags false, the list includes the new user by name.
            Assert.Contains(UserHelper.GetAllUsers(SiteName, false, false), u => u.UserName == name);
            // With both flags true, the listed entry also carries the saved full name and the
            // connection settings.
            User listed = UserHelper.GetAllUsers(SiteName, true, true).Single(u => u.UserName == name);
            Assert.Equal("Full Name", listed.FullName);
            Assert.True(listed.ConnectionsSettings.HTTP.Value);
            new User(SiteName, name).Delete();
            Assert.False(new User(SiteName, name).Exist());

            // This user is never saved. An unknown settings template makes SaveGeneralSettings
            // throw ArgumentException.
            var unsaved = new User(SiteName, NewName()) { Password = "pw", UserSettingTemplate = "No such level" };
            Assert.Throws<ArgumentException>(() => unsaved.SaveGeneralSettings());
            Assert.DoesNotContain(new Site(SiteName).GetAllUserNames(), n => n == name);
        }

        [Fact]
        public void AdvBoolInheritanceWinsAndOnlyOneIsTrue()
        {
            Assert.Equal(SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE, new EFTAdvBool(false, true).GetValue());
            Assert.Equal(SFTPAdvBool.SFTPAdvBool_TRUE, new EFTAdvBool(true, false).GetValue());
            Assert.Equal(SFTPAdvBool.SFTPAdvBool_FALSE, new EFTAdvBool(false, false).GetValue());
            var b = new EFTAdvBool();
            // After SetValue(2, false) the value reads false. After SetValue(1, true) both value
            // and inherited read true.
            b.SetValue(2, false);
            Assert.False(b.Value);
            b.SetValue(1, true);
            Assert.True(b.Value && b.Inherited);
            // TransformValue changes b itself as well as returning a value, so afterwards both b
            // and the result read false.
            EFTAdvBool copy = b.TransformValue(false, false);
            Assert.False(copy.Value || b.Value);
        }
    }
}
