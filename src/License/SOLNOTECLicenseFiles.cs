/*
 * Names, parses and manages the license, flag and debug files under the root folders in
 * SOLNOTECLicensePaths. An entry name joins key, sku, id, version and bundle with the separator
 * character; buildName writes it and parse splits it back into a SkuKey. Each piece is reduced to
 * a safe character set before joining. driverVersion and licenseRequired read tags from the
 * assembly's embedded manifest. All file operations catch exceptions and report them through
 * onException, returning empty, false or an empty list instead of throwing.
 */
using Crestron.SimplSharp;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using SOLNOTEC.License;

namespace SOLNOTEC.License
{
    /// <summary>Path and file tools.</summary>
    public static class SOLNOTECLicenseFiles
    {
        public static Action<string>                            onConsole   = null;
        public static Action<string, Exception>                 onException = null;

        /// <summary>Creates the three working directories. Safe every run; overwrites nothing.</summary>
        public static void ensureDirs()
        {
            onConsole?.Invoke("ensureDirs");
            try
            {
                // The root is created first, since the two subfolders are paths under it.
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cRoot);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cExtensions);
                SOLNOTECFile.EnsureDirectory(SOLNOTECLicensePaths.cDebug);
            }
            catch (Exception x) { onException?.Invoke("ensureDirs", x); }
        }

        /// <summary>Delete every file in the named directory. Missing directory is not an error.</summary>
        public static void clearFolder(string folder)
        {
            onConsole?.Invoke("clearFolder " + folder);
            try
            {
                // A failure on one file is reported inside delete and the loop goes on; only a
                // failure to list the folder ends the loop.
                foreach (string name in SOLNOTECFile.List(folder, "*"))
                    delete(folder, name);
            }
            catch (Exception x) { onException?.Invoke("clearFolder", x); }
        }

        /// <summary>
        /// Entry name: key ~ sku [~ id [~ version [~ bundle]]].
        /// Key, id and version are sanitized here; an unknown bundle is dropped.
        /// </summary>
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke("entryName " + sku + " " + id + " " + version + " " + bundle);
            // Only the key goes through fileKey here; freeName calls buildName directly with the
            // free key.
            return buildName(fileKey(key), sku, id, version, bundle);
        }

        private static string buildName(string key, string sku, string id, string version, string bundle)
        {
            onConsole?.Invoke("buildName " + sku + " " + id + " " + version + " " + bundle);

            // The key and sku are always present; for example, key "AB12" and sku "S" give the
            // head "AB12~S".
            string head = string.Format("{0}{1}{2}", key, SOLNOTECLicensePaths.cSep, sku);
            string piece32   = fileId(id);
            string pieceVer  = fileVersion(version);
            string tail      = isBundle(bundle) ? bundle : string.Empty;

            // Trailing pieces are kept only as far as the last non-empty one, and earlier blanks
            // stay as empty slots so parse finds each piece in a fixed position. Id "", version
            // "1.0" and no bundle give "AB12~S~~1.0".
            if (tail != string.Empty) return string.Format("{0}{1}{2}{1}{3}{1}{4}", head, SOLNOTECLicensePaths.cSep, piece32, pieceVer, tail);
            if (pieceVer != string.Empty) return string.Format("{0}{1}{2}{1}{3}", head, SOLNOTECLicensePaths.cSep, piece32, pieceVer);
            if (piece32 != string.Empty) return string.Format("{0}{1}{2}", head, SOLNOTECLicensePaths.cSep, piece32);
            return head;
        }

        /// <summary>Version piece: digits and dots only, capped at 16; blank in, blank out.</summary>
        public static string fileVersion(string version)
        {
            onConsole?.Invoke("fileVersion");
            string result = string.Empty;
            string source = (version ?? string.Empty).Trim();
            // Keeps only digits and dots, so " 1.2.3-beta" gives "1.2.3".
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // The limit is checked before appending, so the result never has more than 16
                // characters.
                if (result.Length == 16) return result;
                if (c == '.' || (c >= '0' && c <= '9')) result += c.ToString();
            }
            return result;
        }

        /// <summary>Id piece: 0-9A-Za-z survivors, capped at 32.</summary>
        public static string fileId(string id)
        {
            onConsole?.Invoke("fileId");
            string result = string.Empty;
            string source = (id ?? string.Empty).Trim();
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (result.Length == 32) return result;
                // Keeps only ASCII letters and digits, so "ab-12_CD" gives "ab12CD", and the
                // result stops at 32 characters.
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) result += c.ToString();
            }
            return result;
        }

        /// <summary>
        /// File-name-strict key value: uppercase hex digits and hyphens, 1 to 64.
        /// Blank gives NO-KEY, anything else invalid gives INVALID-KEY.
        /// </summary>
        public static string fileKey(string key)
        {
            onConsole?.Invoke("fileKey");
            string result = (key ?? string.Empty).Trim().ToUpper();
            // A blank key becomes NO-KEY, and parse turns that back into an empty key.
            if (result == string.Empty) return SOLNOTECLicensePaths.cNoKey;
            if (result.Length > 64) return SOLNOTECLicensePaths.cBadKey;
            // Only hyphens, digits and A to F pass after uppercasing, so "ab-12" gives "AB-12"
            // while "xyz" gives INVALID-KEY.
            foreach (char c in result) if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F')) return SOLNOTECLicensePaths.cBadKey;
            return result;
        }

        public static string freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke("freeName " + sku + " " + id + " " + version);
            // Skips fileKey because FREE contains R, which is not a hex digit, so fileKey would
            // turn it into INVALID-KEY.
            return buildName(SOLNOTECLicensePaths.cFreeKey, sku, id, version, string.Empty);
        }

        public static bool isFree(SkuKey sk)
        {
            onConsole?.Invoke("isFree " + sk.sku);
            // A name that is not an entry never counts as free, even if its text contains the free
            // key.
            return sk.isEntry && string.Equals(sk.key, SOLNOTECLicensePaths.cFreeKey, StringComparison.Ordinal);
        }

        public static string siteName(string key)
        {
            onConsole?.Invoke("siteName");
            // The site license uses the fixed site sku with no id, version or bundle, so its name
            // is the key, the separator and the sku.
            return entryName(SOLNOTECLicensePaths.cSiteSku, key);
        }

        /// <summary>True when bundle names a known bundle (never blank, never ALL).</summary>
        public static bool isBundle(string bundle)
        {
            onConsole?.Invoke("isBundle " + bundle);
            // A blank or unknown name is rejected, which is why buildName drops it and bundleSku
            // returns empty.
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        /// <summary>cBundlePrefix + bundle, or empty when not a bundle.</summary>
        public static string bundleSku(string bundle)
        {
            onConsole?.Invoke("bundleSku " + bundle);
            // For example, "Toolkit" gives "SOLNOTEC.SOLNOTEC.Toolkit".
            return isBundle(bundle) ? SOLNOTECLicensePaths.cBundlePrefix + bundle : string.Empty;
        }

        /// <summary>
        /// Inverse of bundleSku: the cBundles entry whose bundleSku equals sku, or empty.
        /// </summary>
        public static string bundleOfSku(string sku)
        {
            onConsole?.Invoke("bundleOfSku " + sku);
            foreach (string bundle in SOLNOTECLicensePaths.cBundles)
                if (string.Equals(sku, SOLNOTECLicensePaths.cBundlePrefix + bundle, StringComparison.Ordinal)) return bundle;
            return string.Empty;
        }

        /// <summary>Entry name for a bundle's sku under key.</summary>
        public static string bundleName(string bundle, string key)
        {
            onConsole?.Invoke("bundleName " + bundle);
            // An unknown bundle gives an empty sku, so the name becomes the key, the separator and
            // nothing else.
            return entryName(bundleSku(bundle), key);
        }

        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke("writeFlag " + folder + " " + name);
            writeEmpty(folder, name);
        }

        private static void writeEmpty(string folder, string name)
        {
            onConsole?.Invoke("writeEmpty " + folder + " " + name);
            // An existing file is left untouched, so writing the same flag twice keeps the first
            // file.
            try { if (!SOLNOTECFile.Exists(folder, name)) SOLNOTECFile.WriteAtomic(folder, name, string.Empty); }
            catch (Exception x) { onException?.Invoke("writeEmpty", x); }
        }

        public static void delete(string folder, string name)
        {
            onConsole?.Invoke("delete " + folder + " " + name);
            try { SOLNOTECFile.Delete(folder, name); }
            catch (Exception x) { onException?.Invoke("delete", x); }
        }

        public static SkuKey parse(string name)
        {
            onConsole?.Invoke("parse " + name);
            // Splits on the separator: two to five pieces make an entry, and anything else keeps
            // the whole name as sku with the other fields empty.
            string[] parts = (name ?? string.Empty).Split(SOLNOTECLicensePaths.cSep);
            bool entry = parts.Length >= 2 && parts.Length <= 5;
            return new SkuKey
            {
                sku     = entry ? parts[1] : (name ?? string.Empty),
                key     = entry && parts[0] != SOLNOTECLicensePaths.cNoKey ? parts[0] : string.Empty,
                id      = entry && parts.Length >= 3 ? parts[2] : string.Empty,
                version = entry && parts.Length >= 4 ? parts[3] : string.Empty,
                bundle  = entry && parts.Length == 5 ? parts[4] : string.Empty,
                isEntry = entry
            };
        }

        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke("list " + folder);
            List<SkuKey> result = new List<SkuKey>();
            // An error partway through keeps the entries parsed so far and reports the failure.
            try { foreach (string name in SOLNOTECFile.List(folder, "*")) result.Add(parse(name)); }
            catch (Exception x) { onException?.Invoke("list", x); }
            return result;
        }

        /// <summary>Driver revision from the enclosing library; empty when not found.</summary>
        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke("driverVersion");
            // A tag such as "<?DRIVERVER[1.2.3]>" in the manifest gives "1.2.3".
            Match m = Regex.Match(manifest(assembly), @"<\?DRIVERVER\[([\d\.]+)\]>");
            if (!m.Success) return string.Empty;
            return m.Groups[1].Value;
        }

        /// <summary>Reads the LICENSE_REQUIRED tag; null when the tag is absent.</summary>
        public static bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke("licenseRequired");
            // The tag value must be letters only; a missing tag or a missing manifest gives null.
            Match m = Regex.Match(manifest(assembly), @"<\?LICENSE_REQUIRED\[([A-Za-z]+)\]>", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            return string.Equals(m.Groups[1].Value, "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private static string manifest(Assembly b)
        {
            onConsole?.Invoke("manifest");
            try
            {
                // The first embedded resource whose name ends with the assembly name plus
                // ".cpfn.xml" is read in full; none found or any failure gives an empty string.
                string suffix = b.GetName().Name + ".cpfn.xml";
                foreach (string resource in b.GetManifestResourceNames())
                {
                    if (!resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream stream = b.GetManifestResourceStream(resource))
                    using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd();
                }
            }
            catch (Exception x) { onException?.Invoke("manifest", x); }
            return string.Empty;
        }

        public static bool isDevelopment()
        {
            onConsole?.Invoke("isDevelopment");
            // Development mode depends only on a flag file in the root folder.
            try { return SOLNOTECFile.Exists(SOLNOTECLicensePaths.cRoot, SOLNOTECLicensePaths.cDevelopment); }
            catch (Exception x) { onException?.Invoke("isDevelopment", x); }
            return false;
        }

        /// <summary>True when the flag exists (this sku or ALL) in folder.</summary>
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke("flagExists " + folder + " " + sku);
            try
            {
                // A flag named after the sku or the ALL flag in the same folder is enough; an
                // error reads as not present.
                if (SOLNOTECFile.Exists(folder, sku)) return true;
                if (SOLNOTECFile.Exists(folder, SOLNOTECLicensePaths.cAll)) return true;
            }
            catch (Exception x) { onException?.Invoke("flagExists", x); }
            return false;
        }
    }
}
