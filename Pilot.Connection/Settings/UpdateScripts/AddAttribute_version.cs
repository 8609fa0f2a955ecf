/*
 * First upgrade step: gives a settings file without any Version element one under its root.
 * SetVersion needs that node afterwards, since it throws when the node is missing.
 */
using System.Xml;

namespace Pilot.Connection.Settings.UpdateScripts
{
    class AddAttribute_version : ConfigurationUpdateScript
    {
        public override int Version => 1;

        public override void Update(XmlDocument configurationXmlDocument)
        {
            var element = configurationXmlDocument.DocumentElement;
            if (element.SelectSingleNode(ConfigurationUpdater.xPathVersion) == null)
            {
                XmlElement attrElement = configurationXmlDocument.CreateElement("Version");
                attrElement.InnerText = "1";
                element.AppendChild(attrElement);
            }
        }
    }
}
