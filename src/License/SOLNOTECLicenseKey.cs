/*
 * Builds a license key from a DLL name and the processor's MAC address. MAC reads the first
 * adapter's address, trimmed and uppercased. getKey hashes "DLL_MAC" with MD5 over UTF-16LE bytes
 * and formats the first 28 hex characters into dash-separated groups of four. Both methods report
 * exceptions through onException and return empty instead of throwing.
 */
using Crestron.SimplSharp;
using System;
using System.Text;

namespace SOLNOTEC.License
{
    /// <summary>License key derivation from the processor MAC.</summary>
    public static class SOLNOTECLicenseKey
    {
        public static Action<string>             onConsole   = null;
        public static Action<string, Exception>  onException = null;

        /// <summary>MAC, or empty and failure on exception.</summary>
        public static string MAC()
        {
            onConsole?.Invoke("MAC");
            try
            {
                // Asks for adapter 0 only; a null result is treated as empty and logged, not
                // thrown.
                string mac = (CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? string.Empty).Trim().ToUpperInvariant();
                if (mac == string.Empty) onConsole?.Invoke("MAC empty");
                return mac;
            }
            catch (Exception x) { onException?.Invoke("MAC", x); return string.Empty; }
        }

        /// <summary>MD5 of (DLL name + "_" + MAC), dashes in; empty on any exception.</summary>
        public static string getKey(string dll, string mac)
        {
            onConsole?.Invoke("getKey " + dll);
            try { return dash(hash(dll, mac)); }
            catch (Exception x) { onException?.Invoke("getKey", x); }
            return string.Empty;
        }

        /// <summary>32-hex: uppercase "DLL_MAC", UTF-16LE, MD5.</summary>
        private static string hash(string dll, string mac)
        {
            onConsole?.Invoke("hash " + dll);
            // Both parts are uppercased, so the same DLL and MAC give the same key whatever their
            // letter case.
            string     source  = dll.ToUpperInvariant() + "_" + mac.ToUpperInvariant();
            Encoder    encoder = Encoding.Unicode.GetEncoder();
            // Encoding.Unicode uses two bytes per character, so the buffer is exactly twice the
            // string length.
            byte[]     bytes   = new byte[source.Length * 2];
            encoder.GetBytes(source.ToCharArray(), 0, source.Length, bytes, 0, true);
            return CPLLCMD5.computeHex(bytes, true);
        }

        /// <summary>First 28 characters, a dash after every four.</summary>
        private static string dash(string h)
        {
            onConsole?.Invoke("dash");
            StringBuilder result = new StringBuilder();
            // Takes 7 groups of 4 from the first 28 hex characters with 6 dashes between them, 34
            // characters in all, e.g. "0123-4567-...". The result uses only hex digits and hyphens
            // and stays well under 64 characters, so it passes fileKey.
            for (int i = 0; i < 28; i += 4)
            {
                int j;
                for (j = i; j < 4 + i; j++) result.Append(h[j]);
                // Stops after the seventh group so that no dash trails the key.
                if (j == 28) break;
                result.Append('-');
            }
            return result.ToString();
        }
    }
}
