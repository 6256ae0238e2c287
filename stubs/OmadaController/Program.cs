/*
 * Starts the switch-controller stand-in for a person:
 *   dotnet run --project stubs/OmadaController -- --host localhost --port 8043 --client-id ID --client-secret SECRET
 * It serves two switches of eight PoE ports (ports 1 and 2 powered) until Enter is pressed.
 */
using System;
using System.Collections.Generic;

namespace OmadaStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                ["--host"] = "localhost", ["--port"] = "8043", ["--client-id"] = "client", ["--client-secret"] = "secret"
            };
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            List<StandInSwitch> switches = new List<StandInSwitch>
            {
                StandInSwitch.Make("AA-BB-CC-00-00-01", "Rack A", "192.0.2.11", 8, 1, 2),
                StandInSwitch.Make("AA-BB-CC-00-00-02", "Rack B", "192.0.2.12", 8, 1, 2)
            };
            using (ControllerStandIn controller = ControllerStandIn.Start(options["--host"], int.Parse(options["--port"]), options["--client-id"], options["--client-secret"], switches))
            {
                Console.WriteLine("Switch-controller stand-in on https://{0}:{1}; press Enter to stop.", options["--host"], controller.Port);
                Console.ReadLine();
            }
        }
    }
}
