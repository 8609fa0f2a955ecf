/*
 * Checks the web UI of the fixture's running server over HTTP: the home page content, the
 * connection form and its JSON, the reindex button and the static files. The local-only middleware
 * and the route table are built and called in process, without the server.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using TextSearch.WebUI.Dispatchers;
using TextSearch.WebUI.Middleware;
using TextSearch.WebUI.Routes;
using Xunit;

namespace TextSearch.Tests;

/// <summary>The web page as the program serves it.</summary>
[Collection("server")]
public class WebUiTests
{
    private readonly ServerFixture _server;
    private readonly HttpClient _http = new HttpClient();

    public WebUiTests(ServerFixture server)
    {
        _server = server;
    }

    [Fact]
    public void The_page_shows_the_server_its_connection_and_status()
    {
        _server.EnsureOnline();

        var page = _http.GetStringAsync(_server.WebUrl + "/").Result;

        Assert.Contains("<title>Pilot-TextSearch-Server</title>", page);
        Assert.Contains(_server.StandIn.DatabaseUrl, page);
        Assert.Contains("value=\"admin\"", page);
        Assert.Contains("<span class=\"badge badge-success\" id=\"lblStatus\">Online</span>", page);
        // The page shows the index and log paths under the server directory given at start.
        Assert.Contains(Path.Combine(_server.ServerDirectory, "Index"), page);
        Assert.Contains(Path.Combine(_server.ServerDirectory, "Logs", "TextSearchServer.log"), page);
        Assert.Contains(">1.0.0.0<", page);
        Assert.Contains($"&copy; {DateTime.Today.Year} Back end", page);
        // No unfilled template placeholder is left in the page.
        Assert.DoesNotContain("{{", page);
    }

    [Fact]
    public void The_form_reconnects_and_answers_the_connection_as_json()
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "serverUrl", _server.StandIn.DatabaseUrl }, { "login", "admin" }, { "password", "secret" } });
        // The count is taken first, so the assertion below passes only on a new connection made by
        // this post.
        var connections = _server.CountInLog("Success connection");

        var answer = JObject.Parse(_http.PostAsync(_server.WebUrl + "/connection/set", form).Result.Content.ReadAsStringAsync().Result);

        Assert.Equal(_server.StandIn.DatabaseUrl, (string)answer["serverUrl"]);
        Assert.Equal("admin", (string)answer["login"]);
        Assert.True(_server.CountInLog("Success connection") > connections);
        // GET /connection answers with the same JSON as the post.
        Assert.Equal(answer.ToString(), JObject.Parse(_http.GetStringAsync(_server.WebUrl + "/connection").Result).ToString());
    }

    [Fact]
    public void The_button_starts_a_reindex()
    {
        _server.EnsureOnline();
        var finished = _server.CountInLog("Indexing finished");

        // The post needs no body. OK only means the request was accepted, so the log is watched
        // for the end of the run.
        Assert.Equal(HttpStatusCode.OK, _http.PostAsync(_server.WebUrl + "/reindex", null).Result.StatusCode);
        Eventually.True(() => _server.CountInLog("Indexing finished") > finished);
    }

    [Theory]
    [InlineData("/css/bootstrap.min.css", "text/css")]
    [InlineData("/css/site.css", "text/css")]
    [InlineData("/js/jquery.min.js", "text/javascript")]
    [InlineData("/js/site.js", "text/javascript")]
    public void Styles_and_scripts_are_served(string route, string contentType)
    {
        var response = _http.GetAsync(_server.WebUrl + route).Result;

        Assert.Equal(contentType, response.Content.Headers.ContentType.MediaType);
        Assert.NotEmpty(response.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void Only_this_machine_may_open_the_page()
    {
        var passed = new List<string>();
        // The next step records each remote address that gets through and leaves the status at its
        // default of 200.
        var middleware = new WebUiAuthorizeMiddleware(context => { passed.Add(context.Connection.RemoteIpAddress.ToString()); return Task.CompletedTask; });

        foreach (var remote in new[] { "10.1.2.3", "127.0.0.1", "::1" })
        {
            var context = new DefaultHttpContext();
            context.Connection.RemoteIpAddress = IPAddress.Parse(remote);
            // The local address is fixed and not loopback, so only the remote address decides.
            context.Connection.LocalIpAddress = IPAddress.Parse("10.9.9.9");
            middleware.Invoke(context).Wait();
            Assert.Equal(remote == "10.1.2.3" ? 403 : 200, context.Response.StatusCode);
        }

        // The next step ran only for the loopback addresses, in order.
        Assert.Equal(new[] { "127.0.0.1", "::1" }, passed);
    }

    [Fact]
    public void Routes_are_found_with_or_without_a_trailing_slash()
    {
        var routes = new RouteCollection();
        new WebUiRoutes(null).FillRoutes(routes);

        Assert.IsType<HomePage>(routes.FindDispatcher(string.Empty));
        Assert.IsType<JsonConnectionDispatcher>(routes.FindDispatcher("/connection/"));
        Assert.IsType<ChangeConnectionCommandDispatcher>(routes.FindDispatcher("/Connection/Set"));
        // Lookup ignores case and a trailing slash, maps the empty path to the home page, and
        // gives null for an unknown path.
        Assert.Null(routes.FindDispatcher("/connection/other"));
    }
}
