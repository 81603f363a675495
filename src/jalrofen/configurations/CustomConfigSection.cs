/*
 * Reads a custom configuration section whose entries each map an integer deviceid to a keyword
 * string. The section exposes them as one unnamed default collection, and the collection creates
 * one element per entry, keyed by its DeviceId.
 */
using System;
using System.Configuration;

namespace jalrofen.configurations
{
    public class CustomConfigSection: ConfigurationSection
    {
        /// <summary>
        /// ConfigItemCollection
        /// </summary>
        [ConfigurationProperty("", IsRequired = true, IsDefaultCollection = true)]
        public CustomConfigInstanceCollection Instances
        {
            // The empty property name together with IsDefaultCollection means entries are written
            // directly inside the section element, with no wrapping collection element.
            get { return (CustomConfigInstanceCollection)base[""]; }
            set { base[""] = value; }
        }
    }

    public class CustomConfigInstanceCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new CustomConfigInstanceElement();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            // DeviceId is the key, so lookups and duplicate handling in the base collection go by
            // the integer device id, not by the keyword.
            return ((CustomConfigInstanceElement)element).DeviceId;
        }
    }

    public class CustomConfigInstanceElement : ConfigurationElement
    {
        [ConfigurationProperty("deviceid", IsRequired = true)]
        public int DeviceId
        {
            // Both attributes are IsRequired, so an entry missing deviceid or keyword fails when
            // the configuration is loaded, before this getter is reached.
            get { return (int)this["deviceid"]; }
            set { this["deviceid"] = value; }
        }

        [ConfigurationProperty("keyword", IsRequired = true)]
        public string Keyword
        {
            get { return (string)this["keyword"]; }
            set { this["keyword"] = value; }
        }

    }
}
