using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace CaldaVel.EFTAdhoc.Common
{
    /// <summary>Log levels, as the LogLevel setting stores them; 0 turns logging off.</summary>
    public enum LogLevelTypes
    {
        None = 0,
        Error = 1,
        Warning = 2,
        Information = 3,
        Verbose = 4
    }

    public static class GlobalFunction
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// Appends the message to the file named by LogPath when UseLogFiles is on and the level is
        /// at or below LogLevel. Logging never throws.
        /// </summary>
        public static void Log(string message, LogLevelTypes level)
        {
            try
            {
                int configured;
                if (!string.Equals(Configuration.Adhoc.Setting("UseLogFiles"), "True", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(Configuration.Adhoc.Setting("LogLevel"), out configured) || (int)level > configured)
                    return;
                string path = Configuration.Adhoc.Setting("LogPath");
                lock (logLock)
                {
                    File.AppendAllText(path, DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + " " + level + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public static class Configuration
    {
        /// <summary>The Ad Hoc module's settings: the appSettings of the satConfiguration section.</summary>
        public static class Adhoc
        {
            /// <summary>The value of a key, or "" when the key is missing.</summary>
            public static string Setting(string key)
            {
                var section = (CaldaVel.SAT.Configuration.Section)System.Configuration.ConfigurationManager.GetSection("satConfiguration");
                foreach (CaldaVel.SAT.Configuration.AppSetting setting in section.AppSettings)
                {
                    if (setting.Key == key)
                        return setting.Value;
                }
                return "";
            }

            /// <summary>Passwords are kept Base64-encoded, as the admin page saves them.</summary>
            public static string Password(string key)
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(Setting(key)));
            }

            public static string EFTServerIPAddress { get { return Setting("EFTServerIPAddress"); } }
            public static int EFTServerPort { get { return int.Parse(Setting("EFTServerPort"), CultureInfo.InvariantCulture); } }
            public static string EFTAdminUsername { get { return Setting("EFTAdminUsername"); } }
            public static string EFTAdminPassword { get { return Password("EFTAdminPassword"); } }
            public static string EFTSite { get { return Setting("EFTSite"); } }
            public static string SettingsLevel { get { return Setting("SettingsLevel"); } }
        }
    }
}
