/*
 * Drives the running server from the shared fixture, through its pipe and through StandIn, and
 * then checks the answers, the log and the search results. Each test that needs a connection calls
 * EnsureOnline first, because another test may leave the server offline. Waits use Eventually. Log
 * checks count a message before acting, so that only new occurrences are awaited.
 */
using System.Text;
using Newtonsoft.Json;
using TextSearch.Server.Pipe;
using Xunit;

namespace TextSearch.Tests;

/// <summary>The administrator's and the document server's jobs, through the running server.</summary>
[Collection("server")]
public class ServerJobsTests
{
    private readonly ServerFixture _server;

    public ServerJobsTests(ServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public void Start_connects_by_itself_from_the_saved_settings_brought_to_the_latest_version()
    {
        Assert.Contains("Success connection to database: " + _server.StandIn.DatabaseUrl, _server.Log());
        // The fixture wrote a version 0 settings file, and the start rewrites it as version 2.
        Assert.Contains("Configuration update to version - 2 success.", _server.Log());
        Assert.Contains("Pipe server wait connection", _server.Log());
        Assert.Contains("<Version>2</Version>", File.ReadAllText(Path.Combine(_server.ServerDirectory, "ConnectionSettings.xml")));
    }

    [Fact]
    public void Connect_over_the_pipe_answers_success_or_the_error_and_keeps_the_password_protected()
    {
        var url = "url=" + _server.StandIn.DatabaseUrl;

        Assert.Equal("Incorrect login or password", _server.Pipe("--connect", url, "login=admin", "password=wrong"));
        // A missing argument answers with the message of the dictionary lookup that failed.
        Assert.Equal("The given key 'password' was not present in the dictionary.", _server.Pipe("--connect", url, "login=admin"));
        Assert.Equal("Success connection to database: " + _server.StandIn.DatabaseUrl, _server.Pipe("--connect", url, "login=admin", "password=secret"));
        // Once connected, a bare --connect answers with this text.
        Assert.Equal("Pilot-TextSearch-Server is already connected to Pilot-Server", _server.Pipe("--connect"));

        var settings = File.ReadAllText(Path.Combine(_server.ServerDirectory, "ConnectionSettings.xml"));
        Assert.Contains("<SafePassword>", settings);
        // The settings file keeps the password only in protected form, and the plain text never
        // appears in it.
        Assert.DoesNotContain("secret", settings);
    }

    [Fact]
    public void Status_shows_the_connection()
    {
        _server.EnsureOnline();

        var status = _server.Pipe("--status");

        Assert.Contains("Status: Online", status);
        Assert.Contains("url:  " + _server.StandIn.DatabaseUrl, status);
        Assert.Contains("login:  admin", status);
    }

    [Fact]
    public void Version_and_backup_answer_as_the_commands_are_written()
    {
        Assert.StartsWith("Pilot-TextSearch-Server version is: ", _server.Pipe("--version"));
        Assert.Equal("Destination folder is not specified", _server.Pipe("--backup"));
        // Given a destination, --backup answers with the default NotSupportedException message.
        Assert.Equal(new NotSupportedException().Message, _server.Pipe("--backup", "destination=" + _server.Folder));
        Assert.Equal("No action on the command --unknown", _server.Pipe("--unknown"));
    }

    [Fact]
    public void The_pipe_reads_a_command_that_comes_in_pieces_and_serves_on_after_a_client_that_leaves_midway()
    {
        // The command is sent as UTF-16 JSON bytes after a two-byte length, written by hand here
        // rather than through StreamString.
        var command = Encoding.Unicode.GetBytes(JsonConvert.SerializeObject(new PipeCommand { CommandName = "--version" }));
        string Send(bool whole) => _server.Pipe(pipe =>
        {
            // The length goes high byte first, so a 300-byte command sends 1 and then 44.
            pipe.Write(new[] { (byte)(command.Length / 256), (byte)(command.Length % 256) });
            // Only 8 bytes are sent and flushed, so the server holds a partial command for half a
            // second before the rest arrives.
            pipe.Write(command, 0, 8);
            pipe.Flush();
            if (!whole)
                return null;
            Thread.Sleep(500);
            pipe.Write(command, 8, command.Length - 8);
            return new StreamString(pipe).ReadAnswer();
        });

        Assert.StartsWith("Pilot-TextSearch-Server version is: ", Send(true));
        Send(false);
        // A full command after the abandoned one still gets an answer.
        Assert.StartsWith("Pilot-TextSearch-Server version is: ", _server.Pipe("--version"));
    }

    [Fact]
    public void Full_reindex_indexes_every_format_and_leaves_out_the_File_type_folders_and_deleted_objects()
    {
        _server.EnsureOnline();
        // An object of type File and a deleted object are expected to stay out of the index.
        var fileType = _server.StandIn.Upload(Documents.Write(_server.Folder, "typed.txt", "ostrich"), "File");
        var deleted = _server.StandIn.Upload(Documents.Write(_server.Folder, "deleted.txt", "vulture"));
        _server.StandIn.Delete(deleted);
        _server.StandIn.Upload(Documents.Write(_server.Folder, "sheet.xls", "heron"));
        // broken.xls holds plain text, so the spreadsheet reader cannot open it.
        File.WriteAllText(Path.Combine(_server.Folder, "broken.xls"), "egret");
        _server.StandIn.Upload(Path.Combine(_server.Folder, "broken.xls"));
        _server.StandIn.Upload(Documents.Write(_server.Folder, "data.bin", "ibis"));
        // The count is taken before starting, so the wait below ends only on this run's message.
        var finished = _server.CountInLog("Indexing finished");

        Assert.Equal("Index started", _server.Pipe("--index"));
        Eventually.True(() => _server.CountInLog("Indexing finished") > finished);
        // The text after the last "Indexing finished" is the summary of this run.
        var summary = _server.Log().Split("Indexing finished").Last();

        foreach (var word in ServerFixture.Words.Values)
            Assert.Single(_server.Search(word));
        Assert.Empty(_server.Search("ostrich"));
        Assert.Empty(_server.Search("vulture"));
        Assert.Single(_server.Search("heron"));
        // The expected counts add the fixture's seven files to sheet.xls, broken.xls and data.bin.
        // Since heron is found, the two failures are broken.xls and data.bin.
        Assert.Contains("total documents processed: 10", summary);
        Assert.Contains("succeeded: 8", summary);
        Assert.Contains("failed: 2", summary);
        Assert.Contains("Failed to index 2 documents", summary);
        Assert.Contains("lost: 0", summary);
    }

    [Fact]
    public void A_document_added_on_the_document_server_is_found_replaced_and_deleted()
    {
        _server.EnsureOnline();

        var id = _server.StandIn.Upload(Documents.Write(_server.Folder, "zebra.docx", "A zebra contract"));
        Eventually.True(() => _server.Search("zebra").Contains(id));

        // Replace keeps the object id but swaps in a PDF, so the same id is found by the new word
        // and no longer by the old one.
        _server.StandIn.Replace(id, Documents.Write(_server.Folder, "okapi.pdf", "An okapi contract"));
        Eventually.True(() => _server.Search("okapi").Contains(id));
        Assert.Empty(_server.Search("zebra"));

        _server.StandIn.Delete(id);
        Eventually.True(() => _server.Search("okapi").Count == 0);
    }

    [Fact]
    public void The_connection_comes_back_when_the_document_server_does()
    {
        _server.EnsureOnline();
        var id = _server.StandIn.Upload(Documents.Write(_server.Folder, "tapir.pdf", "A tapir memo"));
        Eventually.True(() => _server.Search("tapir").Contains(id));
        var connections = _server.CountInLog("Success connection to database");

        _server.StandIn.Stop();
        // The StandIn process is killed, and the server should notice and report Offline before it
        // comes back.
        Eventually.True(() => _server.Pipe("--status").Contains("Status: Offline"));
        _server.StandIn.Start();

        Eventually.True(() => _server.CountInLog("Success connection to database") > connections);
        Assert.Contains("Status: Online", _server.Pipe("--status"));
        // After reconnecting, the index still holds the tapir document under the same id.
        Assert.Equal(new[] { id }, _server.Search("tapir"));

        // A connect while the document server is down answers at once and keeps trying, and the
        // retry left from the lost connection does not stop it.
        _server.StandIn.Stop();
        Eventually.True(() => _server.Pipe("--status").Contains("Status: Offline"));
        // The connect answer arrives while StandIn is down. The six-second pause lets attempts run
        // against the missing server before it starts again.
        Assert.StartsWith("Pilot-Server is not available", _server.Pipe("--connect", "url=" + _server.StandIn.DatabaseUrl, "login=admin", "password=secret"));
        Thread.Sleep(6000);
        _server.StandIn.Start();
        Eventually.True(() => _server.Pipe("--status").Contains("Status: Online"));
    }
}
