/*
 * Base for one settings upgrade step: Update edits the XML, and Version is the number the file
 * carries afterwards.
 */
using System.Xml;

namespace Pilot.Connection.Settings.UpdateScripts
{
    public abstract class ConfigurationUpdateScript : IConfigurationUpdateScript
    {
        public abstract int Version { get; }

        public abstract void Update(XmlDocument configurationXmlDocument);
    }
}
