/*
 * Reads typed values from the controller's JSON rows and normalizes MAC addresses. Every getter
 * goes through token, so a null object, an empty key, an absent key and a JSON null value all give
 * the caller's default. The typed getters then coerce integers, floats, booleans and numeric or
 * boolean strings. mac gives the lowercase colon form used for IDs, and apiMac turns that into the
 * uppercase dash form.
 */
using Newtonsoft.Json.Linq;
using System;

namespace SOLNOTEC.Devices
{
    // Small JToken readers used by the Omada parsers.
    public static class OmadaJson
    {
        /// <summary>
        /// Collapses "missing" and "present but null" into one null result, so the getters below
        /// only need a single fallback check.
        /// </summary>
        public static JToken token(JObject o, string key)
        {
            if (o == null || string.IsNullOrEmpty(key)) return null;
            JToken v = SOLNOTEC.Support.SOLNOTECJson.get(o, key);
            if (!SOLNOTEC.Support.SOLNOTECJson.isNull(v)) return v;
            return null;
        }

        public static string getString(JObject o, string key, string def = "")
        {
            return SOLNOTEC.Support.SOLNOTECJson.text(token(o, key), def);
        }

        public static bool getBool(JObject o, string key, bool def = false)
        {
            JToken v = token(o, key);
            if (v == null) return def;
            if (v.Type == JTokenType.Boolean) return (bool)v;
            // An integer counts as true when it is not zero, so 1 and 2 both read as true and 0
            // reads as false.
            if (v.Type == JTokenType.Integer) return (long)v != 0;
            bool result;
            // Any other token is read as text; bool.TryParse accepts "true" or "false" in any
            // letter case, and anything else gives the default.
            return bool.TryParse(v.ToString(), out result) ? result : def;
        }

        public static long getLong(JObject o, string key, long def = 0)
        {
            JToken v = token(o, key);
            if (v == null) return def;
            if (v.Type == JTokenType.Integer) return (long)v;
            // A float is truncated toward zero, so 3.9 gives 3 and -3.9 gives -3.
            if (v.Type == JTokenType.Float) return (long)(double)v;
            if (v.Type == JTokenType.Boolean) return (bool)v ? 1 : 0;
            long result;
            // A numeric string such as "42" gives 42; a non-numeric string gives the default.
            return long.TryParse(v.ToString(), out result) ? result : def;
        }

        public static int getInt(JObject o, string key, int def = 0)
        {
            return (int)getLong(o, key, def);
        }

        public static double getDouble(JObject o, string key, double def = 0)
        {
            return SOLNOTEC.Support.SOLNOTECJson.number(token(o, key)) ?? def;
        }

        public static JObject getObject(JObject o, string key)
        {
            return SOLNOTEC.Support.SOLNOTECJson.obj(token(o, key));
        }

        public static JArray getArray(JObject o, string key)
        {
            // Returns an empty array instead of null, so callers can loop over the result without
            // a null check.
            return SOLNOTEC.Support.SOLNOTECJson.array(token(o, key)) ?? new JArray();
        }

        public static string mac(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Dashes become colons, so "AA-BB-CC-DD-EE-FF" gives "aa:bb:cc:dd:ee:ff".
            string text = value.Trim().ToLowerInvariant().Replace('-', ':');
            // A bare 12-digit form gets a colon before each pair after the first: "AABBCCDDEEFF"
            // gives "aa:bb:cc:dd:ee:ff". Other lengths are returned as they are after trimming and
            // lowercasing.
            if (text.Length == 12 && text.IndexOf(':') < 0)
            {
                string result = string.Empty;
                for (int i = 0; i < 12; i += 2)
                {
                    result += (i == 0 ? string.Empty : ":") + text.Substring(i, 2);
                }
                text = result;
            }
            return text;
        }

        public static string apiMac(string value)
        {
            // Turns the colon form back into uppercase dashes, so "aa:bb:cc:dd:ee:ff" gives
            // "AA-BB-CC-DD-EE-FF".
            return mac(value).ToUpperInvariant().Replace(':', '-');
        }
    }
}
