/*
 * Long and short spellings of the admin commands sent over the pipe: connect, version, backup,
 * index and status. Each long form starts with two hyphens and each short form with one.
 */
namespace TextSearch.Server.Pipe
{
    public class PipeCommandNames
    {
        public const string CONNECT_COMMAND = "--connect";
        public const string SHORT_CONNECT_COMMAND = "-c";

        public const string VERSION_COMMAND = "--version";
        public const string SHORT_VERSION_COMMAND = "-v";

        public const string BACKUP_COMMAND = "--backup";
        public const string SHORT_BACKUP_COMMAND = "-b";

        public const string INDEX_COMMAND = "--index";
        public const string SHORT_INDEX_COMMAND = "-i";

        public const string STATUS_COMMAND = "--status";
        public const string SHORT_STATUS_COMMAND = "-s";
    }
}
