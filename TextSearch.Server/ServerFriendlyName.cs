/*
 * Holds two name constants, one hyphenated and one without separators.
 */
namespace TextSearch.Server;

public static class ServerFriendlyName
{
    public const string SERVER_FRIENDLY_NAME = "Pilot-TextSearch-Server";
    public const string SERVICE_FRIENDLY_NAME = "PilotTextSearchServer";
}
