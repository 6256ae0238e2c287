/*
 * Null-tolerant readers over Newtonsoft tokens.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Reads Newtonsoft tokens without throwing: a null object, a missing key, a JSON null and an
    /// undefined token all count as absent, so text falls back to its default, number gives null,
    /// and obj and array give null for any other token type.
    /// </summary>
    public static class SOLNOTECJson
    {
        public static JToken get(JObject o, string key)
        {
            return o?[key];
        }

        public static bool isNull(JToken token)
        {
            return token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined;
        }

        public static string text(JToken token, string def)
        {
            if (isNull(token)) return def;
            // A string token comes back without JSON quotes; any other token uses ToString, so the
            // integer 5 gives "5".
            return token.Type == JTokenType.String ? (string)token : token.ToString();
        }

        /// <summary>An integer, float or numeric string as a double; null otherwise.</summary>
        public static double? number(JToken token)
        {
            if (isNull(token)) return null;
            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float) return (double)token;
            double value;
            // Invariant culture makes "1.5" parse the same on every locale; "1,5" gives null.
            if (token.Type == JTokenType.String && double.TryParse((string)token, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            return null;
        }

        public static JObject obj(JToken token)
        {
            return token as JObject;
        }

        public static JArray array(JToken token)
        {
            return token as JArray;
        }
    }
}
