/*
 * Command message deserialized from pipe JSON: a name plus string arguments.
 */
using System.Collections.Generic;

namespace TextSearch.Server.Pipe {
    public class PipeCommand {
        public string CommandName;
        public Dictionary<string, string> Args = new Dictionary<string, string>();
    }
}
