/*
 * Does the host's part for the platform: creates it, applies the values given on the command line
 * as the host applies a configuration step (Verify, then Save), prints each switch's slots once
 * discovery has ended, and then takes commands from standard input:
 *   on|off|toggle|cycle SWITCH SLOT    (both counted from 1)
 *   list
 *   quit
 * Options: --host --port --user --password --site --polling.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Omada.PoE.Platform;
using SOLNOTEC.SDK.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public static class Program
{
    public static int Main(string[] args)
    {
        Dictionary<string, string> options = new Dictionary<string, string>();
        // Arguments are read in pairs, so a last argument without a value is ignored, and a
        // repeated option keeps its last value.
        for (int i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
        string option(string name) => options.TryGetValue(name, out string value) ? value : string.Empty;

        // An option left out of the command line becomes an empty string, except port and polling,
        // which default to 443 and 60; a non-numeric --port or --polling throws from long.Parse.
        Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>
        {
            [av.mv(834579156)] = new DriverEntityValue(option("--host")),
            [av.mv(834579211)] = new DriverEntityValue(options.ContainsKey("--port") ? long.Parse(option("--port")) : 443L),
            [av.mv(834653230)] = new DriverEntityValue(option("--user")),
            [av.mv(834653426)] = new DriverEntityValue(option("--password")),
            [CPLLCSDKPlatformFields.PollingKey] = new DriverEntityValue(options.ContainsKey("--polling") ? long.Parse(option("--polling")) : 60L)
        };
        // Without --site, no entry for it is sent at all.
        if (options.ContainsKey("--site")) values[av.mv(834653458)] = new DriverEntityValue(option("--site"));

        // The using block disposes the platform on every exit from it, including the early return
        // 1 after a configuration error.
        using (Platform platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources()))
        {
            // Save runs only after Verify returns no errors, because the first error list with
            // entries returns 1.
            foreach (DataDrivenConfigurationController.ApplyConfigurationAction action in new[] { DataDrivenConfigurationController.ApplyConfigurationAction.Verify, DataDrivenConfigurationController.ApplyConfigurationAction.Save })
            {
                ConfigurationItemErrors errors = platform.Configuration.ApplyConfiguration(action, av.mv(834579170), values);
                if (errors.Count > 0)
                {
                    foreach (KeyValuePair<string, string> error in errors) Console.WriteLine("{0} error: {1}: {2}", action, error.Key, error.Value);
                    return 1;
                }
            }

            // Waits at most 60 seconds for linking to end; after that the list shows whatever
            // switches exist by then.
            SpinWait.SpinUntil(() => !platform.isLinking, 60000);
            // Sorting by ID keeps a switch's number the same from one command to the next while
            // the set of switches does not change.
            List<CPLLCSDKPairedListRelays> switches() => platform.Extensions.OfType<CPLLCSDKPairedListRelays>().OrderBy(s => s.ID).ToList();
            void list()
            {
                int number = 0;
                foreach (CPLLCSDKPairedListRelays relays in switches())
                {
                    Console.WriteLine("Switch {0}: {1}", ++number, relays.Device.Name);
                    for (int slot = 0; slot < relays.Count; slot++)
                    {
                        // A hidden slot is skipped but keeps its number, so the printed slot
                        // numbers can have gaps.
                        if (relays.isShown(slot)) Console.WriteLine("  {0} {1} {2}", slot + 1, relays.Names[slot], relays.States[slot] ? "ON" : "OFF");
                    }
                }
            }
            list();

            string line;
            // End of input (a null line) ends the loop just as quit does.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 1 && words[0] == "list")
                {
                    list();
                    continue;
                }
                List<CPLLCSDKPairedListRelays> all = switches();
                // The range checks run left to right, so all[which - 1] is read only once which is
                // known to be in range; for example, "on 3 1" with two switches prints the usage.
                // A hidden slot can still be addressed, since the check uses Count.
                if (words.Length != 3 || !int.TryParse(words[1], out int which) || !int.TryParse(words[2], out int slotNumber) ||
                    which < 1 || which > all.Count || slotNumber < 1 || slotNumber > all[which - 1].Count)
                {
                    Console.WriteLine("Usage: on|off|toggle|cycle SWITCH SLOT, list, quit");
                    continue;
                }
                CPLLCSDKPairedListRelays chosen = all[which - 1];
                int index = slotNumber - 1;
                // The state is taken before the command runs so that a toggle knows which state to
                // wait for.
                bool before = chosen.States[index];
                switch (words[0])
                {
                    case "on": chosen.setOn(index); break;
                    case "off": chosen.setOff(index); break;
                    case "toggle": chosen.setToggle(index); break;
                    // setCycle returns false when the slot has no relay, and continue skips the
                    // wait below.
                    case "cycle": Console.WriteLine("Cycle {0}", chosen.setCycle(index) ? "started" : "failed"); continue;
                    // The verb is checked only after the numbers, so "foo 1 1" reaches this case
                    // while "foo" alone prints the usage.
                    default: Console.WriteLine("Unknown command " + words[0]); continue;
                }
                // on expects true, off expects false, and toggle expects the reverse of before;
                // for example, toggling a slot that was ON expects false.
                bool expected = words[0] == "on" || (words[0] == "toggle" && !before);
                // Waits at most 10 seconds; when the expected state is on, the slot's name must
                // also be non-empty, and after a timeout the current values are printed anyway.
                SpinWait.SpinUntil(() => chosen.States[index] == expected && (!expected || chosen.Names[index] != string.Empty), 10000);
                Console.WriteLine("  {0} {1} {2}", slotNumber, chosen.Names[index], chosen.States[index] ? "ON" : "OFF");
            }
        }
        // Returns 0 after quit or end of input, and 1 only when a configuration step reported
        // errors.
        return 0;
    }
}
