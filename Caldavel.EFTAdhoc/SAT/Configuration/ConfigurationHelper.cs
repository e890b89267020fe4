/*
 * Reads and writes the satConfiguration section of the application's root web.config. The
 * constructor opens the configuration once, and every member looks the section up again in that
 * same object. The AppSetting elements that GetSetting or GetSettings return are therefore the
 * live ones, so changing their Value and then calling SaveSettings persists it. Failures in the
 * setting methods go to ExceptionManager.HandleException, which itself reads ErrorLogPath from a
 * new instance.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Web.Configuration;

namespace CaldaVel.SAT.Configuration
{
    public class ConfigurationHelper
    {
        private System.Configuration.Configuration _config;

        public ConfigurationHelper()
        {
            _config = WebConfigurationManager.OpenWebConfiguration("~/");
        }

        /// <summary>
        /// Returns the first element whose key matches exactly. If none matches or the lookup
        /// throws (for example when the section is missing), it returns a new AppSetting with empty
        /// Key and Value rather than null.
        /// </summary>
        public IAppSetting GetSetting(string key)
        {
            AppSetting theSetting = new AppSetting();
            try
            {
                foreach (AppSetting setting in ((Section)_config.GetSection("satConfiguration")).AppSettings)
                {
                    if (setting.Key == key)
                    {
                        theSetting = setting;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleException(ex);
            }
            return theSetting;
        }

        public IList<IAppSetting> GetSettings()
        {
            IList<IAppSetting> theSettings = new List<IAppSetting>();

            try
            {
                foreach (AppSetting setting in ((Section)_config.GetSection("satConfiguration")).AppSettings)
                {
                    theSettings.Add(setting);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleException(ex);
            }
            return theSettings;
        }

        /// <summary>
        /// Copies the value onto every element with the same key and saves even when none matched,
        /// so an unknown key still returns true.
        /// </summary>
        public bool SaveSetting(IAppSetting setting)
        {
            try
            {
                foreach (AppSetting innerSetting in ((Section)_config.GetSection("satConfiguration")).AppSettings)
                {
                    if (innerSetting.Key == setting.Key)
                    {
                        innerSetting.Value = setting.Value;
                    }
                }
                _config.Save(ConfigurationSaveMode.Minimal);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionManager.HandleException(ex);
                return false;
            }

        }

        public bool SaveSettings()
        {
            try
            {
                _config.Save(ConfigurationSaveMode.Minimal);
                return true;
            }
            catch(Exception ex)
            {
                ExceptionManager.HandleException(ex);
                return false;
            }
        }

        /// <summary>
        /// These three getters have no try/catch, so a missing or mismatched section throws to the
        /// caller.
        /// </summary>
        public string HelpXml
        {
            get { return ((Section)_config.GetSection("satConfiguration")).HelpXml; }
        }

        public string RequiredFieldsXml
        {
            get { return ((Section)_config.GetSection("satConfiguration")).RequiredFieldsXml; }
        }

        public string ErrorLogPath
        {
            get { return ((Section)_config.GetSection("satConfiguration")).ErrorLogPath; }
        }

    }
}
