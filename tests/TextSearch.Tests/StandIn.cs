/*
 * Runs a stub document server as a child dotnet process on a free local port and talks to it over
 * HTTP. Documents are uploaded, replaced and deleted through /documents, and named commands such
 * as search go through /commands. Start and Stop can be called again to take the stub down and
 * bring it back on the same Url. Eventually polls a condition until it holds or the time runs out.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Ascon.Pilot.Common.DataProtection;

namespace TextSearch.Tests;

/// <summary>The document server stand-in, run as its own process on a free port.</summary>
public sealed class StandIn : IDisposable
{
    public const string Login = "admin";
    public const string Password = "secret";
    private readonly string _documents;
    /// <summary>
    /// The 90-second timeout bounds every request, including the polling in Start.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
    private System.Diagnostics.Process _process;

    public StandIn(string documents = null)
    {
        _documents = documents;
        Url = FreeUrl();
        Start();
    }

    /// <summary>An http address on this machine whose port nothing listens on.</summary>
    public static string FreeUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick an unused port. The listener is stopped at once so that the
        // port can be handed on.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    public string Url { get; }

    public string DatabaseUrl => Url + "/demo";

    public void Start()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test binaries to the folder holding TextSearch.slnx. TrimEnd('/')
        // makes GetDirectoryName drop the last folder rather than only a trailing slash.
        while (!File.Exists(Path.Combine(root, "TextSearch.slnx")))
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        // The configuration is the parent of the output folder, so bin/Debug/net10.0/ gives Debug
        // and the stub is taken from the same build.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        var dll = Path.Combine(root, "stubs", "PilotServer", "bin", configuration, "net10.0", "PilotServer.dll");
        var arguments = $"\"{dll}\" --urls {Url} --database demo --login {Login} --password {Password} --Logging:LogLevel:Default=Warning";
        if (_documents != null)
            arguments += $" --documents \"{_documents}\"";
        _process = System.Diagnostics.Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false });
        // The stub answers a plain GET on /pilot with 400 once it listens. Errors before that
        // count as not yet.
        Eventually.True(() => _http.GetAsync(Url + "/pilot").Result.StatusCode == HttpStatusCode.BadRequest);
    }

    public void Stop()
    {
        // Kill(true) ends the whole process tree, and WaitForExit returns only once the process
        // has exited.
        _process.Kill(true);
        _process.WaitForExit();
    }

    public Guid Upload(string path, string type = null)
    {
        var form = FileForm(path);
        if (type != null)
            form.Add(new StringContent(type), "type");
        // The response body is the new object's id.
        return Guid.Parse(Send(new HttpRequestMessage(HttpMethod.Post, Url + "/documents") { Content = form }));
    }

    public void Replace(Guid id, string path)
    {
        Send(new HttpRequestMessage(HttpMethod.Put, $"{Url}/documents/{id}") { Content = FileForm(path) });
    }

    public void Delete(Guid id) => Send(new HttpRequestMessage(HttpMethod.Delete, $"{Url}/documents/{id}"));

    public string Command(string name, string body)
    {
        return Send(new HttpRequestMessage(HttpMethod.Post, $"{Url}/commands/{name}") { Content = new StringContent(body, Encoding.UTF8) });
    }

    /// <summary>
    /// Writes a connection settings file of version 0 for this stand-in, as an older server left
    /// it, and returns the protected password it holds.
    /// </summary>
    public string WriteSettingsOfVersion0(string path)
    {
        // The password is protected for the local machine and stored as Base64 in the SafePassword
        // element.
        var password = Convert.ToBase64String(ProtectedDataEx.Protect(Password.ConvertToSecureString(), System.Security.Cryptography.DataProtectionScope.LocalMachine));
        File.WriteAllText(path, $"<ConnectionSettings><ConnectionParams><Server>{DatabaseUrl}</Server><UserName>{Login}</UserName><SafePassword>{password}</SafePassword></ConnectionParams></ConnectionSettings>");
        return password;
    }

    public void Dispose() => Stop();

    private static MultipartFormDataContent FileForm(string path)
    {
        return new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(path)), "file", Path.GetFileName(path) } };
    }

    private string Send(HttpRequestMessage request)
    {
        var response = _http.Send(request);
        var text = response.Content.ReadAsStringAsync().Result;
        // Any non-success status throws with the status and body, so a test fails at the request
        // that went wrong.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{response.StatusCode}: {text}");
        return text;
    }
}

public static class Eventually
{
    /// <summary>Waits up to a minute for the condition; exceptions count as not yet.</summary>
    public static void True(Func<bool> condition, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (condition())
                    return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
            }
            // An exception before the deadline is swallowed and retried, while one after it
            // escapes as it is. A false result after the deadline throws TimeoutException.
            // Otherwise the loop sleeps 200 ms and tries again.
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition did not come true in time");
            Thread.Sleep(200);
        }
    }
}
