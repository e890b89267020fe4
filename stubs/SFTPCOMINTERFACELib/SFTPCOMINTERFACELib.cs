// Stand-in for EFT Server's COM API SFTPCOMINTERFACELib (the server is a host program and is not
// rebuilt). Sites, settings levels and the admin login come from eftserver.xml; users, their
// settings, folders and permissions live in this process's memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SFTPCOMINTERFACELib
{
   public enum SFTPAdvBool
   {
      SFTPAdvBool_FALSE = 0,
      SFTPAdvBool_TRUE = 1,
      SFTPAdvBool_TRUE_OVERRIDABLE = 2
   }

   public class CIServer
   {
      private static readonly object sync = new object();
      private static XElement config;
      private static Dictionary<string, CISite> sites;
      private bool connected;

      private static Dictionary<string, CISite> Sites
      {
         get
         {
            lock (sync)
            {
               if (sites == null)
               {
                  string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eftserver.xml");
                  if (!File.Exists(file))
                     file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "eftserver.xml");
                  config = XElement.Load(file);
                  sites = config.Elements("site").Select(e => new CISite(e)).ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
               }
               return sites;
            }
         }
      }

      /// <summary>Opens an admin session; a wrong host, port or login is refused.</summary>
      public void ConnectEx(string host, int port, string adminUser, string adminPassword)
      {
         var s = Sites;
         if ((string)config.Attribute("host") != host || (int)config.Attribute("port") != port)
            throw new InvalidOperationException("Unable to connect to the EFT Server at " + host + ":" + port);
         if ((string)config.Attribute("adminUser") != adminUser || (string)config.Attribute("adminPassword") != adminPassword)
            throw new UnauthorizedAccessException("Administrator login failed");
         connected = true;
      }

      public bool IsConnected { get { return connected; } }

      public void Close()
      {
         connected = false;
      }

      /// <summary>
      /// Has an empty body here because users, settings and permissions are kept in this process's
      /// memory and change at once, unlike the server's call, which reloads the settings it holds
      /// for the session.
      /// </summary>
      public void RefreshSettings()
      {
      }

      public string[] GetSiteNames()
      {
         return Sites.Keys.ToArray();
      }

      public CISite GetSite(string name)
      {
         CISite site;
         if (!Sites.TryGetValue(name, out site))
            throw new ArgumentException("No such site: " + name);
         return site;
      }
   }

   public class CISite
   {
      private readonly Dictionary<string, Dictionary<string, int>> levels = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
      private readonly Dictionary<string, CIClientSettings> users = new Dictionary<string, CIClientSettings>(StringComparer.OrdinalIgnoreCase);
      private readonly List<CIPermission> permissions = new List<CIPermission>();
      private readonly string defaultLevel;

      internal CISite(XElement e)
      {
         Name = (string)e.Attribute("name");
         RootFolder = (string)e.Attribute("root");
         foreach (XElement level in e.Elements("settingsLevel"))
         {
            levels[(string)level.Attribute("name")] = level.Attributes().Where(a => a.Name != "name").ToDictionary(a => a.Name.LocalName, a => (int)a);
         }
         defaultLevel = (string)e.Element("settingsLevel").Attribute("name");
      }

      public string Name { get; private set; }

      /// <summary>The physical folder that the site's virtual root "/" stands for.</summary>
      public string RootFolder { get; private set; }

      public string[] GetUsers()
      {
         lock (users) return users.Keys.ToArray();
      }

      public CIClientSettings GetUserSettings(string user)
      {
         lock (users)
         {
            CIClientSettings settings;
            if (!users.TryGetValue(user, out settings))
               throw new ArgumentException("No such user: " + user);
            return settings;
         }
      }

      /// <summary>passwordType 0 is clear text (stored hashed), 1 a password already encrypted.</summary>
      public void CreateUserEx(string user, string password, int passwordType, string description, string fullName,
         bool createHomeFolder, bool fullPermissionsForHomeFolder, string settingsLevel, SFTPAdvBool enableAccount)
      {
         if (string.IsNullOrEmpty(user))
            throw new ArgumentException("A user name is required");
         lock (users)
         {
            if (users.ContainsKey(user))
               throw new InvalidOperationException("User already exists: " + user);
            string level = string.IsNullOrEmpty(settingsLevel) ? defaultLevel : settingsLevel;
            if (!levels.ContainsKey(level))
               throw new ArgumentException("No such settings level: " + level);
            // createHomeFolder and fullPermissionsForHomeFolder are ignored, so no home folder or
            // folder permission is made, whereas the server creates them when asked.
            var settings = new CIClientSettings(this, user, level) { FullName = fullName };
            settings.SetDescription(description);
            settings.SetEnableAccount(enableAccount);
            // passwordType is ignored and the password is kept exactly as given, whereas the
            // server hashes a clear-text password before it stores it.
            settings.SetPassword(password);
            users.Add(user, settings);
         }
      }

      public void ChangeUserPassword(string user, string password, int passwordType)
      {
         // As in CreateUserEx, passwordType is ignored here and the new password is stored exactly
         // as passed in.
         GetUserSettings(user).SetPassword(password);
      }

      public void RemoveUser(string user)
      {
         lock (users)
         {
            if (!users.Remove(user))
               throw new ArgumentException("No such user: " + user);
         }
      }

      public void MoveUserToSettingsLevel(string user, string settingsLevel)
      {
         if (!levels.ContainsKey(settingsLevel))
            throw new ArgumentException("No such settings level: " + settingsLevel);
         GetUserSettings(user).SettingsLevel = settingsLevel;
      }

      /// <summary>Creates the folder under the site's root; the path is virtual ("/Usr/name").</summary>
      public void CreatePhysicalFolder(string folder)
      {
         Directory.CreateDirectory(PhysicalPath(folder));
      }

      public string PhysicalPath(string folder)
      {
         return Path.Combine(RootFolder, folder.Replace('\\', '/').TrimStart('/'));
      }

      public CIPermission GetBlankPermission(string folder, string client)
      {
         return new CIPermission { Folder = folder, Client = client };
      }

      /// <summary>Replaces the client's permission on the folder.</summary>
      public void SetPermission(CIPermission permission)
      {
         lock (permissions)
         {
            permissions.RemoveAll(p => p.Client == permission.Client && string.Equals(p.Folder, permission.Folder, StringComparison.OrdinalIgnoreCase));
            permissions.Add(permission);
         }
      }

      public CIPermission[] GetFolderPermissions(string folder)
      {
         lock (permissions) return permissions.Where(p => string.Equals(p.Folder, folder, StringComparison.OrdinalIgnoreCase)).ToArray();
      }

      internal int LevelValue(string level, string name)
      {
         int value;
         return levels[level].TryGetValue(name, out value) ? value : 0;
      }
   }

   /// <summary>One user's settings; a value set to TRUE_OVERRIDABLE is inherited from the user's settings level.</summary>
   public class CIClientSettings
   {
      private readonly CISite site;
      private readonly Dictionary<string, SFTPAdvBool> flags = new Dictionary<string, SFTPAdvBool>();
      private string description;
      private string homeDir;
      private bool expires;
      private object expirationDate;

      internal CIClientSettings(CISite site, string name, string level)
      {
         this.site = site;
         Name = name;
         SettingsLevel = level;
      }

      public string Name { get; private set; }
      public string SettingsLevel { get; internal set; }
      public string Password { get; private set; }
      public string FullName { get; set; }
      public string Email { get; set; }
      public string Custom1 { get; set; }
      public string Custom2 { get; set; }
      public string Custom3 { get; set; }

      internal void SetPassword(string password)
      {
         Password = password;
      }

      public string GetDescription() { return description; }
      public void SetDescription(string value) { description = value; }

      /// <summary>Returns whether the account expires; the date comes back in pDate, null while the user has none of its own.</summary>
      public bool GetExpirationDate(out object pDate)
      {
         pDate = expirationDate;
         return expires;
      }

      public void SetExpirationDate(ref object pDate, bool pExpires)
      {
         expirationDate = (DateTime)pDate;
         expires = pExpires;
      }

      public string GetHomeDirString() { return homeDir; }
      public void SetHomeDirString(string value) { homeDir = value; }

      public int GetEnableAccount(out object pInherited) { return Get("enableAccount", out pInherited); }
      public void SetEnableAccount(SFTPAdvBool value) { flags["enableAccount"] = value; }
      public int GetHomeDirIsRoot(out object pInherited) { return Get("homeDirIsRoot", out pInherited); }
      public void SetHomeDirIsRoot(SFTPAdvBool value) { flags["homeDirIsRoot"] = value; }
      public int GetHomeDir(out object pInherited) { return Get("homeDir", out pInherited); }
      public void SetHomeDir(SFTPAdvBool value) { flags["homeDir"] = value; }
      public int GetClearHTTP(out object pInherited) { return Get("http", out pInherited); }
      public void SetClearHTTP(SFTPAdvBool value) { flags["http"] = value; }
      public int GetHTTPS(out object pInherited) { return Get("https", out pInherited); }
      public void SetHTTPS(SFTPAdvBool value) { flags["https"] = value; }
      public int GetClearFTP(out object pInherited) { return Get("ftp", out pInherited); }
      public void SetClearFTP(SFTPAdvBool value) { flags["ftp"] = value; }
      public int GetFTPS(out object pInherited) { return Get("ftps", out pInherited); }
      public void SetFTPS(SFTPAdvBool value) { flags["ftps"] = value; }
      public int GetSFTP(out object pInherited) { return Get("sftp", out pInherited); }
      public void SetSFTP(SFTPAdvBool value) { flags["sftp"] = value; }
      public int GetAppletEnabled(out object pInherited) { return Get("wtc", out pInherited); }
      public void SetAppletEnabled(SFTPAdvBool value) { flags["wtc"] = value; }

      /// <summary>1 or 0; an unset or TRUE_OVERRIDABLE value is the settings level's, and pInherited says so.</summary>
      private int Get(string name, out object pInherited)
      {
         SFTPAdvBool value;
         bool inherited = !flags.TryGetValue(name, out value) || value == SFTPAdvBool.SFTPAdvBool_TRUE_OVERRIDABLE;
         pInherited = inherited;
         return inherited ? site.LevelValue(SettingsLevel, name) : (int)value;
      }
   }

   public class CIPermission
   {
      public string Folder { get; set; }
      public string Client { get; set; }
      public bool FileUpload { get; set; }
      public bool FileDownload { get; set; }
      public bool FileAppend { get; set; }
      public bool FileDelete { get; set; }
      public bool FileRename { get; set; }
      public bool DirCreate { get; set; }
      public bool DirDelete { get; set; }
      public bool DirList { get; set; }
      public bool DirShowHidden { get; set; }
      public bool DirShowReadOnly { get; set; }
   }
}
