/*
 * Wires the pipe pieces together. It builds a command processor from the client, license code and
 * text-search server, a pipe server, and a controller linking the two. StartAsync starts listening
 * with that controller, and Dispose disposes the pipe server.
 */
using System;
using System.Threading.Tasks;
using Pilot.Connection;

namespace TextSearch.Server.Pipe
{
    public class PipeService : IDisposable
    {
        private readonly IPipeServer _pipeServer;
        private readonly IPipeCommandController _pipeCommandController;

        public PipeService(Client client, int licenseCode, ITextSearchServer textSearchServer) {
            PipeCommandsProcessor pipeCommandsProcessor =
                new PipeCommandsProcessor(client, licenseCode, textSearchServer);
            _pipeServer = new PipeServer();
            _pipeCommandController = new PipeCommandController(pipeCommandsProcessor, _pipeServer);
        }

        public Task StartAsync() {
            return _pipeServer.StartAsync(_pipeCommandController);
        }

        public void Dispose()
        {
            _pipeServer.Dispose();
        }
    }
}
