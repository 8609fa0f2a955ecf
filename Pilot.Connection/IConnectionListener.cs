/*
 * Receives connection notifications: connected, disconnected with an optional exception, and
 * faulted with one.
 */
using System;

namespace Pilot.Connection
{
    public interface IConnectionListener
    {
        void Connected();
        void Disconnected(Exception exception = null);
        void Faulted(Exception ex);
    }
}
