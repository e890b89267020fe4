/*
 * Defines the satConfiguration section: an appSettings collection of key/value elements plus three
 * read-only string attributes, helpXml, requiredFieldsXml and errorLogPath. ConfigurationHelper
 * exposes these as properties of the same names.
 */
using System;
using System.Configuration;
using System.Web;

namespace CaldaVel.SAT.Configuration
{
    public class Section : System.Configuration.ConfigurationSection
    {
        [ConfigurationProperty("appSettings")]
        public Collection AppSettings
        {
            get { return (Collection)this["appSettings"]; }
        }

        [ConfigurationProperty("helpXml")]
        public String HelpXml
        {
            get { return (String)this["helpXml"]; }
        }

        [ConfigurationProperty("requiredFieldsXml")]
        public String RequiredFieldsXml
        {
            get { return (String)this["requiredFieldsXml"]; }
        }

        [ConfigurationProperty("errorLogPath")]
        public String ErrorLogPath
        {
            get { return (String)this["errorLogPath"]; }
        }
    }
}
