/*
 * Static entry points that build User objects for a site and run their load or save methods.
 * Reading goes through GetDetail for one user, or GetAllUsers for every account name the site
 * reports. Writing goes through a chain of UpdateDetail overloads. Plain booleans are turned into
 * EFTAdvBool values and an optional active flag is resolved. The last overload fills a new User
 * and calls Save, which creates the account if it does not exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CaldaVel.EFTServices
{
    public static class UserHelper
    {
        /// <summary>
        /// Loads both general and connection settings; a user that cannot be found surfaces as
        /// ApplicationException from User.Load.
        /// </summary>
        public static User GetDetail(string SiteName, string UserName)
        {
            Trace.TraceInformation("START-> GetDetail() ");
            Trace.Indent();
            User user = new User(SiteName, UserName);
            user.Load();
            Trace.Unindent();
            Trace.TraceInformation("END-> GetDetail() ");
            return user;
        }

        /// <summary>
        /// Names come from Site.GetAllUserNames, and each user is loaded with its own connections,
        /// one name at a time; with both flags false the list holds users with only site and name
        /// set.
        /// </summary>
        public static List<User> GetAllUsers(string SiteName, bool RetrieveGeneralSettings, bool RetrieveConnectionSettings)
        {

            List<User> users = new List<User>();
            CaldaVel.EFTServices.Site site = new Site(SiteName);
            List<string> userNames = site.GetAllUserNames();
            User u;
            foreach (string UserName in userNames)
            {
                u = new User(SiteName, UserName);
                if(RetrieveGeneralSettings)
                    u.LoadGeneralSettings();
                if(RetrieveConnectionSettings)
                    u.LoadConnectionSettings();
                users.Add(u);
            }

            return users;
        }

        /// <summary>
        /// Always enable the account
        /// </summary>
        public static void UpdateActiveUserDetail(
            string SiteName,
            string UserName, 
            string Description,
            bool HasHomeFolder,
            string HomeFolder,
            bool IsHomeFolderRoot,
            bool CanExpire,
            DateTime ExpirationDate,
            string Password,
            string FullName,
            string Email,
            bool EnableHTTP,
            bool EnableHTTPS,
            bool EnableFTP,
            bool EnableWTC,
            bool EnableFTPS,
            bool EnableSFTP,
            bool ValidHomeFolder)
        {
 
            // Passes Active as true and empty custom fields; since SaveGeneralSettings skips empty
            // custom fields, any custom values already on the server stay as they are.
            UpdateDetail(
            SiteName,
            true,
            UserName, 
            Description,
            HasHomeFolder,
            HomeFolder,
            IsHomeFolderRoot,
            CanExpire,
            ExpirationDate,
            Password,
            FullName,
            Email,
            EnableHTTP,
            EnableHTTPS,
            EnableFTP,
            EnableWTC,
            EnableFTPS,
            EnableSFTP,
            ValidHomeFolder,
            "",
            "",
            ""
            );
        }

        /// <summary>
        /// Passes null for Active and for the custom fields; the bool? overload turns a null Active
        /// into an inherited enabled flag, which is sent to the server as TRUE_OVERRIDABLE.
        /// </summary>
        [ObsoleteAttribute("This is an obsolete version, the function still working, however, you should use the new version of UpdateDetail")]
        public static void UpdateDetail(
            string SiteName,
            string Name, 
            string Description,
            bool HasHomeFolder,
            string HomeFolder,
            bool IsHomeFolderRoot,
            bool CanExpire,
            DateTime ExpirationDate,
            string Password,
            string FullName,
            string Email,
            bool EnableHTTP,
            bool EnableHTTPS,
            bool EnableFTP,
            bool EnableWTC,
            bool EnableFTPS,
            bool EnableSFTP,
            bool ValidHomeFolder
            )
        {
            UpdateDetail(
            SiteName,
            null,
            Name,
            Description,
            HasHomeFolder,
            HomeFolder,
            IsHomeFolderRoot,
            CanExpire,
            ExpirationDate,
            Password,
            FullName,
            Email,
            EnableHTTP,
            EnableHTTPS,
            EnableFTP,
            EnableWTC,
            EnableFTPS,
            EnableSFTP,
            ValidHomeFolder,
            null,
            null,
            null
            );
        }

        /// <summary>
        /// Every switch becomes an EFTAdvBool with Inherited false, so each is saved as an explicit
        /// TRUE or FALSE. Active decides the enabled flag: a value gives that value with Inherited
        /// false, and null gives Value true with Inherited true.
        /// </summary>
        public static void UpdateDetail(
            string SiteName,
            bool? Active,
            string Name, 
            string Description,
            bool HasHomeFolder,
            string HomeFolder,
            bool IsHomeFolderRoot,
            bool CanExpire,
            DateTime ExpirationDate,
            string Password,
            string FullName,
            string Email,
            bool EnableHTTP,
            bool EnableHTTPS,
            bool EnableFTP,
            bool EnableWTC,
            bool EnableFTPS,
            bool EnableSFTP,
            bool ValidHomeFolder,
            string CustomField1,
            string CustomField2,
            string CustomField3)
        {
            // TransformValue is called on this one local for each argument and returns a fresh
            // struct each time, so the arguments do not share state.
            EFTAdvBool b = new EFTAdvBool();

            if (Active.HasValue)
                UpdateDetail(
                    SiteName,
                    b.TransformValue(Active.Value,false),
                    Name, 
                    Description,
                    b.TransformValue(HasHomeFolder,false),
                    HomeFolder,
                    b.TransformValue(IsHomeFolderRoot,false),
                    b.TransformValue(CanExpire,false),
                    ExpirationDate,
                    Password,
                    FullName,
                    Email,
                    b.TransformValue(EnableHTTP, false),
                    b.TransformValue(EnableHTTPS, false),
                    b.TransformValue(EnableFTP, false),
                    b.TransformValue(EnableWTC, false),
                    b.TransformValue(EnableFTPS, false),
                    b.TransformValue(EnableSFTP, false),
                    ValidHomeFolder,
                    CustomField1,
                    CustomField2 ,
                    CustomField3
                );
            else
                UpdateDetail(
                    SiteName,
                    b.TransformValue(true,true),
                    Name,
                    Description,
                    b.TransformValue(HasHomeFolder, false),
                    HomeFolder,
                    b.TransformValue(IsHomeFolderRoot, false),
                    b.TransformValue(CanExpire, false),
                    ExpirationDate,
                    Password,
                    FullName,
                    Email,
                    b.TransformValue(EnableHTTP, false),
                    b.TransformValue(EnableHTTPS, false),
                    b.TransformValue(EnableFTP, false),
                    b.TransformValue(EnableWTC, false),
                    b.TransformValue(EnableFTPS, false),
                    b.TransformValue(EnableSFTP, false),
                    ValidHomeFolder,
                    CustomField1,
                    CustomField2,
                    CustomField3
                );

        }
        /// <summary>
        /// Copies every argument onto a new User and saves it. UserSettingTemplate and
        /// AutoAssignFolder are never set here, so no settings-level move and no physical folder
        /// creation take place.
        /// </summary>
        public static void UpdateDetail(
		    string SiteName,
            EFTAdvBool? Active,
            string UserName, 
            string Description,
            EFTAdvBool HasHomeFolder,
            string HomeFolder,
            EFTAdvBool IsHomeFolderRoot,
            EFTAdvBool CanExpire,
            DateTime ExpirationDate,
            string Password,
            string FullName,
            string Email,
            EFTAdvBool EnableHTTP,
            EFTAdvBool EnableHTTPS,
            EFTAdvBool EnableFTP,
            EFTAdvBool EnableWTC,
            EFTAdvBool EnableFTPS,
            EFTAdvBool EnableSFTP,
            bool ValidHomeFolder,
            string CustomField1,
            string CustomField2,
            string CustomField3
            )
        {
            Trace.TraceInformation("START-> GetDetail() ");
            Trace.Indent();
            // A null Active leaves Enable at its default, which GetValue saves as FALSE.
            User user = new User(SiteName, UserName);

            //Basic data needed
            if (Active.HasValue)
                user.Enable =         Active.Value;
            
            user.Description = Description;
            user.HasHomeFolder = HasHomeFolder;
            user.HomeFolder = HomeFolder;
            
            //Home Folder Path
            user.IsHomeFolderRoot = IsHomeFolderRoot;
            //Expiration Date
            user.Expire =         CanExpire;
            // The date reaches the server only when CanExpire has Value true; a null or empty
            // Password leaves an existing account's password unchanged.
            user.ExpirationDate =         ExpirationDate;

            //Password
            user.Password =         Password;
            //General Settings
            user.FullName =         FullName;
            user.Email = Email;
            // Empty or null custom fields are not written, so they cannot clear stored values.
            user.CustomField1 = CustomField1;
            user.CustomField2 = CustomField2;
            user.CustomField3 = CustomField3;

            //Set Connection Settings
            user.ConnectionsSettings.HTTP = EnableHTTP;
            // SaveConnectionSettings writes these after the general settings, each as
            // TRUE_OVERRIDABLE when Inherited, otherwise as TRUE or FALSE from Value.
            user.ConnectionsSettings.HTTPS = EnableHTTPS;
            user.ConnectionsSettings.FTP = EnableFTP;
            user.ConnectionsSettings.FTPS = EnableFTPS;
            user.ConnectionsSettings.SFTP = EnableSFTP;
            user.ConnectionsSettings.WTC = EnableWTC; 



            // Creates the user when it does not exist, with the given password; failures in the
            // general settings part are logged and thrown.
            user.Save();
            Trace.Unindent();
            Trace.TraceInformation("END-> GetDetail() ");
        }
    }
}
