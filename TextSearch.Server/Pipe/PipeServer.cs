/*
 * Runs a single-instance named pipe that serves one admin client at a time. StartAsync creates the
 * pipe on a background task and begins an asynchronous wait for a connection. The callback reads
 * one length-prefixed command, checks that the caller has admin rights, deserializes the JSON into
 * a PipeCommand and awaits the controller. Replies go through SendToAdminClient, which writes only
 * while a reply is awaited and then closes the pipe and starts a new one. Each connection
 * therefore carries one command and one answer, and errors come back as their message by the same
 * path.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;

namespace TextSearch.Server.Pipe
{
    internal class PipeServer : IPipeServer
    {
        private readonly PipeStreamSecurity _pipeStreamSecurity = new PipeStreamSecurity();

        private static readonly ILog Logger = LogManager.GetLogger(typeof(PipeServer));
        /// <summary>
        /// Serializes writing the reply with closing and recreating the pipe.
        /// </summary>
        private readonly object _threadLock = new object();

        private IPipeCommandController _listener;
        /// <summary>
        /// Set when a connection callback arrives and cleared after a reply. SendToAdminClient
        /// writes only while it is true.
        /// </summary>
        private bool _isWaitingResponse;

        private StreamString _pipeStream;
        private NamedPipeServerStream _pipe;

        public Task StartAsync(IPipeCommandController listener)
        {
            _listener = listener;
            return StartAsync();
        }

        /// <summary>
        /// Whether or not a message was written, each call closes the current pipe and starts a
        /// fresh listener. The started task is not awaited.
        /// </summary>
        public void SendToAdminClient(string message)
        {
            lock (_threadLock)
            {
                if (_isWaitingResponse && _pipeStream != null) {
                    try {
                        _pipeStream.SendCommand(message);
                        Logger.InfoFormat("Pipe send message");
                    }
                    catch (IOException ex) {
                        // A client that has gone away gets no answer; the pipe is still made anew.
                        Logger.Error("Pipe send failed", ex);
                    }
                }

                _isWaitingResponse = false;
                _pipe?.Close();
                _pipe = null;
                Logger.InfoFormat("Pipe server closed");
                StartAsync();
            }
        }

        public void Dispose()
        {
            _pipe?.Dispose();
        }

        private Task StartAsync() {
            return Task.Factory.StartNew(() => {
                Logger.InfoFormat("Pipe server start");
                _pipe = CreatePipeServer();
                Logger.InfoFormat("Pipe server wait connection");
                _pipe.BeginWaitForConnection(WaitForConnectionCallBack, _pipe);
            });
        }
        
        private async void WaitForConnectionCallBack(IAsyncResult iar) {
            NamedPipeServerStream pipeServer = (NamedPipeServerStream)iar.AsyncState;
            if (pipeServer != null) {
                _isWaitingResponse = true;
                // The callback also fires when the pipe is closed without a client. In that case
                // there is nothing to read.
                if (!pipeServer.IsConnected) {
                    return;
                }
                try {
                    _pipeStream = new StreamString(pipeServer);
                    // The command is read before the permission check because a pipe server can
                    // impersonate its client only after data has been read from it.
                    string command = _pipeStream.ReadAnswer();
                    
                    _pipeStreamSecurity.CheckPermissions(pipeServer);
                    PipeCommand newCommand = JsonConvert.DeserializeObject<PipeCommand>(command);
                    await _listener.ProcessCommand(newCommand);
                    // Called only after the command has been processed.
                    pipeServer.EndWaitForConnection(iar);
                }
                catch (Exception ex) {
                    // A refused or unreadable command is answered with its error, and the pipe is
                    // made anew for the next client.
                    Logger.Error("Pipe command failed", ex);
                    // The error text goes back to the client, and sending it also rebuilds the
                    // pipe for the next connection.
                    SendToAdminClient(ex.Message);
                }
            }
        }

        /// <summary>
        /// Allows one server instance, in byte mode, asynchronous, with 4096-byte buffers. On
        /// Windows an ACL grants read/write to the world SID so any local user can connect, and
        /// admin rights are checked per command instead. Elsewhere the default permissions apply.
        /// </summary>
        private NamedPipeServerStream CreatePipeServer() {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                PipeSecurity pipeSecurity = new PipeSecurity();
                pipeSecurity.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                return NamedPipeServerStreamAcl.Create(PipeName.PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, pipeSecurity, System.IO.HandleInheritability.None);
            }
            
            return new NamedPipeServerStream(PipeName.PIPE_NAME, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
        }
    }
}
