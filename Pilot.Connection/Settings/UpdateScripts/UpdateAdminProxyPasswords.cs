/*
 * Second upgrade step: replaces every non-empty SafePassword element anywhere in the document with
 * the value ProtectedDataEx.ConvertToNewDataProtector returns for it, and leaves empty ones
 * unchanged.
 */
using Ascon.Pilot.Common.DataProtection;
using System.Xml;

namespace Pilot.Connection.Settings.UpdateScripts
{
    public class UpdateAdminProxyPasswords : ConfigurationUpdateScript
    {
        public override int Version => 2;

        public override void Update(XmlDocument configurationXmlDocument)
        {
            // A null document is left as a no-op.
            if (configurationXmlDocument != null)
                UpdatePassword(configurationXmlDocument.SelectNodes(ConfigurationUpdater.xPathPasswordNode));
        }

        public static void UpdatePassword(XmlNodeList nodeList)
        {
            foreach (XmlNode node in nodeList)
            {
                if(!string.IsNullOrEmpty(node.InnerText))
                    node.InnerText = ProtectedDataEx.ConvertToNewDataProtector(node.InnerText);
            }
        }
    }
}
