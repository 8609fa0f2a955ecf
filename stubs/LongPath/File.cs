// Replacement for Pri.LongPath (not served here): hands on to System.IO, which handles long paths itself.
namespace Pri.LongPath
{
    public static class File
    {
        public static bool Exists(string path) => System.IO.File.Exists(path);
    }
}
