/*
 * The pieces of one licence entry name, as SOLNOTECLicenseFiles.parse splits them.
 */
namespace SOLNOTEC.License
{
    public class SkuKey
    {
        public string sku = string.Empty;
        public string key = string.Empty;
        public string id = string.Empty;
        public string version = string.Empty;
        public string bundle = string.Empty;
        /// <summary>True when the name had two to five pieces.</summary>
        public bool isEntry = false;
    }
}
