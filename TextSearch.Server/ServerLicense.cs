/*
 * Holds a single integer license code constant for the server.
 */
namespace TextSearch.Server;

public static class ServerLicense
{
    public const int LICENSE_CODE = 111;
}
