using System.Collections.Generic;
using System.IO.Pipes;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using TextSearch.Server;
using TextSearch.Server.Pipe;
using Xunit;

namespace TextSearch.Tests;

/// <summary>
/// The server as Program joins it, started once with a settings file of version 0, against a
/// stand-in whose documents folder holds a file of each format.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { ".txt", "walrus" }, { ".docx", "penguin" }, { ".doc", "narwhal" }, { ".rtf", "pelican" },
        { ".odt", "flamingo" }, { ".pdf", "albatross" }, { ".xps", "cormorant" }
    };

    public readonly string Folder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid());
    public StandIn StandIn;
    public WebApplication App;
    public string WebUrl;

    public string ServerDirectory => Path.Combine(Folder, "server");

    public async Task InitializeAsync()
    {
        foreach (var word in Words)
            Documents.Write(Path.Combine(Folder, "documents"), word.Value + word.Key, "The " + word.Value + " document");
        StandIn = new StandIn(Path.Combine(Folder, "documents"));

        Directory.CreateDirectory(ServerDirectory);
        StandIn.WriteSettingsOfVersion0(Path.Combine(ServerDirectory, "ConnectionSettings.xml"));

        WebUrl = StandIn.FreeUrl();
        App = Program.Build(new[] { "--ServerDirectory", ServerDirectory, "--urls", WebUrl, "--Logging:LogLevel:Default=Warning" });
        await App.StartAsync();
        // The start connects by itself; a pipe --connect at the same moment would race it.
        Eventually.True(() => Log().Contains("Success connection to database"));
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        StandIn.Dispose();
    }

    /// <summary>Sends one command to the server's pipe, as the administrator's client does.</summary>
    public string Pipe(string command, params string[] args)
    {
        var pipeCommand = new PipeCommand { CommandName = command };
        foreach (var pair in args.Select(a => a.Split('=', 2)))
            pipeCommand.Args[pair[0]] = pair[1];
        return Pipe(pipe =>
        {
            var stream = new StreamString(pipe);
            stream.SendCommand(JsonConvert.SerializeObject(pipeCommand));
            return stream.ReadAnswer();
        });
    }

    /// <summary>
    /// Talks to the server's pipe. The server makes its pipe anew after each answer; a client that
    /// came too early is reset and tries again.
    /// </summary>
    public string Pipe(Func<NamedPipeClientStream, string> talk)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName.PIPE_NAME, PipeDirection.InOut);
                pipe.Connect(30000);
                return talk(pipe);
            }
            catch (IOException) when (attempt < 10)
            {
                Thread.Sleep(100);
            }
        }
    }

    public string Log() => File.ReadAllText(Path.Combine(ServerDirectory, "Logs", "TextSearchServer.log"));

    public int CountInLog(string text) => Log().Split(text).Length - 1;

    public void EnsureOnline()
    {
        if (!Pipe("--status").Contains("Online"))
            Pipe("--connect", "url=" + StandIn.DatabaseUrl, "login=" + StandIn.Login, "password=" + StandIn.Password);
        Eventually.True(() => Search("walrus") != null);
    }

    public List<Guid> Search(string query)
    {
        return JsonConvert.DeserializeAnonymousType(StandIn.Command("PilotTextSearch.Search", query), new { Found = new List<Guid>(), TotalHits = 0 }).Found;
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
