/*
 * Mirrors one user account of a site on an EFT server and moves its settings between this object
 * and the server's COM interfaces. Each method that talks to the server calls Connect, then
 * LoadInterface, which looks up the site and the user and stores the site and user-settings
 * interfaces on the shared Connection object; the method then works through those interfaces and
 * calls Close in a finally block. General settings (description, expiry, names, contact and custom
 * fields, home folder, enabled flag) and connection settings (six protocol switches) are loaded
 * and saved by separate methods. Load and Save run the two parts in that order. Server tri-state
 * flags are held in EFTAdvBool, which keeps a value plus an inherited flag and converts to
 * SFTPAdvBool.
 */
using System;
using System.Linq;
using SFTPCOMINTERFACELib;
using CaldaVel.EFTAdhoc.Common;

namespace CaldaVel.EFTServices
{
    /// <summary>
    /// Contain's User's object, the object is derived from ClientSettings,
    /// therefore any functionality in ClientSettings class will also be 
    /// given to User.
    /// </summary>
    [Serializable()]
    public class User: ClientSettings, IEFTObject           
    {
        /// <summary>
        /// Name of a settings level; when not null, SaveGeneralSettings moves the user to it as its
        /// last step.
        /// </summary>
        public string UserSettingTemplate { get; set; }

        /// <summary>
        /// Account name used for every lookup and for the CreateUserEx, ChangeUserPassword,
        /// MoveUserToSettingsLevel and RemoveUser calls.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// True, if the user has been enabled.\
        /// This property is just a wrapper to variable "Enable"
        /// </summary>
        public bool IsActive { get { return Enable.Value; } }
        /// <summary>
        /// True, if the user has a specific expiration date.\
        /// This property is just a wrapper to variable
        /// Expire.Value
        /// </summary>
        public bool CanExpire { get { return Expire.Value; } }
        /// <summary>
        /// Contains the user's expiration date.
        /// </summary>
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// Write-only through Password. It is passed to CreateUserEx when the account is created,
        /// and to ChangeUserPassword when saving an existing account; there, null or empty leaves
        /// the server password as it is.
        /// </summary>
        private string _Password;
        /// <summary>
        /// The user's password.
        /// </summary>
        public string Password { set { _Password = value; } }

        /// <summary>
        /// Write-only through AutoAssignFolder; when true and HomeFolder is not empty,
        /// SaveGeneralSettings also asks the site to create the physical folder.
        /// </summary>
        private bool _AutoAssignFolder;

        /// <summary>
        /// Cast to int and passed with the password to CreateUserEx and ChangeUserPassword.
        /// </summary>
        private PasswordType _PasswordType;
        /// <summary>
        /// Set the user's password type, it can be either clear 
        /// or encryped.
        /// </summary>
        public PasswordType Passwordtype { set { _PasswordType = value; } }
        /// <summary>
        /// Retrieve or set the user's full name
        /// </summary> 
	    public string FullName { get; set; }
        public string Phone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public string Pager { get; set; }
        /// <summary>
        /// Custom fields are written to the server only when not null or empty, so an empty value
        /// never clears the one stored on the server.
        /// </summary>
        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string Comments { get; set; }

        /// <summary>
        /// Enabled flag: Value and Inherited are read from GetEnableAccount and written through
        /// GetValue, so an inherited flag is saved as TRUE_OVERRIDABLE whatever Value holds;
        /// IsActive reads only Value.
        /// </summary>
        public EFTAdvBool Enable;
        /// <summary>
        /// Value decides whether the expiration date is applied on save; on load, Inherited is set
        /// when the server returned a date.
        /// </summary>
        public EFTAdvBool Expire;
        /// <summary>
        /// Written with SetHomeDir only when HomeFolder is not empty.
        /// </summary>
        public EFTAdvBool HasHomeFolder;
        /// <summary>
        /// Written with SetHomeDirIsRoot on every save, whether or not a home folder is set.
        /// </summary>
        public EFTAdvBool IsHomeFolderRoot;
        /// <summary>
        /// Holds one EFTAdvBool per protocol (HTTP, HTTPS, FTP, FTPS, SFTP and WTC), read and
        /// written by the connection-settings load and save methods.
        /// </summary>
        public UserConnectionsSettingsData ConnectionsSettings;

        public bool AutoAssignFolder { set { _AutoAssignFolder = value; } }

        /// <summary>
        /// The constructor of the User class. Minimum data required to 
        /// initiate the User object.
        /// </summary>
        /// <param name="SiteName">
        /// The name of the site where the User located.
        /// </param>
        /// <param name="UserName">
        /// The user's name
        /// </param>
        public User(string SiteName, string UserName)
        {
            // Only site and user name are set; other settings stay at their defaults until a load
            // method fills them, and the EFTAdvBool fields start with Value and Inherited both
            // false.
            this.UserName = UserName;
            base.SiteName = SiteName;
            base.useConfigurationFile = true;
        }

        /// <summary>
        /// Load user's general settings from the EFT Server.
        /// </summary>
        public void LoadGeneralSettings()
        {
            // Needs the account to exist: if LoadInterface returns false, ApplicationException is
            // raised, and Close still runs through the finally block.
            System.Diagnostics.Trace.TraceInformation("START-> LoadGeneralSettings from EFT Server");
            System.Diagnostics.Trace.Indent();
            Connect();
            try
            {
                if (LoadInterface())
                {
                    Description = Connection.IUserSetting.GetDescription() ;
                    object expirationDate = null;
                    // GetExpirationDate returns the expiry switch, which becomes Value, and hands
                    // back the date through the out parameter; whether a date came back becomes
                    // Inherited.
                    Expire.SetValue(Connection.IUserSetting.GetExpirationDate(out expirationDate), expirationDate != null);
                    // A user with no own expiration date keeps the default date.
                    if (expirationDate != null)
                        ExpirationDate = (DateTime)expirationDate;
                    FullName = Connection.IUserSetting.FullName;
                    Email = Connection.IUserSetting.Email;
                    CustomField1 = Connection.IUserSetting.Custom1;
                    CustomField2 = Connection.IUserSetting.Custom2;
                    CustomField3 = Connection.IUserSetting.Custom3;
                    object o;
                    // Each of these getters returns the setting and reports through the out object
                    // a flag that is unboxed as bool and stored as Inherited.
                    Enable.SetValue(Connection.IUserSetting.GetEnableAccount(out o), (bool)o);
                    IsHomeFolderRoot.SetValue(Connection.IUserSetting.GetHomeDirIsRoot(out o), (bool)o);
                    // The path string and the flag saying whether the home folder is used are read
                    // separately.
                    HomeFolder = Connection.IUserSetting.GetHomeDirString();
                    HasHomeFolder.SetValue(Connection.IUserSetting.GetHomeDir(out o), (bool)o);
                }
                else
                    throw new System.ApplicationException("User not found");
            }
            finally
            {
                Close();
            }
            System.Diagnostics.Trace.Unindent();
            System.Diagnostics.Trace.TraceInformation("END-> LoadGeneralSettings from EFT Server");
        }
        /// <summary>
        /// Load User's connection settings from the EFT Server.
        /// </summary>
        public void LoadConnectionSettings()
        {
            // Reads the six protocol switches with the same value-plus-inherited pattern as the
            // general settings; fails with ApplicationException when the user cannot be found.
            System.Diagnostics.Trace.TraceInformation("START-> LoadConnectionSettings from EFT Server");
            System.Diagnostics.Trace.Indent();
            Connect();
            try
            {
                if (LoadInterface())
                {
                    object o;
                    ConnectionsSettings.HTTP.SetValue(Connection.IUserSetting.GetClearHTTP(out o),(bool)o);
                    ConnectionsSettings.HTTPS.SetValue(Connection.IUserSetting.GetHTTPS(out o), (bool)o);
                    ConnectionsSettings.FTP.SetValue(Connection.IUserSetting.GetClearFTP(out o), (bool)o);
                    ConnectionsSettings.FTPS.SetValue(Connection.IUserSetting.GetFTPS(out o), (bool)o);
                    ConnectionsSettings.SFTP.SetValue(Connection.IUserSetting.GetSFTP(out o), (bool)o);
                    // The WTC switch is read through GetAppletEnabled.
                    ConnectionsSettings.WTC.SetValue(Connection.IUserSetting.GetAppletEnabled(out o), (bool)o);
                }
                else
                    throw new System.ApplicationException("User not found");
            }
            finally
            {
                Close();
            }
            System.Diagnostics.Trace.Unindent();
            System.Diagnostics.Trace.TraceInformation("END-> LoadConnectionSettings from  EFT Server");
        }
        /// <summary>
        /// Save user's general settings to EFT server.
        /// </summary>
        public void SaveGeneralSettings()
        {
            // Creates the account first when LoadInterface cannot find it, then writes each
            // general setting through the user-settings interface; any exception is logged at
            // Error level and rethrown, and Close runs in the finally block.
            System.Diagnostics.Trace.TraceInformation("START-> Save GeneralSettings");
            System.Diagnostics.Trace.Indent();
            // Set once the account has been created in this call, so the password change below is
            // skipped because CreateUserEx already received the password.
            bool UserJustCreated=false;
            Connect();
            try
            {
                try
                {
                    bool CreationViaCreateUserEx;
                    if (!LoadInterface())
                    {
                        // The account is not found, so server settings are refreshed before it is
                        // created.
                        GlobalFunction.Log(string.Format("User didn't exist"), LogLevelTypes.Verbose);
                        //refresh
                        Connection.IServer.RefreshSettings();
                        GlobalFunction.Log(string.Format("Creating User via CreateUserEx"), LogLevelTypes.Verbose);

                        CreationViaCreateUserEx = false;
                        // CreateUserEx is tried twice: a first failure is logged at Error level
                        // and the connection is reopened with Connect before the second try, whose
                        // failure reaches the outer catch.
                        try
                        {
                            // The new account is placed at the settings level named in the Adhoc
                            // configuration, with the stored password, password type and
                            // description.
                            Connection.ISite.CreateUserEx(UserName, _Password, (int)_PasswordType, Description, "", false, false, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.SettingsLevel, SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                            CreationViaCreateUserEx = true;
                        }
                        catch (Exception ex)
                        {
                            GlobalFunction.Log(string.Format("CreateUserEX failed with {0}. A second attempt will be made.", ex.ToString()), LogLevelTypes.Error);
                        }


                        if(!CreationViaCreateUserEx)
                        {
                            GlobalFunction.Log(string.Format("Creating User via CreateUserEx (Try #2)"), LogLevelTypes.Verbose);
                            Connect();
                            Connection.ISite.CreateUserEx(UserName, _Password, (int)_PasswordType, Description, "", false, false, CaldaVel.EFTAdhoc.Common.Configuration.Adhoc.SettingsLevel, SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                            CreationViaCreateUserEx = true;
                        }
                        GlobalFunction.Log(string.Format("User Successfully created"), LogLevelTypes.Verbose);


                        // After creation the interfaces are reloaded, with one more server refresh
                        // if the first reload fails; a second failure raises ApplicationException.
                        if (!LoadInterface()) // if still doesn't works load it again
                        {
                            GlobalFunction.Log(string.Format("User didn't exist again!"), LogLevelTypes.Verbose);
                            Connection.IServer.RefreshSettings();
                            if (LoadInterface())
                                UserJustCreated = true;
                            else
                            {
                                GlobalFunction.Log(string.Format("Throwing exception - Error Loading User"), LogLevelTypes.Verbose);
                                throw new System.ApplicationException("Error Loading User");
                            }
                        }
                        else
                        {
                            GlobalFunction.Log(string.Format("User Set To "), LogLevelTypes.Verbose);
                            UserJustCreated = true;
                        }
                    }
                    else
                    {
                        GlobalFunction.Log(string.Format("User already existed!"), LogLevelTypes.Verbose);
                    }
                    GlobalFunction.Log(string.Format("Proceeding ..."), LogLevelTypes.Verbose);

                    // A null description leaves the server value untouched, while an empty string
                    // is written.
                    if (Description != null)
                    {
                        GlobalFunction.Log(string.Format("Setting Description"), LogLevelTypes.Verbose);

                        Connection.IUserSetting.SetDescription(Description);
                    }
                    if (!UserJustCreated)
                    {
                        if (!string.IsNullOrEmpty(_Password))
                        {
                            GlobalFunction.Log(string.Format("Changing Password"), LogLevelTypes.Verbose);

                            Connection.ISite.ChangeUserPassword(UserName, _Password, (int)_PasswordType);

                            GlobalFunction.Log(string.Format("Password Successfully Set"), LogLevelTypes.Verbose);
                        }
                    }
                    object o;

                    // When CanExpire is false, a default DateTime is sent along with the false
                    // flag, so ExpirationDate is not used.
                    if (CanExpire)
                        o = ExpirationDate;
                    else
                        o = new DateTime();


                    GlobalFunction.Log(string.Format("Setting Expiration Date"), LogLevelTypes.Verbose);
                    // SetExpirationDate takes the date by reference as an object, hence the boxed
                    // local.
                    Connection.IUserSetting.SetExpirationDate(ref o, CanExpire);

                    // Email and FullName are written whenever not null, so an empty string does
                    // clear them, unlike the custom fields.
                    if (Email != null)
                        Connection.IUserSetting.Email = Email;

                    if (!string.IsNullOrEmpty(CustomField1))
                        Connection.IUserSetting.Custom1 = CustomField1;
                    if (!string.IsNullOrEmpty(CustomField2))
                        Connection.IUserSetting.Custom2 = CustomField2;
                    if (!string.IsNullOrEmpty(CustomField3))
                        Connection.IUserSetting.Custom3 = CustomField3;

                    if (Email != null)
                        Connection.IUserSetting.Email = Email;

                    GlobalFunction.Log(string.Format("Setting Home Root"), LogLevelTypes.Verbose);
                    // The root flag goes through EFTAdvBool.GetValue, so an inherited flag is sent
                    // as TRUE_OVERRIDABLE.
                    Connection.IUserSetting.SetHomeDirIsRoot(IsHomeFolderRoot.GetValue());
                    // With an empty HomeFolder, neither the path nor HasHomeFolder is written.
                    if (!string.IsNullOrEmpty(HomeFolder))
                    {
                        Connection.IUserSetting.SetHomeDirString(HomeFolder);
                        Connection.IUserSetting.SetHomeDir(HasHomeFolder.GetValue());

                        if (_AutoAssignFolder)
                        {
                            try
                            {
                                // A folder creation failure is logged, the connection is reopened
                                // with Connect, and the save carries on.
                                Connection.ISite.CreatePhysicalFolder(HomeFolder);
                            }
                            catch (Exception) // not a fatal
                            {
                                GlobalFunction.Log(string.Format("Home directory creation error"), LogLevelTypes.Verbose);
                                this.Connect();
                            }

                        }
                    }
                    GlobalFunction.Log(string.Format("Enabling Account"), LogLevelTypes.Verbose);
                    // Written on every save; for an Enable never set, Value and Inherited are both
                    // false and GetValue sends FALSE.
                    Connection.IUserSetting.SetEnableAccount(Enable.GetValue());

                    if (!string.IsNullOrEmpty(HomeFolder))
                    {
                        Connection.IUserSetting.SetHomeDirString(HomeFolder);
                    }


                    if(FullName != null)
                        Connection.IUserSetting.FullName = FullName;

                    if (UserSettingTemplate != null)
                    {   GlobalFunction.Log(string.Format("Moving user to settings level"), LogLevelTypes.Verbose);
                        // MoveUserToSettingsLevel runs last, after the individual settings have
                        // been written.
                        Connection.ISite.MoveUserToSettingsLevel(UserName, UserSettingTemplate);
                    }

                }
                catch (Exception ex)
                {
                    GlobalFunction.Log(string.Format("User.SaveGeneralSettings failed with {0}", ex.ToString()), LogLevelTypes.Error);
                    throw;
                }
            }
            finally
            {
                Close();
            }

            System.Diagnostics.Trace.Unindent();
            System.Diagnostics.Trace.TraceInformation("END-> Save GeneralSettings");
            
        }
        /// <summary>
        /// Save user's connection settings to EFT server.
        /// </summary>
        public void SaveConnectionSettings()
        {
            // Each protocol is written one of three ways: inherited gives TRUE_OVERRIDABLE,
            // otherwise Value gives TRUE or FALSE. For example, HTTP with Inherited false and
            // Value true is sent as TRUE.
            System.Diagnostics.Trace.TraceInformation("START-> SaveConnectionSettings from EFT Server");
            System.Diagnostics.Trace.Indent();
            Connect();
            try
            {
                if (LoadInterface())
                {
                    if (!LoadInterface())
                    {
                        Connection.ISite.CreateUserEx(UserName, _Password, (int)_PasswordType, Description, "", false, false, "", SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                    }
                    if (ConnectionsSettings.HTTP.Inherited)
                        Connection.IUserSetting.SetClearHTTP(SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                    else if (ConnectionsSettings.HTTP.Value)
                        Connection.IUserSetting.SetClearHTTP(SFTPAdvBool.SFTPAdvBool_TRUE);
                    else
                        Connection.IUserSetting.SetClearHTTP(SFTPAdvBool.SFTPAdvBool_FALSE);


                    if (ConnectionsSettings.HTTPS.Inherited)
                        Connection.IUserSetting.SetHTTPS(SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                    else if (ConnectionsSettings.HTTPS.Value)
                        Connection.IUserSetting.SetHTTPS(SFTPAdvBool.SFTPAdvBool_TRUE);
                    else
                        Connection.IUserSetting.SetHTTPS(SFTPAdvBool.SFTPAdvBool_FALSE);


                    if (ConnectionsSettings.FTP.Inherited)
                        Connection.IUserSetting.SetClearFTP(SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                    else if (ConnectionsSettings.FTP.Value)
                        Connection.IUserSetting.SetClearFTP(SFTPAdvBool.SFTPAdvBool_TRUE);
                    else
                        Connection.IUserSetting.SetClearFTP(SFTPAdvBool.SFTPAdvBool_FALSE);


                    if (ConnectionsSettings.SFTP.Inherited)
                        Connection.IUserSetting.SetSFTP(SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                    else if (ConnectionsSettings.SFTP.Value)
                        Connection.IUserSetting.SetSFTP(SFTPAdvBool.SFTPAdvBool_TRUE);
                    else
                        Connection.IUserSetting.SetSFTP(SFTPAdvBool.SFTPAdvBool_FALSE);

                    if (ConnectionsSettings.FTPS.Inherited)
                        Connection.IUserSetting.SetFTPS(SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                    else if (ConnectionsSettings.FTPS.Value)
                        Connection.IUserSetting.SetFTPS(SFTPAdvBool.SFTPAdvBool_TRUE);
                    else
                        Connection.IUserSetting.SetFTPS(SFTPAdvBool.SFTPAdvBool_FALSE);


                    // The WTC switch is written through SetAppletEnabled.
                    if (ConnectionsSettings.WTC.Inherited)
                        Connection.IUserSetting.SetAppletEnabled(SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE);
                    else if (ConnectionsSettings.WTC.Value)
                        Connection.IUserSetting.SetAppletEnabled(SFTPAdvBool.SFTPAdvBool_TRUE);
                    else
                        Connection.IUserSetting.SetAppletEnabled(SFTPAdvBool.SFTPAdvBool_FALSE);
                }
                else
                    throw new System.ApplicationException("User not found");
            }
            finally
            {
                Close();
            }
            System.Diagnostics.Trace.Unindent();
            System.Diagnostics.Trace.TraceInformation("END-> SaveConnectionSettings from EFT Server");
        }

        /// <summary>
        /// Reopens the connection and, when the site exists, stores the site interface and the
        /// user's settings interface on Connection for the calling method to use. Returns true only
        /// when the user-settings interface is not null, and false for a missing site. Any
        /// exception is swallowed: Connect is called again and false is returned. Close runs in the
        /// finally block on every path.
        /// </summary>
        private bool LoadInterface()
        {
            Connect();
            try
            {
                if (Connection.SiteExist(SiteName))
                {
                    Connection.ISite = Connection.GetISite(SiteName);
                    Connection.IUserSetting = Connection.GetIUserSettings(UserName);

                    return Connection.IUserSetting != null;
                }
                else
                    return false;
            }
            catch
            {
                Connect();
                return false;
            }
            finally
            {
                Close();
            }
        }
        /// <summary>
        /// Check whether user exist or not.
        /// </summary>
        /// <returns>
        /// True of user exist
        /// </returns>
        public Boolean Exist()
        {
            // Runs the same lookup the other methods use, so it also replaces the interfaces held
            // on Connection.
            return LoadInterface();
        }
        /// <summary>
        /// Load the user from the server.\
        /// This is actually a wrapper for both LoadGeneralSettings() and
        /// LoadConnectionSettings()
        /// </summary>
        public void Load()
        {
            // General settings load first, then connection settings; each call opens and closes
            // its own connection, and a missing user stops at the first call with
            // ApplicationException.
            System.Diagnostics.Trace.TraceInformation("START-> Load User from EFT Server");
            System.Diagnostics.Trace.Indent();
            LoadGeneralSettings();
            LoadConnectionSettings();
            System.Diagnostics.Trace.Unindent();
            System.Diagnostics.Trace.TraceInformation("END-> Load User from EFT Server");
        }
        /// <summary>
        /// Save all the changes made to the server.\
        /// This is actually a wrapper for both SaveGeneralSettings() and
        /// SaveConnectionSettings()
        /// </summary>
        public void Save()
        {
            System.Diagnostics.Trace.TraceInformation("START-> Save User Detail");
            System.Diagnostics.Trace.Indent();
            // General settings are saved first because that step creates a missing account;
            // SaveConnectionSettings on its own throws ApplicationException for a user that does
            // not exist.
            SaveGeneralSettings();
            SaveConnectionSettings();
            System.Diagnostics.Trace.Unindent();
            System.Diagnostics.Trace.TraceInformation("END-> Save User Detail");
        }
        /// <summary>
        /// Delete current user from the EFT server
        /// </summary>
        public void Delete()
        {
            // Removes the account by name from the site only after LoadInterface finds it;
            // otherwise ApplicationException is thrown.
            System.Diagnostics.Trace.TraceInformation("START-> Delete User from EFT Server");
            System.Diagnostics.Trace.Indent();
            Connect();
            try
            {
                if (LoadInterface())
                {
                    Connection.ISite.RemoveUser(UserName);
                }
                else
                    throw new System.ApplicationException("User not found");
            }
            finally
            {
                Close();
            }
            System.Diagnostics.Trace.Unindent();
            System.Diagnostics.Trace.TraceInformation("END-> Delete User from EFT Server");
        }
    }
    /// <summary>
    /// Server tri-state flag kept as two booleans; GetValue maps it to SFTPAdvBool, with Inherited
    /// taking priority over Value.
    /// </summary>
    [Serializable()]
    public struct EFTAdvBool
    {
        /// <summary>
        /// When true, the setting comes from the level above, and Value is ignored on save.
        /// </summary>
        public bool Inherited;
        public bool Value;
        public EFTAdvBool(bool value, bool inherited)
        {
            Value = value;
            Inherited = inherited;
        }
        public void SetValue(bool value, bool inherited)
        {
            Inherited = inherited;
            Value = value;
        }
        /// <summary>
        /// Any value other than 1, such as 0 or -1, gives false.
        /// </summary>
        public void SetValue(int value, bool inherited)
        {
            if (value == 1)
                Value = true;
            else
                Value = false;
            Inherited = inherited;
        }
        /// <summary>
        /// Overwrites this instance with the given pair and also returns a new struct holding it;
        /// UserHelper calls it repeatedly on one local to build arguments.
        /// </summary>
        public EFTAdvBool TransformValue(bool value, bool inherited)
        {
            EFTAdvBool v = new EFTAdvBool();
            v.Value = value;
            v.Inherited = inherited;
            Inherited = inherited;
            Value = value;
            return v;
        }
        /// <summary>
        /// Inherited true yields TRUE_OVERRIDABLE even when Value is false; otherwise Value true
        /// yields TRUE and false yields FALSE.
        /// </summary>
        public SFTPAdvBool GetValue()
        {
            if (Inherited)
                return SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE;
            if (Value)
                return SFTPAdvBool.SFTPAdvBool_TRUE;
            return SFTPAdvBool.SFTPAdvBool_FALSE;
        }
    }

}
