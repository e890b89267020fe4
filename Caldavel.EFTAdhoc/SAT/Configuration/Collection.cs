/*
 * Holds the appSettings children: each parsed element becomes an AppSetting keyed by its Key, and
 * Insert adds one through BaseAdd.
 */
using System.Configuration;
using System.Web;

namespace CaldaVel.SAT.Configuration
{
    public class Collection: ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new AppSetting();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((AppSetting)element).Key;
        }

        public void Insert(AppSetting element)
        {
            this.BaseAdd(element);
        }
    }
}
