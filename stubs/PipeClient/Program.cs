// Stand-in for the administrator's pipe client: builds one PipeCommand from its arguments
// (`--status`, `--connect url=… login=… password=…`, …), sends it as JSON framed by StreamString
// on the server's pipe and prints the answer.
using System.IO.Pipes;
using Newtonsoft.Json;
using TextSearch.Server.Pipe;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: PipeClient --command [key=value ...]");
    return 2;
}

var command = new PipeCommand { CommandName = args[0] };
foreach (var arg in args.Skip(1))
{
    var pair = arg.Split('=', 2);
    command.Args[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
}

using var pipe = new NamedPipeClientStream(".", PipeName.PIPE_NAME, PipeDirection.InOut);
pipe.Connect(10000);
var stream = new StreamString(pipe);
stream.SendCommand(JsonConvert.SerializeObject(command));
Console.WriteLine(stream.ReadAnswer());
return 0;
