/*
 * Declares connecting with default or given URL, login and nullable secure password, plus backup,
 * indexing, credentials and status.
 */
using System.Security;
using Ascon.Pilot.Server.Api;

namespace TextSearch.Server.Pipe;

interface IPipeCommandsProcessor
{
    Task<string> ConnectAsync();
    Task<string> ConnectAsync(string url, string login, SecureString? secureString);
    Task DoBackupAsync(string backupFilePath);
    void Index();
    ConnectionCredentials GetConnectionCredentials();
    string GetStatus();
}
