/*
 * Upgrades the XML settings file in place by running, in array order, every update script past the
 * version stored in the file. Script i must carry Version i + 1, because the stored version is
 * used as the index of the next script and the array length is the latest version.
 */
using log4net;
using System;
using System.Xml;
using Pri.LongPath;

namespace Pilot.Connection.Settings.UpdateScripts
{
    public static class ConfigurationUpdater
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ConfigurationUpdater));
        internal const string xPathVersion = "//Version";
        internal const string xPathPasswordNode = "//SafePassword";

        /// <summary>
        /// AddAttribute_version must stay first, since SetVersion needs the node it adds.
        /// </summary>
        private static ConfigurationUpdateScript[] UpdateScripts = new ConfigurationUpdateScript[]
        {
            new AddAttribute_version(),
            new UpdateAdminProxyPasswords(),
        };

        public static int GetLatestVersion()
        {
            return UpdateScripts.Length;
        }

        public static void Update(string filename)
        {
            // With XmlResolver null, external DTDs and entities in the file are not fetched.
            var xmlDocument = new XmlDocument { XmlResolver = null };

            // A missing file is left alone; Read later returns null for it.
            if (File.Exists(filename))
            {
                xmlDocument.Load(filename);

                int configurationVersion = GetVersion(xmlDocument);
                // Example: a file without Version reads as 0, so both scripts run and it ends at
                // 2; a file at 1 runs only the second; a file at 2 or above runs none.
                for (int version = configurationVersion; version < UpdateScripts.Length; version++)
                {
                    _logger.Info(String.Format("Starting configuration update to version - {0}", version + 1));
                    try
                    {
                        UpdateTo(version, xmlDocument);
                        // Saving after each step means a later failure leaves the file at the last
                        // version that succeeded.
                        xmlDocument.Save(filename);
                        _logger.Info(String.Format("Configuration update to version - {0} success.", version + 1));
                    }
                    catch (Exception e)
                    {
                        _logger.Error(String.Format("Configuration update to version - {0} failed. Exception:{1}", version + 1, e));
                        throw;
                    }
                }
                _logger.Info("Configuration has actual version");
            }
        }

        private static void UpdateTo(int index, XmlDocument document)
        {
            UpdateScripts[index].Update(document);
            SetVersion(document, UpdateScripts[index].Version);
        }

        public static void SetVersion(XmlDocument document, int newVersion)
        {
            var version = document.SelectSingleNode(xPathVersion);
            if (version == null)
                throw new Exception("Node \"Version\" not found");
            version.InnerText = newVersion.ToString();
        }

        private static int GetVersion(XmlDocument document)
        {
            var version = document.SelectSingleNode(xPathVersion);
            if (version != null)
                return int.Parse(version.InnerText);

            return 0;
        }
    }
}
