using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CaldaVel.EFTAdhoc.Common;
using CaldaVel.EFTServices;
using Settings = CaldaVel.EFTAdhoc.Common.Configuration.Adhoc;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
    /// The Ad Hoc module's work: temporary accounts on the EFT Server, their invitation emails,
    /// the transaction log and the address checks, all as the satConfiguration settings say.
    /// </summary>
    public static class EFTAdhoc
    {
        /// <summary>
        /// This set has 32 characters, so b % 32 in Random picks each one equally often from a byte
        /// (256 = 8 × 32).
        /// </summary>
        private const string UserNameChars = "abcdefghijkmnpqrstuvwxyz23456789";
        private const string PasswordChars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
        private const int PasswordLength = 10;

        /// <summary>
        /// Mails the data from SystemEmail to AdministratorEmail. Any failure, including a bad
        /// address or an SMTP error, is logged and reported as false.
        /// </summary>
        public static Boolean ReportProblem(string data)
        {
            try
            {
                var message = new MailMessage(Settings.Setting("SystemEmail"), Settings.Setting("AdministratorEmail"), "Ad Hoc Transfer problem report", data);
                Send(message);
                return true;
            }
            catch (Exception ex)
            {
                GlobalFunction.Log("ReportProblem failed: " + ex, LogLevelTypes.Error);
                return false;
            }
        }

        /// <summary>A random name of TempUserNameLength characters that no user of the site has.</summary>
        public static String GenerateTemporaryAccount()
        {
            // A missing or non-numeric TempUserNameLength throws. The site's user names are
            // fetched once, before the loop starts.
            int length = int.Parse(Settings.Setting("TempUserNameLength"), CultureInfo.InvariantCulture);
            List<string> existing = new Site(Settings.EFTSite).GetAllUserNames();
            string name;
            // Draws again until the name is unused, ignoring case. A length of 6 gives 32^6 =
            // 1,073,741,824 possible names.
            do
            {
                name = Random(UserNameChars, length);
            }
            while (existing.Contains(name, StringComparer.OrdinalIgnoreCase));
            return name;
        }

        /// <summary>A random password that does not contain the user's name.</summary>
        public static String GeneratePassword(string username)
        {
            string password;
            do
            {
                password = Random(PasswordChars, PasswordLength);
            }
            while (!string.IsNullOrEmpty(username) && password.IndexOf(username, StringComparison.OrdinalIgnoreCase) >= 0);
            return password;
        }

        public static int GetExpirationDays()
        {
            // Throws when Expirydays is missing or is not a number.
            return int.Parse(Settings.Setting("Expirydays"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Makes the user on the configured site and settings level, enabled, expiring after
        /// Expirydays, with its own home folder; the protocols are inherited from the level.
        /// </summary>
        public static void createTemporaryUser(String TemporaryUserName, String TemporaryPassword)
        {
            User user = new User(Settings.EFTSite, TemporaryUserName);
            user.Password = TemporaryPassword;
            user.Passwordtype = PasswordType.Clear;
            user.Description = "Ad Hoc temporary account";
            user.UserSettingTemplate = Settings.SettingsLevel;
            // EFTAdvBool(value, inherited): these three flags are set on the user itself rather
            // than inherited.
            user.Enable = new EFTAdvBool(true, false);
            user.Expire = new EFTAdvBool(true, false);
            // The date counts from today's local date. For example, Expirydays 14 gives midnight
            // 14 days from today.
            user.ExpirationDate = DateTime.Today.AddDays(GetExpirationDays());
            user.HasHomeFolder = new EFTAdvBool(true, false);
            user.IsHomeFolderRoot = new EFTAdvBool(true, false);
            // With AutoAssignFolder on, SaveGeneralSettings also tries to create this folder; a
            // failure there is only logged.
            user.HomeFolder = "/Usr/" + TemporaryUserName;
            user.AutoAssignFolder = true;
            // (true, true) marks each protocol as inherited, and SaveConnectionSettings sends that
            // as TRUE_OVERRIDABLE.
            EFTAdvBool inherited = new EFTAdvBool(true, true);
            user.ConnectionsSettings = new UserConnectionsSettingsData { HTTP = inherited, HTTPS = inherited, FTP = inherited, FTPS = inherited, SFTP = inherited, WTC = inherited };
            // Save creates the user if it does not exist, then writes the protocol settings.
            user.Save();
            GlobalFunction.Log("Temporary user created: " + TemporaryUserName, LogLevelTypes.Information);
        }

        /// <summary>Saves the user's details over its loaded settings; AllowUploads opens its folder for uploads.</summary>
        public static void finalizeTemporaryUserInformation(String TemporaryUserName, String FullName, String Description, String Phone, String Fax,
            String Email, String Custom1, String Custom2, String Custom3, String Comments, Boolean AllowUploads)
        {
            // In SaveGeneralSettings, a null FullName, Description or Email and an empty custom
            // field leave the server's value as it is.
            User user = UserHelper.GetDetail(Settings.EFTSite, TemporaryUserName);
            user.FullName = FullName;
            user.Description = Description;
            user.Phone = Phone;
            user.Fax = Fax;
            user.Email = Email;
            user.CustomField1 = Custom1;
            user.CustomField2 = Custom2;
            user.CustomField3 = Custom3;
            user.Comments = Comments;
            user.SaveGeneralSettings();
            if (AllowUploads)
                PrepareAccountforTempUpload(TemporaryUserName);
        }

        /// <summary>Gives the user's home folder the permissions of UploadPermissionMask.</summary>
        public static void PrepareAccountforTempUpload(String TemporaryUserName)
        {
            User user = UserHelper.GetDetail(Settings.EFTSite, TemporaryUserName);
            // The mask must be at least 11 characters long, or indexing throws
            // IndexOutOfRangeException. Only a lowercase 'x' grants a permission.
            string mask = Settings.Setting("UploadPermissionMask");
            // The finally releases this session even when the mask or a server call throws.
            user.Connect();
            try
            {
                var site = user.Connection.GetISite(Settings.EFTSite);
                var permission = site.GetBlankPermission(user.HomeFolder, TemporaryUserName);
                // Mask positions as the admin page writes them; position 5 is unused.
                permission.FileUpload = mask[0] == 'x';
                permission.FileDownload = mask[1] == 'x';
                permission.FileAppend = mask[2] == 'x';
                permission.FileDelete = mask[3] == 'x';
                permission.FileRename = mask[4] == 'x';
                permission.DirCreate = mask[6] == 'x';
                permission.DirDelete = mask[7] == 'x';
                permission.DirList = mask[8] == 'x';
                permission.DirShowHidden = mask[9] == 'x';
                permission.DirShowReadOnly = mask[10] == 'x';
                site.SetPermission(permission);
            }
            finally
            {
                user.Close();
            }
        }

        /// <summary>
        /// Sends the invitation to To, Cc and Bcc (the sender gets a blind copy on SendMeCopy).
        /// EmailBehavior: 1 puts the name and password in the invitation; 2 sends the password to
        /// the recipients, 3 to the sender, 4 to both, in a second email PasswordEmailOffset
        /// seconds later; any other value sends no password.
        /// </summary>
        public static void sendEmailNotifications(String TemporaryUserName, String TemporaryPassword, String To, String From, String Cc, String Bcc,
            String Subject, String Body, Boolean AllowUploads, Boolean SendMeCopy, List<EFTFileInfo> lstTempUploadedFiles)
        {
            // Only the exact text "True", in any case, selects the HTML format.
            bool html = string.Equals(Settings.Setting("EmailTemplateFormat"), "True", StringComparison.OrdinalIgnoreCase);
            string behavior = Settings.Setting("EmailBehavior");
            string newLine = html ? "<br />" + Environment.NewLine : Environment.NewLine;
            // URLPattern is a format string: {0} is FileServerHostURL and {1} is the user name.
            // For example, "{0}/u/{1}" with host "files" and user "abc" gives "files/u/abc".
            string link = string.Format(CultureInfo.InvariantCulture, Settings.Setting("URLPattern"), Settings.Setting("FileServerHostURL"), TemporaryUserName);

            // For HTML, the caller's body is encoded so it shows as literal text, and lines are
            // joined with <br />.
            var text = new StringBuilder(html ? WebUtility.HtmlEncode(Body) : Body).Append(newLine).Append(newLine);
            text.Append("Files: ").Append(link).Append(newLine);
            if (lstTempUploadedFiles.Count > 0)
                text.Append("Shared files: ").Append(string.Join(", ", lstTempUploadedFiles.Select(f => f.FileName))).Append(newLine);
            if (AllowUploads)
                text.Append("You may upload files to this account.").Append(newLine);
            text.Append("Username: ").Append(TemporaryUserName).Append(newLine);
            if (behavior == "1")
                text.Append("Password: ").Append(TemporaryPassword).Append(newLine);
            text.Append("The account expires in ").Append(GetExpirationDays()).Append(" days.");

            MailMessage invitation = NewMessage(From, To, Cc, Bcc, Subject, text.ToString(), html);
            // The sender's copy goes as Bcc, so the other recipients do not see it.
            if (SendMeCopy)
                invitation.Bcc.Add(From);
            Send(invitation);

            if (behavior == "2" || behavior == "3" || behavior == "4")
            {
                int offset;
                // A missing or bad offset leaves 0, so the password email follows at once.
                // Otherwise the calling thread blocks for the whole offset.
                int.TryParse(Settings.Setting("PasswordEmailOffset"), out offset);
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(offset));
                // Behavior 3 mails only the sender, without Cc or Bcc. Behavior 4 adds the sender
                // to the To list.
                string recipients = behavior == "3" ? From : behavior == "4" ? To + "," + From : To;
                // The password email is always plain text, whatever EmailTemplateFormat says.
                Send(NewMessage(From, recipients, behavior == "3" ? "" : Cc, behavior == "3" ? "" : Bcc, Subject + " (password)",
                    "Password for " + TemporaryUserName + ": " + TemporaryPassword, false));
            }
        }

        /// <summary>
        /// Logs the transaction and its files to the database named by the AdhocDatabase connection
        /// string; false when it could not be written.
        /// </summary>
        public static Boolean logTransactionToDatabase(String ClientIP, String TemporaryUserName, String TemporaryPassword, int ExpirationDays,
            String From, String To, String Cc, String Bcc, String Subject, String Body, List<EFTFileInfo> lstTempUploadedFiles)
        {
            try
            {
                ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["AdhocDatabase"];
                // A missing AdhocDatabase entry leaves settings null. The resulting exception is
                // caught below and reported as false.
                DbProviderFactory factory = DbProviderFactories.GetFactory(settings.ProviderName);
                using (DbConnection connection = factory.CreateConnection())
                {
                    connection.ConnectionString = settings.ConnectionString;
                    connection.Open();
                    // Both inserts share one transaction. A failure before Commit disposes it
                    // uncommitted, which rolls it back, so nothing is kept.
                    using (DbTransaction transaction = connection.BeginTransaction())
                    {
                        // This GUID string links the file rows to their transaction row.
                        string id = Guid.NewGuid().ToString();
                        // The ? markers are bound by position, so the values must follow the
                        // column list's order.
                        Execute(connection, transaction,
                            "INSERT INTO tbl_AdhocTransactions (TransactionID, Time_stamp, ClientIP, TemporaryUserName, TemporaryPassword, ExpirationDays, SenderEmail, ToEmail, CcEmail, BccEmail, Subject, Body) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                            id, DateTime.Now, ClientIP, TemporaryUserName, TemporaryPassword, ExpirationDays, From, To, Cc, Bcc, Subject, Body);
                        foreach (EFTFileInfo file in lstTempUploadedFiles)
                            Execute(connection, transaction, "INSERT INTO tbl_AdhocTransactionFiles (TransactionID, FileName) VALUES (?, ?)", id, file.FullPath);
                        transaction.Commit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                GlobalFunction.Log("logTransactionToDatabase failed: " + ex, LogLevelTypes.Error);
                return false;
            }
        }

        /// <summary>[0] the display name, [1] the address of "Name &lt;address&gt;" or a bare address.</summary>
        public static string[] GetFriendlyName(string email)
        {
            MailAddress address = new MailAddress(email.Trim());
            return new[] { string.IsNullOrEmpty(address.DisplayName) ? address.User : address.DisplayName, address.Address };
        }

        public static Boolean isValidEmailAddress(String email)
        {
            return !string.IsNullOrEmpty(email) && Regex.IsMatch(email.Trim(), @"^[^@\s<>(),;:""]+@[^@\s<>(),;:""]+\.[^@\s<>(),;:""]+$");
        }

        /// <summary>
        /// With EnableEmailFiltering on, the address's domain must be in WhiteListDestinationDomain
        /// (unless it is "*") and not in BlackListDestinationDomain (unless it is "*"); lists are
        /// comma separated, in punycode, and a listed domain covers its subdomains.
        /// </summary>
        public static Boolean isValidEmailDomain(String email)
        {
            if (!string.Equals(Settings.Setting("EnableEmailFiltering"), "True", StringComparison.OrdinalIgnoreCase))
                return true;
            // The domain is converted to punycode and lowercased so it can be compared with the
            // lists. For example, "Sub.Example.ORG" becomes "sub.example.org". An address without
            // '@' throws.
            string domain = new IdnMapping().GetAscii(GetFriendlyName(email)[1].Split('@')[1]).ToLowerInvariant();
            string white = Settings.Setting("WhiteListDestinationDomain").Trim();
            string black = Settings.Setting("BlackListDestinationDomain").Trim();
            // An empty whitelist matches nothing, so with filtering on and
            // WhiteListDestinationDomain empty, every address is refused.
            if (white != "*" && !InList(domain, white))
                return false;
            // An empty blacklist blocks nothing.
            return black == "*" || !InList(domain, black);
        }

        private static bool InList(string domain, string list)
        {
            return list.Split(',').Select(d => d.Trim().ToLowerInvariant()).Where(d => d.Length > 0)
                .Any(d => domain == d || domain.EndsWith("." + d, StringComparison.Ordinal));
        }

        private static void Execute(DbConnection connection, DbTransaction transaction, string sql, params object[] values)
        {
            using (DbCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                foreach (object value in values)
                {
                    DbParameter parameter = command.CreateParameter();
                    // A null is sent as DBNull, because providers do not accept null as a
                    // parameter value.
                    parameter.Value = value ?? (object)DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }

        private static MailMessage NewMessage(string from, string to, string cc, string bcc, string subject, string body, bool html)
        {
            var message = new MailMessage { From = new MailAddress(from), Subject = subject, Body = body, IsBodyHtml = html };
            AddAll(message.To, to);
            AddAll(message.CC, cc);
            AddAll(message.Bcc, bcc);
            return message;
        }

        private static void AddAll(MailAddressCollection into, string list)
        {
            // Addresses may be split by commas or semicolons. Blanks are skipped, a null list adds
            // nothing, and a malformed address makes Add throw.
            foreach (string address in (list ?? "").Split(',', ';'))
            {
                if (address.Trim().Length > 0)
                    into.Add(address.Trim());
            }
        }

        /// <summary>Sends through SMTPServer:SMTPServerPort, logging in unless SMTPAuthenticate is cdoAnonymous.</summary>
        private static void Send(MailMessage message)
        {
            using (var client = new SmtpClient(Settings.Setting("SMTPServer"), int.Parse(Settings.Setting("SMTPServerPort"), CultureInfo.InvariantCulture)))
            {
                // Any value other than exactly "cdoAnonymous" logs in, and that includes a missing
                // setting.
                if (Settings.Setting("SMTPAuthenticate") != "cdoAnonymous")
                    client.Credentials = new NetworkCredential(Settings.Setting("SendUserName"), Settings.Password("SendPassword"), Settings.Setting("SMTPDomain"));
                client.Send(message);
            }
            GlobalFunction.Log("Email sent to " + message.To, LogLevelTypes.Verbose);
        }

        private static string Random(string chars, int length)
        {
            // One random byte is drawn per output character.
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }
    }
}
