// Stand-in for the document server (a server program that can't be had here): one database in
// memory, its documents, rules, missed changes and commands, served to the client library over a
// WebSocket at /pilot, and plain HTTP for the user to change documents and relay commands.
using Ascon.Pilot.Server.Api.Contracts;
using PilotServer;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var database = new Database(config["database"] ?? "demo", config["login"] ?? "admin", config["password"] ?? string.Empty);
if (config["documents"] != null)
    database.AddFolder(config["documents"]);

var app = builder.Build();
app.UseWebSockets();
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (PilotServerException ex)
    {
        context.Response.StatusCode = 404;
        await context.Response.WriteAsync(ex.Message);
    }
});

app.Map("/pilot", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await new Session(database, socket).RunAsync();
});

app.MapPost("/documents", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    var parent = string.IsNullOrEmpty(form["parent"]) ? (Guid?)null : Guid.Parse(form["parent"]);
    var id = database.CreateObject(Guid.NewGuid(), form["type"].FirstOrDefault() ?? "Document", parent, file?.FileName, await ReadAll(file));
    return Results.Text(id.ToString());
}).DisableAntiforgery();

app.MapPut("/documents/{id:guid}", async (Guid id, HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files["file"];
    database.UpdateFile(id, file.FileName, await ReadAll(file));
    return Results.Text(id.ToString());
}).DisableAntiforgery();

app.MapDelete("/documents/{id:guid}", (Guid id) =>
{
    database.DeleteObject(id);
    return Results.Text(id.ToString());
});

app.MapPost("/commands/{name}", async (string name, HttpRequest request) =>
{
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var (data, result) = await database.RequestCommand(name, body.ToArray());
    return result == ServerCommandResult.Success
        ? Results.Bytes(data, "application/json")
        : Results.Problem(System.Text.Encoding.UTF8.GetString(data));
});

app.Run();

static async Task<byte[]> ReadAll(IFormFile file)
{
    if (file == null)
        return null;
    using var stream = new MemoryStream();
    await file.CopyToAsync(stream);
    return stream.ToArray();
}
