using System;
using SFTPCOMINTERFACELib;
using CaldaVel.EFTAdhoc.Common;

namespace CaldaVel.EFTServices
{
    /// <summary>
    /// What every EFT object shares: its site, description and home folder, and the connection
    /// to the EFT Server through which it is loaded and saved.
    /// </summary>
    [Serializable()]
    public class ClientSettings
    {
        /// <summary>
        /// Set by User and Site; Connect does not read it and always takes the server address and
        /// admin login from the satConfiguration settings.
        /// </summary>
        protected bool useConfigurationFile;

        [NonSerialized()]
        private EFTConnection _Connection;

        public string SiteName { get; set; }
        public string Description { get; set; }
        public string HomeFolder { get; set; }

        public EFTConnection Connection { get { return _Connection; } }

        /// <summary>
        /// Opens the admin session; the interfaces already looked up on Connection are kept, so a
        /// reconnect after a failed call goes on with the same site and user.
        /// </summary>
        public void Connect()
        {
            if (_Connection == null)
                _Connection = new EFTConnection();
            _Connection.Open(Configuration.Adhoc.EFTServerIPAddress, Configuration.Adhoc.EFTServerPort,
                Configuration.Adhoc.EFTAdminUsername, Configuration.Adhoc.EFTAdminPassword);
        }

        public void Close()
        {
            if (_Connection != null)
                _Connection.Close();
        }
    }

    /// <summary>The server session with the site and user settings looked up through it.</summary>
    public class EFTConnection
    {
        public CIServer IServer { get; private set; }
        public CISite ISite { get; set; }
        public CIClientSettings IUserSetting { get; set; }

        public void Open(string host, int port, string adminUser, string adminPassword)
        {
            if (IServer == null)
                IServer = new CIServer();
            if (!IServer.IsConnected)
                IServer.ConnectEx(host, port, adminUser, adminPassword);
        }

        public void Close()
        {
            IServer.Close();
        }

        public bool SiteExist(string siteName)
        {
            return Array.Exists(IServer.GetSiteNames(), s => string.Equals(s, siteName, StringComparison.OrdinalIgnoreCase));
        }

        public CISite GetISite(string siteName)
        {
            return IServer.GetSite(siteName);
        }

        /// <summary>The user's settings on the current site, or null when the user does not exist.</summary>
        public CIClientSettings GetIUserSettings(string userName)
        {
            return Array.Exists(ISite.GetUsers(), u => string.Equals(u, userName, StringComparison.OrdinalIgnoreCase))
                ? ISite.GetUserSettings(userName) : null;
        }
    }

    /// <summary>A site of the EFT Server.</summary>
    [Serializable()]
    public class Site : ClientSettings, IEFTObject
    {
        public Site(string SiteName)
        {
            base.SiteName = SiteName;
            base.useConfigurationFile = true;
        }

        public System.Collections.Generic.List<string> GetAllUserNames()
        {
            Connect();
            try
            {
                return new System.Collections.Generic.List<string>(Connection.GetISite(SiteName).GetUsers());
            }
            finally
            {
                Close();
            }
        }
    }

    /// <summary>An object kept on the EFT Server.</summary>
    public interface IEFTObject
    {
    }

    /// <summary>How a password is handed to the server.</summary>
    public enum PasswordType
    {
        Clear = 0,
        Encrypted = 1
    }

    /// <summary>The protocols a user may connect with.</summary>
    [Serializable()]
    public struct UserConnectionsSettingsData
    {
        public EFTAdvBool HTTP;
        public EFTAdvBool HTTPS;
        public EFTAdvBool FTP;
        public EFTAdvBool FTPS;
        public EFTAdvBool SFTP;
        public EFTAdvBool WTC;
    }
}
