/*
 * Reads settings from the application configuration with fallbacks. The AppSettings overloads
 * return a default when a key is missing or empty. GetConfig loads the executable's .config file
 * as XML and reads one attribute of the node selected by an XPath.
 */
using System;
using System.Xml;
using System.Configuration;
using System.Windows.Forms;

namespace TORREBEX.Update
{
    public class AppconfigManager
    {
        public static string GetAppSetting(string key, string defaultValue = "")
        {
            string value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(value))
            {
                value = defaultValue;
            }
            return value;
        }

        /// <summary>
        /// Only the exact lowercase text "true" gives true. Any other non-empty text, such as
        /// "True", "1" or "yes", gives false rather than the default.
        /// </summary>
        public static bool GetAppSetting(string key, bool defaultValue = false)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                return value == "true" ? true : false;
            }

            return defaultValue;
        }

        /// <summary>
        /// A value that Convert.ToInt32 cannot parse, such as "abc" or a number beyond Int32 range,
        /// is swallowed and leaves the default in place.
        /// </summary>
        public static int GetAppSetting(string key, int defaultValue = 0)
        {
            int value = defaultValue;
            string strValue = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(strValue))
            {
                try
                {
                    value = Convert.ToInt32(strValue);
                }
                catch
                {

                }
            }

            return value;
        }

        public static string GetConfig(string xmlPath, string xmlAttrName, string defaultValue)
        {
            string value = defaultValue;
            XmlDocument xmldoc = new XmlDocument();
            string configFile = Application.ExecutablePath + ".config";
            try
            {
                // A missing file, malformed XML or an XPath that matches no node (so appSetting is
                // null) all land in the empty catch, and the default is returned.
                xmldoc.Load(configFile);
                XmlNode appSetting = xmldoc.SelectSingleNode(xmlPath);
                XmlAttribute xmlAttr = appSetting.Attributes[xmlAttrName];
                if (xmlAttr != null)
                {
                    value = xmlAttr.Value;
                }
            }
            catch
            {

            }
            return value;
        }

        public static int GetConfig(string xmlPath, string xmlAttrName, int defaultValue)
        {
            // The default is passed as text, so a missing attribute parses back to the same
            // number. A non-numeric attribute also falls back to the default.
            string value = GetConfig(xmlPath, xmlAttrName, defaultValue.ToString());
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
