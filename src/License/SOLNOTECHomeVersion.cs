/*
 * Finds the host firmware version by sending the "hostver" console command and caches the first
 * result that parses. version and atLeast both run query under one lock, so concurrent callers
 * share a single attempt and read a consistent major, minor and text. Failed attempts are limited:
 * the first three run on demand, then at most one every ten seconds. Until a query succeeds,
 * version returns empty and atLeast returns the caller's unknown value.
 */
using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    /// <summary>Host firmware version lookup.</summary>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string>               onConsole   = null;
        public static Action<string, Exception>    onException = null;

        private static readonly object             gate         = new object();
        private static          string             hostVersion  = string.Empty;
        private static          int                hostMajor    = 0;
        private static          int                hostMinor    = 0;
        private static          int                attempts     = 0;
        private static          int                lastAttempt  = 0;

        /// <summary>
        /// host version, empty until one query succeeds.
        /// </summary>
        public static string version()
        {
            onConsole?.Invoke("version");
            // Taking the lock around both query and the read keeps another thread from seeing a
            // half-written result.
            lock (gate) { query(); return hostVersion; }
        }

        /// <summary>True when host is at least major.minor. unknown until query succeeds.</summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke(string.Format("atLeast({0}, {1})", major, minor));
            lock (gate)
            {
                query();
                // With no version yet, the caller chooses the answer through unknown, e.g.
                // atLeast(2, 3) returns false by default.
                if (hostVersion == string.Empty) return unknown;
                // Compares the stored pair: with hostMajor 2 and hostMinor 3, atLeast(2, 3) and
                // atLeast(1, 9) are true and atLeast(2, 4) is false.
                return (hostMajor > major) || (hostMajor == major && hostMinor >= minor);
            }
        }

        /// <summary>
        /// Queries until one succeeds; after three tries, at most once every ten seconds.
        /// </summary>
        private static void query()
        {
            // Once a version is cached, no more commands are sent.
            if (hostVersion != string.Empty) return;
            // Attempts four and later wait 10000 ms after the last one: with lastAttempt at T, a
            // call at T+4000 returns at once and a call at T+10000 queries again. The int
            // subtraction still gives the elapsed time when TickCount wraps.
            if (attempts >= 3 && Environment.TickCount - lastAttempt < 10000) return;

            attempts++;
            lastAttempt = Environment.TickCount;
            onConsole?.Invoke(string.Format("query ({0})", attempts));

            try
            {
                string response = string.Empty;
                bool   success  = CrestronConsole.SendControlSystemCommand("hostver", ref response);

                Match match = matchVersion(response);
                onConsole?.Invoke(string.Format("hostver success = {0}, pattern match = {1}", success, match.Success));
                // A failed command or an unmatched reply leaves hostVersion empty, so the next
                // allowed call tries again.
                if (!match.Success) return;

                // The numbers come from the first and second components of the matched text, so
                // "1.2.3" gives hostMajor 1 and hostMinor 2.
                hostMajor = int.Parse(match.Groups[2].Value);
                hostMinor = int.Parse(match.Groups[3].Value);
                // Stored after both numbers parse; if int.Parse throws, hostVersion stays empty
                // and the numbers are not used.
                hostVersion = match.Groups[1].Value;
            }
            catch (Exception x) { onException?.Invoke("query", x); }
        }

        /// <summary>
        /// Finds the version line that follows a known model name.
        /// </summary>
        private static Match matchVersion(string response)
        {
            onConsole?.Invoke("matchVersion");
            Match m = Match.Empty;
            foreach (string rev in new string[] { "CP4N", "CP4" })
            {
                // Needs the model name, a line break (with or without a carriage return), then
                // three dot-separated numbers. The names are tried in order and the first match
                // wins.
                m = Regex.Match(response ?? String.Empty, Regex.Escape(rev) + "\r?\n((\\d+)\\.(\\d+)\\.\\d+)");
                if (m.Success) break;
            }
            return m;
        }
    }
}
