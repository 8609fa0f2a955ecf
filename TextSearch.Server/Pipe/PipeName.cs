/*
 * Name of the named pipe that the admin client uses to reach this server.
 */
namespace TextSearch.Server.Pipe
{
    public class PipeName
    {
        public const string PIPE_NAME = "pilot_text_search_server";
    }
}
