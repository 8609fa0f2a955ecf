/*
 * Extends the directory provider with a settable database name and with paths to the database and
 * temp-file directories.
 */
using Pilot.Connection.Settings;

namespace TextSearch.Server {
    public interface ITextSearchDirectoryProvider : IDirectoryProvider {
        string DatabaseName { get; set; }

        string GetDatabaseDirectory();
        string GetTempFilesDirectory();
    }
}
