/*
 * Declares a data source that returns a database id, metadata for a version and objects by id,
 * opens the database and submits changeset data.
 */
using Ascon.Pilot.DataClasses;
using System;
using System.Collections.Generic;

namespace Pilot.Connection
{
    interface IRemoteSource
    {
        Guid GetDatabaseId();
        INMetadata GetMetadata(long version);
        IEnumerable<INObject> GetObjects(Guid[] ids);
        DDatabaseInfo OpenDatabase();
        DChangeset Change(DChangesetData changes);
    }
}
