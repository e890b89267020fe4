/*
 * Maps one child element of the appSettings collection to its required key and value attributes. A
 * new instance reads both as empty strings, which is what ConfigurationHelper.GetSetting returns
 * when no key matches.
 */
using System;
using System.Configuration;
using System.Web;

namespace CaldaVel.SAT.Configuration
{
    public class AppSetting : ConfigurationElement, IAppSetting
    {
        #region Properties

        [ConfigurationProperty("key", DefaultValue = "", IsRequired = true)]
        public String Key
        {
            get { return (String)this["key"]; }
            set { this["key"] = value; }
        }

        [ConfigurationProperty("value", DefaultValue = "", IsRequired = true)]
        public String Value
        {
            get { return (String)this["value"]; }
            set { this["value"] = value; }
        }

        #endregion
    }
}
