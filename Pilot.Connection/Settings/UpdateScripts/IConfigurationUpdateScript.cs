/*
 * Declares an update script that exposes only an integer version.
 */
namespace Pilot.Connection.Settings.UpdateScripts
{
    public interface IConfigurationUpdateScript
    {
        int Version { get; }
    }
}
