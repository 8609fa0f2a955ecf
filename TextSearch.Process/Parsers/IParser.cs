/*
 * Contract for turning a file, given its name and extension, into an Extract.
 */
namespace TextSearch.Process.Parsers
{
    public interface IParser
    {
        Extract Parse(string fileName, string ext);
    }
}
