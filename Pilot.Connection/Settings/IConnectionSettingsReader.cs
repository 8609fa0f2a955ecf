/*
 * Declares reading and saving of a ConnectionSettings instance.
 */
namespace Pilot.Connection.Settings
{
    interface IConnectionSettingsReader
    {
        ConnectionSettings Read();
        void Save(ConnectionSettings connectionSettings);
    }
}
