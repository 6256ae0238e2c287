/*
 * Shared constants for the license, flag and debug folders and for the parts of entry file names
 * used by SOLNOTECLicenseFiles.
 */
using SOLNOTEC.License;

namespace SOLNOTEC.License
{
    /// <summary>The one place the license path and name conventions live.</summary>
    public static class SOLNOTECLicensePaths
    {
        public const string cBundlePrefix = "SOLNOTEC.SOLNOTEC.";
        public const string cToolkit      = "Toolkit";

        /// <summary>Known bundle names; their skus carry cBundlePrefix.</summary>
        public static readonly string[] cBundles = new string[] { "Toolkit" };

        public const string cRoot         = "/user/Data/ThirdParty/SOLNOTEC";
        public const string cExtensions   = "/user/Data/ThirdParty/SOLNOTEC/extensions";
        public const string cForce        = "/user/Data/ThirdParty/SOLNOTEC/force";
        public const string cDebug        = "/user/Data/ThirdParty/SOLNOTEC/debug";
        public const string cDevelopment  = "SOLNOTEC.Development.flag";
        public const string cSiteSku      = "SOLNOTEC.SOLNOTEC.Site";
        public const string cAll          = "ALL";
        /// <summary>
        /// Separates the pieces of an entry name; buildName joins with it and parse splits on it,
        /// so no piece may contain it.
        /// </summary>
        public const char   cSep          = '~';
        public const string cBadKey       = "INVALID-KEY";
        /// <summary>
        /// Stands in for a blank key in file names; parse maps it back to an empty key.
        /// </summary>
        public const string cNoKey        = "NO-KEY";
        /// <summary>
        /// Not hex, so it is written only through freeName and never passes fileKey.
        /// </summary>
        public const string cFreeKey      = "FREE";
    }
}
