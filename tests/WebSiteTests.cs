/*
 * Browser tests of the admin page adhocadmin.aspx, and a plain HTTP test of expiredversion.aspx.
 * AdminSite is an xUnit class fixture: all tests in WebSiteTests share one headless Chromium and
 * one saved copy of web.config, which Dispose writes back. Because of that sharing, each test sees
 * the web.config changes of earlier tests. A test drives the page by element ids, posts back
 * through PostBack, and then checks both the keys saved in web.config, read through Setting, and
 * what the page shows when opened again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using Xunit;

namespace Caldavel.Tests
{
    /// <summary>
    /// Headless Chromium on the site that ./start-services.sh web runs (http://127.0.0.1:8080/). The
    /// admin page saves into web/web.config; the file is put back when the tests end.
    /// </summary>
    public sealed class AdminSite : IDisposable
    {
        public const string Url = "http://127.0.0.1:8080/";
        /// <summary>
        /// The folder is resolved relative to the test output directory, three levels up.
        /// </summary>
        public static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../web"));
        public static readonly string WebConfig = Path.Combine(Folder, "web.config");
        /// <summary>
        /// This is read once, when the fixture is built before any test runs, so Dispose can
        /// restore the file as it was.
        /// </summary>
        private readonly string original = File.ReadAllText(WebConfig);
        public readonly IWebDriver Driver;

        public AdminSite()
        {
            var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
            // --no-sandbox lets Chromium start where its sandbox is unavailable, for example when
            // running as root. The other flags stop background network traffic and updates during
            // the tests.
            options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync");
            Driver = new ChromeDriver(ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver"), options);
            // With the implicit wait, every FindElement retries for up to ten seconds before
            // throwing. Lookups wait for late elements, but a lookup of an absent element costs
            // the full ten seconds.
            Driver.Manage().Timeouts().ImplicitWait = TimeSpan.FromSeconds(10);
        }

        public void Dispose()
        {
            Driver.Quit();
            // Runs after the browser quits and restores web.config even if tests failed.
            File.WriteAllText(WebConfig, original);
        }

        public void Open(string tab)
        {
            // A plain GET gives a fresh page with no post-back state. A tab, if given, is then
            // opened through its post-back link.
            Driver.Navigate().GoToUrl(Url + "adhocadmin.aspx");
            if (tab != null)
                PostBack(tab);
        }

        /// <summary>Clicks a link or button that posts the page back and waits for the new page.</summary>
        public void PostBack(string id)
        {
            var script = (IJavaScriptExecutor)Driver;
            // A navigation replaces the window object and drops this flag, so Loaded can tell the
            // new page from the old one.
            script.ExecuteScript("window.beforePostBack = true;");
            Driver.FindElement(By.Id(id)).Click();
            // Polls up to 300 times, 100 ms apart, about 30 seconds. If client-side validation
            // stops the post back, the flag stays and this times out, so tests that expect
            // validation call Click directly.
            for (int i = 0; !Loaded(script); i++)
            {
                if (i == 300)
                    throw new TimeoutException(id + " did not post back");
                Thread.Sleep(100);
            }
            // Waits up to five seconds while the jqmAlert box is shown. The element must exist on
            // the page, or the lookup throws after the implicit wait.
            for (int i = 0; i < 50 && this["jqmAlert"].Displayed; i++)
                Thread.Sleep(100);
        }

        /// <summary>True once the page that was marked before the post back is replaced and the new one is loaded.</summary>
        private static bool Loaded(IJavaScriptExecutor script)
        {
            // A script run during navigation can throw, and that counts as not yet loaded.
            try { return (bool)script.ExecuteScript("return !window.beforePostBack && document.readyState == 'complete';"); }
            catch (WebDriverException) { return false; }
        }

        /// <summary>
        /// Each access makes a new lookup, so no element reference outlives a post back.
        /// </summary>
        public IWebElement this[string id] { get { return Driver.FindElement(By.Id(id)); } }

        /// <summary>
        /// Reads the DOM property, which is the current text in the field, not the attribute from
        /// the page source.
        /// </summary>
        public string Value(string id) { return this[id].GetDomProperty("value"); }

        /// <summary>
        /// A null or any other value counts as not read-only.
        /// </summary>
        public bool ReadOnly(string id) { return string.Equals(this[id].GetDomProperty("readOnly"), "true", StringComparison.OrdinalIgnoreCase); }

        public void Type(string id, string text)
        {
            this[id].Clear();
            this[id].SendKeys(text);
        }

        /// <summary>
        /// The value is put into the CSS selector as is, so it must not contain a single quote.
        /// </summary>
        public void Choose(string id, string value)
        {
            Driver.FindElement(By.CssSelector("#" + id + " option[value='" + value + "']")).Click();
        }

        /// <summary>
        /// Clicks only when the state differs, so calling it twice has no extra effect. Passing
        /// false for a selected radio button clicks it, which leaves it selected.
        /// </summary>
        public void Check(string id, bool on)
        {
            if (this[id].Selected != on)
                this[id].Click();
        }

        public static string Setting(string key)
        {
            // Reloads the file on every call. It takes the first add element with the key anywhere
            // in the document, and throws InvalidOperationException if there is none. A missing
            // value attribute reads as "".
            var add = XDocument.Load(WebConfig).Descendants("add").First(a => (string)a.Attribute("key") == key);
            return (string)add.Attribute("value") ?? "";
        }
    }

    public class WebSiteTests : IClassFixture<AdminSite>
    {
        /// <summary>
        /// The order matches the stored mask with its sixth character, index 5, removed. That
        /// character has no checkbox.
        /// </summary>
        private static readonly string[] Permissions =
            { "Upload", "Download", "Append", "Delete", "Rename", "CreateFolder", "DeleteFolder", "ShowFilesAndFolders", "ShowHiddenFiles", "ShowReadOnlyFiles" };
        private readonly AdminSite site;

        /// <summary>
        /// xUnit passes the one shared fixture to each test instance.
        /// </summary>
        public WebSiteTests(AdminSite site)
        {
            this.site = site;
        }

        [Fact]
        public void GeneralTab_SavesIntoWebConfigAndShowsAgain()
        {
            site.Open(null);
            Assert.Equal(AdminSite.Setting("EFTServerIPAddress"), site.Value("EFTServerIPAddress"));
            site.Type("EFTSite", "OtherSite");
            site.Choose("SMTPAuthenticate", "cdoBasic");
            // A DOMAIN\name entry is saved split in two: the domain to SMTPDomain and the name to
            // SendUserName.
            site.Type("SendUserName", "CORP\\mailer");
            site.Type("SendPassword", "s3cret");
            site.PostBack("btnSaveGeneral");

            Assert.Equal("OtherSite", AdminSite.Setting("EFTSite"));
            Assert.Equal("CORP", AdminSite.Setting("SMTPDomain"));
            Assert.Equal("mailer", AdminSite.Setting("SendUserName"));
            // The password is stored as Base64 of its UTF-8 bytes.
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("s3cret")), AdminSite.Setting("SendPassword"));
            site.Open(null);
            Assert.Equal("OtherSite", site.Value("EFTSite"));
            Assert.Equal("CORP\\mailer", site.Value("SendUserName"));
            // On reload the page joins domain and user again but leaves the password field empty.
            Assert.Equal("", site.Value("SendPassword"));
        }

        [Fact]
        public void AdvancedTab_EmailFilteringLists()
        {
            site.Open("lBtnAdvanced");
            Assert.Equal(AdminSite.Setting("FileServerHostURL"), site.Value("FileServerHostURL"));
            site.Type("FileServerHostURL", "https://bücher.example:8443");
            site.Check("RadioWhiteList", true);
            site.Type("DestinationDomainBox", "example.com,müller.de");
            site.PostBack("btnSaveAdvanced");
            Assert.Equal("True", AdminSite.Setting("EnableEmailFiltering"));
            // Domains are saved with non-ASCII labels in IDNA ASCII form. The list that was not
            // chosen is saved as "*".
            Assert.Equal("example.com,xn--mller-kva.de", AdminSite.Setting("WhiteListDestinationDomain"));
            Assert.Equal("*", AdminSite.Setting("BlackListDestinationDomain"));

            site.Open("lBtnLDAP");
            site.PostBack("btnSaveLDAP");
            // After the LDAP tab saves, the stored URL holds the host in IDNA form, while the
            // Advanced tab shows it in Unicode again.
            Assert.Equal("https://xn--bcher-kva.example:8443", AdminSite.Setting("FileServerHostURL"));

            site.Open("lBtnAdvanced");
            Assert.Equal("https://bücher.example:8443", site.Value("FileServerHostURL"));
            Assert.Equal("example.com,müller.de", site.Value("DestinationDomainBox"));
            Assert.True(site["RadioWhiteList"].Selected);
            site.Check("RadioBlackList", true);
            site.PostBack("btnSaveAdvanced");
            Assert.Equal("*", AdminSite.Setting("WhiteListDestinationDomain"));
            Assert.Equal("example.com,xn--mller-kva.de", AdminSite.Setting("BlackListDestinationDomain"));

            // A list of only "*" turns filtering off. The white list is then saved as "*" and the
            // black list as empty.
            site.Type("DestinationDomainBox", "*");
            site.PostBack("btnSaveAdvanced");
            Assert.Equal("False", AdminSite.Setting("EnableEmailFiltering"));
            Assert.Equal("*", AdminSite.Setting("WhiteListDestinationDomain"));
            Assert.Equal("", AdminSite.Setting("BlackListDestinationDomain"));
        }

        [Fact]
        public void SecurityPolicyTab_PermissionMasksToAndFromCheckBoxes()
        {
            site.Open("lBtnSecurityPolicy");
            foreach (string mask in new[] { "DefaultPermissionMask", "UploadPermissionMask" })
            {
                string stored = AdminSite.Setting(mask);
                string shown = string.Concat(Permissions.Select(p => site[mask + "_" + p].Selected ? "x" : "-"));
                // For each mask, the checkboxes must show the stored mask without its sixth
                // character, with x for checked and - for unchecked.
                Assert.Equal(stored.Remove(5, 1), shown);
            }
            foreach (string p in Permissions)
            {
                // Default mask: Download plus the three Show permissions. Upload mask: Upload,
                // CreateFolder and DeleteFolder. With index 5 put back as '-', these give
                // "-x------xxx" and "x-----xx---".
                site.Check("DefaultPermissionMask_" + p, p.StartsWith("Show") || p == "Download");
                site.Check("UploadPermissionMask_" + p, p.EndsWith("Folder") || p == "Upload");
            }
            site.Type("Expirydays", "30");
            site.PostBack("btnSaveSecurityPolicy");

            Assert.Equal("-x------xxx", AdminSite.Setting("DefaultPermissionMask"));
            Assert.Equal("x-----xx---", AdminSite.Setting("UploadPermissionMask"));
            Assert.Equal("30", AdminSite.Setting("Expirydays"));
            site.Open("lBtnSecurityPolicy");
            Assert.True(site["UploadPermissionMask_DeleteFolder"].Selected);
            Assert.False(site["UploadPermissionMask_Download"].Selected);
        }

        [Fact]
        public void LdapTab_SwitchEnablesFieldsAndSaves()
        {
            site.Open("lBtnLDAP");
            site.Check("SetFromFieldWithEmail", false);
            site.PostBack("btnSaveLDAP");
            Assert.Equal("False", AdminSite.Setting("SetFromFieldWithEmail"));
            // After saving with the switch off, the reloaded page shows Scope and LockFromField
            // disabled.
            Assert.False(site["Scope"].Enabled);
            Assert.False(site["LockFromField"].Enabled);

            site.Check("SetFromFieldWithEmail", true);
            // Checking the switch enables Scope at once, with no post back.
            Assert.True(site["Scope"].Enabled);
            site.Check("LockFromField", true);
            site.Type("SearchFilter", "(mail={0})");
            site.Choose("Scope", "OneLevel");
            site.PostBack("btnSaveLDAP");
            Assert.Equal("True", AdminSite.Setting("LockFromField"));
            Assert.Equal("(mail={0})", AdminSite.Setting("SearchFilter"));
            Assert.Equal("OneLevel", AdminSite.Setting("Scope"));
            site.Open("lBtnLDAP");
            Assert.True(site["SetFromFieldWithEmail"].Selected);
            Assert.Equal("OneLevel", site.Value("Scope"));
        }

        [Fact]
        public void ClientScript_RequiredFieldHelpAndSwitches()
        {
            site.Open(null);
            string before = File.ReadAllText(AdminSite.WebConfig);
            site.Type("EFTServerPort", "");
            // Clicked directly, not through PostBack, because validation stops the post back and
            // PostBack would time out.
            site["btnSaveGeneral"].Click();
            Assert.True(site["callout_rfvEFTServerPort"].Displayed);
            Assert.Contains("Enter the EFT Server port.", site["callout_rfvEFTServerPort"].Text);
            // A blocked save leaves web.config exactly as it was.
            Assert.Equal(before, File.ReadAllText(AdminSite.WebConfig));

            site["SMTPServer"].Click();
            // Clicking a field shows only its own help entry.
            Assert.True(site["help_SMTPServer"].Displayed);
            Assert.False(site["help_EFTSite"].Displayed);

            site.Choose("SMTPAuthenticate", "cdoAnonymous");
            // Anonymous authentication makes the user name read-only, and NTLM makes the password
            // editable. Log level 0 makes the log path read-only, and level 4 does not.
            Assert.True(site.ReadOnly("SendUserName"));
            site.Choose("SMTPAuthenticate", "cdoNTLM");
            Assert.False(site.ReadOnly("SendPassword"));
            site.Choose("LogLevel", "0");
            Assert.True(site.ReadOnly("LogPath"));
            site.Choose("LogLevel", "4");
            Assert.False(site.ReadOnly("LogPath"));

            site.Open("lBtnAdvanced");
            site.Choose("EmailBehavior", "1");
            Assert.True(site.ReadOnly("PasswordEmailOffset"));
            site.Choose("EmailBehavior", "4");
            Assert.False(site.ReadOnly("PasswordEmailOffset"));

            // The tab was opened by a post back: its required fields are still checked.
            site.Type("FileServerHostURL", "");
            site["btnSaveAdvanced"].Click();
            Assert.True(site["callout_rfvFileServerHostURL"].Displayed);
            Assert.Equal(before, File.ReadAllText(AdminSite.WebConfig));
        }

        [Fact]
        public void NoHelp_ListsKeysWithoutHelpEntry()
        {
            site.Driver.Navigate().GoToUrl(AdminSite.Url + "adhocadmin.aspx?nohelp=1");
            // With nohelp=1 the page lists, in exWindow, the keys that have no help entry.
            string listed = site["exWindow"].Text;
            Assert.Contains("EnableEmailFiltering", listed);
            Assert.DoesNotContain("EFTServerPort", listed);
        }

        [Fact]
        public void SaveError_IsShownAndWrittenToErrorLog()
        {
            string log = Path.Combine(AdminSite.Folder, "App_Data", "errors.log");
            // Only text written after this length is searched, so earlier errors in the log do not
            // count.
            long length = File.Exists(log) ? new FileInfo(log).Length : 0;
            site.Open("lBtnLDAP");
            // The immutable flag makes every write to web.config fail, so the save fails. The flag
            // is removed in finally so the fixture can restore the file later.
            Chattr("+i");
            try { site.PostBack("btnSaveLDAP"); }
            finally { Chattr("-i"); }

            Assert.Contains("An error occurred", site["exWindow"].Text);
            Assert.Contains("web.config", site["exWindow"].Text);
            Assert.Contains("UnauthorizedAccessException", File.ReadAllText(log).Substring((int)length));
        }

        private static void Chattr(string flag)
        {
            // Waits for chattr to finish, so the flag is set or cleared before the next step. Its
            // exit code is not checked.
            using (var process = Process.Start("chattr", flag + " " + AdminSite.WebConfig))
                process.WaitForExit();
        }

        [Fact]
        public void ExpiredPage_TextByQueryString()
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                const string trial = "Caldavel Ad Hoc Transfer Module is in Trial Mode, which limits the application to 10 transactions.";
                Assert.Contains(trial, client.DownloadString(AdminSite.Url + "expiredversion.aspx"));
                Assert.Contains("Your message has been sent succesfully!", client.DownloadString(AdminSite.Url + "expiredversion.aspx?op=1&x=2"));
                // The same two query parameters in the other order give the trial text, so the
                // page depends on how the query string is ordered, not only on the op value.
                string other = client.DownloadString(AdminSite.Url + "expiredversion.aspx?x=2&op=1");
                Assert.Contains(trial, other);
                Assert.DoesNotContain("sent succesfully", other);
            }
        }
    }
}
