/*
 * Sends the document server client's connection messages and errors to a log4net logger named for
 * this class, logging each error under its message with the exception.
 */
using log4net;
using Pilot.Connection;

namespace TextSearch.Server
{
    internal class ConnectionLogger : IConnectionLogger
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConnectionLogger));

        public void Info(string message) => Logger.Info(message);

        public void Error(Exception exception) => Logger.Error(exception.Message, exception);
    }
}
