/*
 * Declares a processor that handles a change of a given type, asynchronously from a DChange or
 * synchronously from a DObject.
 */
using Ascon.Pilot.DataClasses;
using System.Threading.Tasks;

namespace Pilot.Connection
{
    public interface IChangeProcessor
    {
        Task Process(ChangeType changeType, DChange change);
        void Process(ChangeType changeType, DObject document);
    }
}
