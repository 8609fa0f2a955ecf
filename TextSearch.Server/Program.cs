/*
 * Starts the text search server as an ASP.NET Core web application. Build settles the server
 * directory first and configures log4net from the log4net.config beside the executable, so logging
 * works before any part is created. One SearchIndex and one job queue tracker are shared by the
 * server object and by the Hangfire job runner, so the jobs and the server work on the same index.
 * The pipe service and the connection to the document server start only after the host has
 * started. They are disposed when it stops: the pipe first, then the client, then the server
 * object, the reverse of how their constructors take each other.
 */
using Hangfire;
using Hangfire.InMemory;
using log4net;
using log4net.Config;
using Pilot.Connection;
using TextSearch.Process.Index;
using TextSearch.Server.HangfireCustomization;
using TextSearch.Server.Pipe;
using TextSearch.WebUI;

namespace TextSearch.Server
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Creates the server's parts and joins them: the index, the Hangfire jobs that write it,
        /// the client of the document server, the administrator's pipe and the web page. They
        /// start with the returned application and are disposed when it stops.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            // ServerDirectory comes from whatever configuration WebApplication.CreateBuilder
            // reads, such as the command line or appsettings; without it the executable's folder
            // is used, and DirectoryProvider makes the path absolute and creates it.
            var directoryProvider = new DirectoryProvider(builder.Configuration["ServerDirectory"] ?? AppContext.BaseDirectory);
            // Set before log4net is configured, so the configuration can refer to the server
            // directory when it is applied.
            GlobalContext.Properties["ServerDirectory"] = directoryProvider.GetServerDirectory();
            XmlConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly), new FileInfo(Path.Combine(AppContext.BaseDirectory, "log4net.config")));
            var logger = LogManager.GetLogger(typeof(Program));

            var searchIndex = new SearchIndex();
            // This one tracker instance goes both to the server object and to the job runner
            // registered below.
            var tracker = JobQueueTrackerFactory.GetInstance(HangfireHelper.SEARCH_INDEX_JOBS_TRACKER);
            var textSearchServer = new TextSearchServer(new ConnectionLogger(), directoryProvider, searchIndex, tracker);
            var client = new Client(textSearchServer, ServerFriendlyName.SERVER_FRIENDLY_NAME, directoryProvider);
            // Connection state messages from the client only go to the log.
            client.ConnectionStateMessage += (sender, message) => logger.Info(message);
            var pipeService = new PipeService(client, ServerLicense.LICENSE_CODE, textSearchServer);
            // The commands processor is built like the pipe service and is handed to the web UI,
            // so commands from the web page take the same route as commands from the pipe.
            var commandsProcessor = new PipeCommandsProcessor(client, ServerLicense.LICENSE_CODE, textSearchServer);

            // Registered as a ready instance, so every Hangfire job that resolves
            // ISearchIndexJobRunner gets this runner with the shared index and tracker.
            builder.Services.AddSingleton<ISearchIndexJobRunner>(new SearchIndexJobRunner(searchIndex, tracker));
            builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
            builder.Services.AddHangfireServer();
            builder.Services.AddWebUi(new WebUiInteraction(client, commandsProcessor, directoryProvider));

            var app = builder.Build();
            app.UseWebUi();
            // Runs once the host has started; app.Urls is only filled in by then.
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                logger.Info("Hangfire server started with in-memory storage");
                pipeService.StartAsync();
                logger.Info("Pipe server started: " + PipeName.PIPE_NAME);
                logger.Info("Web page started: " + string.Join(", ", app.Urls));
                // While the document server is down the connection retries every 5 s.
                Task.Run(() => client.Connect(ServerLicense.LICENSE_CODE));
            });
            // Disposes in dependency order: the pipe service uses both the client and the server
            // object, and the client uses the server object.
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                pipeService.Dispose();
                client.Dispose();
                textSearchServer.Dispose();
            });
            return app;
        }
    }
}
