/*
 * Holds the license code as a settable integer property.
 */
namespace TextSearch.Server
{
    public class AppSettings
    {
        public int LicenseCode { get; set; }
    }
}
