/*
 * Contract for registering a command by its name.
 */
namespace TextSearch.Server {
    interface ICommandsHandler {
        void RegisterCommand(string commandName);
    }
}
