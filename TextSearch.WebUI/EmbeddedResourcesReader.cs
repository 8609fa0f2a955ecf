/*
 * Reads files compiled into this assembly as manifest resources under its wwwroot folder. A name
 * such as "js.site.js" becomes "<assembly name>.wwwroot.js.site.js". When no such resource exists,
 * the stream is null and ReadResource returns null instead of text.
 */
using System.IO;
using System.Reflection;

namespace TextSearch.WebUI
{
    internal static class EmbeddedResourcesReader
    {
        public static string ReadResource(string name)
        {
            using (var s = ReadResourceAsStream(name))
            {
                if (s == null) 
                    return null;
                
                using (var sr = new StreamReader(s))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        public static Stream ReadResourceAsStream(string name)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var resourceName = $"{executingAssembly.GetName().Name}.wwwroot.{name}";
            return executingAssembly.GetManifestResourceStream(resourceName);
        }
    }
}
