/*
 * Supplies the server directory, the connection settings name and the settings path as strings.
 */
namespace Pilot.Connection.Settings
{
    public interface IDirectoryProvider
    {
        string GetServerDirectory();
        string GetConnectionSettingsName();
        string GetSettingsPath();
    }
}
