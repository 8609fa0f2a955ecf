/*
 * Declares a loader that downloads an INFile and returns a string for it.
 */
using Ascon.Pilot.DataClasses;

namespace Pilot.Connection.Remote
{
    public interface IFileLoader
    {
        string Download(INFile inFile);
    }
}
