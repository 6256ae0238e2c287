/*
 * Stand-in for the controller host's console (Crestron.SimplSharp.CrestronConsole), which no
 * registry serves. PrintLine writes to standard output. SendControlSystemCommand answers only
 * "hostver", the way the host does: its model line, then its version, taken from the setting
 * CRESTRON_HOSTVER (for example "2.3.4"); without that setting the command fails.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            string version = Environment.GetEnvironmentVariable("CRESTRON_HOSTVER");
            if (command.Trim() != "hostver" || string.IsNullOrEmpty(version))
            {
                reply = string.Empty;
                return false;
            }
            reply = "CP4N\r\n" + version.Trim() + "\r\n";
            return true;
        }
    }
}
