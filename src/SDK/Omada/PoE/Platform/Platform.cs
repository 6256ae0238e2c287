/*
 * Signs in to the switch controller, discovers its switches and ports, and turns each accepted
 * switch into one CPLLCSDKPairedListRelays extension whose slots are that switch's ports. The
 * constructor defines the configuration fields and gives the client its callbacks.
 * applyConfiguration then decides from the entered values whether to check the login and start
 * link through linkInBackground; link calls itself again through linkAgain until it succeeds or
 * the login is rejected. While discovery runs, the client calls onDeviceAdded and onDeviceUpdated
 * for each port, and the switches map, guarded by a lock on itself, routes each port to its
 * switch's extension. The ports that get a name are kept per switch in displayedPorts, which is
 * guarded together with selectionSwitches by a lock on displayedPorts, and they are saved as a
 * sorted list once the switch's configuration has been applied.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Omada.PoE.Platform
{
    /// <summary>
    /// Omada based Power over Ethernet platform integration.
    /// </summary>
    public class Platform : CPLLCSDKPlatform
    {

        /// <summary>
        /// Background link accepted flag.
        /// </summary>
        private bool linkAccepted;

        /// <summary>
        /// Current port discovery completed flag.
        /// </summary>
        private bool discoveryDone;

        /// <summary>
        /// Login rejected during the first verification flag.
        /// </summary>
        private volatile bool loginStale;

        /// <summary>
        /// Discovery synchronization object.
        /// </summary>
        private readonly object discoveryLock = new object();

        /// <summary>
        /// Omada client.
        /// </summary>
        private readonly SOLNOTEC.Devices.SOLNOTECOmada omada = new SOLNOTEC.Devices.SOLNOTECOmada();

        /// <summary>
        /// Switch-backed platform extensions indexed by switch ID.
        /// </summary>
        private readonly Dictionary<string, CPLLCSDKPairedListRelays> switches = new Dictionary<string, CPLLCSDKPairedListRelays>();

        /// <summary>
        /// Displayed port numbers indexed by switch ID.
        /// </summary>
        private readonly Dictionary<string, HashSet<int>> displayedPorts = new Dictionary<string, HashSet<int>>();

        /// <summary>
        /// Switch IDs with saved port selection support enabled.
        /// </summary>
        private readonly HashSet<string> selectionSwitches = new HashSet<string>();

        /// <summary>
        /// No configuration action other than initialization has run yet.
        /// </summary>
        private bool firstApply = true;

        /// <summary>
        /// Omada based Power over Ethernet platform integration.
        /// </summary>
        /// <param name="args">Driver controller creation arguments.</param>
        /// <param name="resources">Driver entity implementation resources.</param>
        public Platform(
            DriverControllerCreationArgs args,
            DriverImplementationResources resources
            )
            : base(
                args,
                resources,
                definition,
                av.mv(834653985),
                av.mv(834653966)
                )
        {
            // Any failure while defining fields or wiring the client goes to onException and does
            // not leave the constructor.
            try
            {
                // Fields are defined first, because applyConfiguration reads them back by the same
                // keys.
                definePlatform();
                // Callbacks are set on the client before the apply handler can start a link, so
                // ports found during discovery reach onDeviceAdded.
                wireClient();
                useApply(
                    applyConfiguration
                    );
            }
            catch (Exception e)
            {
                // The static definition field is already set at this point, since static
                // initializers run before the first instance is built.
                onException(av.mv(834654079), e);
            }
        }

        /// <summary>
        /// Device definition.
        /// </summary>
        private static SOLNOTECBaseDevice definition = new SOLNOTECBaseDevice()
        {
            Name = av.mv(834654040),
            URL = av.mv(834654025)
        };

        /// <summary>
        /// Releases the Omada client.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(av.mv(834654107));
            omada.Dispose();
            base.Dispose();
        }

        protected override void handleDebug()
        {
            onConsole?.Invoke(av.mv(834654200));
            base.handleDebug();
            // This is passed after the base handling, so the client logs through the console
            // delegate as it stands once the base class has handled the change.
            omada.setConsole(onConsole);
        }

        private void definePlatform()
        {
            onConsole?.Invoke(av.mv(834654165));
            // beginPlatform and endPlatform enclose every field definition below.
            beginPlatform(false);

            // No host is given by default, and the port defaults to 443.
            Fields.establishIP(string.Empty, 443);
            establishSOLNOTEC();

            // The first two fields are read back as user and password in applyConfiguration, and a
            // blank value in either one stops linking.
            Fields.addString(av.mv(834653230), av.mv(834653210), av.mv(834653194), string.Empty, false, false);
            Fields.addString(av.mv(834653426), av.mv(834653402), av.mv(834653382), string.Empty, false, false);
            // The third field is the site, and its default is the same value that link uses when
            // the site is left blank.
            Fields.addString(av.mv(834653458), av.mv(834653442), av.mv(834653559), av.mv(834653673), false, false);
            // Polling uses 60 seconds, with 30 and 3600 as its bounds.
            Fields.addPollingSeconds(60, 30, 3600, av.mv(834653663));
            // Errors are tied to the user and password fields, the same keys that
            // applyConfiguration reads.
            Fields.errorsOn(av.mv(834589507), av.mv(834653230), av.mv(834653426));

            endPlatform();
        }

        private void wireClient()
        {
            onConsole?.Invoke(av.mv(834654885));
            omada.setConsole(onConsole);
            omada.onException = onException;
            omada.onError = onError;
            omada.onInvalidIP = invalidIPAddress;
            // link later replaces this onInvalidLogin with a handler that only records the
            // rejection.
            omada.onInvalidLogin = invalidLogin;
            // Discovered devices arrive through onAdd and later changes through onUpdate, and both
            // run the port routing below.
            omada.onAdd = onDeviceAdded;
            omada.onUpdate = onDeviceUpdated;
        }

        private void applyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            onConsole?.Invoke(string.Format(av.mv(834654851), av.mv(834653985), action, stepId));

            // verifying is true only when the first action after initialization is Verify. Every
            // non-Initialize action clears firstApply, so a later Verify leaves it false.
            bool verifying = firstApply && action == DataDrivenConfigurationController.ApplyConfigurationAction.Verify;
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.Initialize)
            {
                firstApply = false;
            }
            // Only link or TCP steps can start a link. For any other step the method returns after
            // reading the values and does not touch the client.
            bool linkStep = isLinkStep(action, stepId) || isTcpStep(action, stepId);
            bool saving = action == DataDrivenConfigurationController.ApplyConfigurationAction.Save && stepId == av.mv(834579170);

            string host = Fields.getString(av.mv(834579156)).Trim();
            int port = (int)Fields.getLong(av.mv(834579211));
            string user = Fields.getString(av.mv(834653230)).Trim();
            string password = Fields.getString(av.mv(834653426)).Trim();
            string site = Fields.getString(av.mv(834653458)).Trim();
            int polling = Fields.getPollingSeconds();
            // The key joins every setting, password included. Changing any one of them makes the
            // key differ from linkedKey and forces a new login check.
            string key = string.Format(
                        av.mv(834654946),
                        host,
                        port,
                        user,
                        password,
                        site,
                        polling);
            if (linkStep)
            {
                // A blank user or password cancels linking. invalidToken is raised in that case,
                // except on the saving step.
                if (user == string.Empty || password == string.Empty)
                {
                    linkStep = false;
                    if (!saving)
                    {
                        invalidToken();
                    }
                }
            }
            if (linkStep && getErrors()
                .Count == 0)
            {
                // The login is checked again when no link has been accepted, when the last
                // first-Verify login was rejected, or when any setting has changed. For example,
                // after a successful link with unchanged values all three are false and the client
                // is not called.
                if (!linkAccepted || loginStale || key != linkedKey)
                {
                    // checkLogin can also return null. Null is not false, so it falls through to
                    // the last branch and links.
                    bool? login = omada.checkLogin(host, user, password, port);
                    // A rejection counts as stale only on the first Verify. That branch reports
                    // invalidLogin but still starts the background link, and loginStale forces a
                    // fresh check on the next apply.
                    loginStale = login == false && verifying;
                    // On the saving step a rejection is only logged and linkAccepted keeps its
                    // value.
                    if (login == false && saving)
                    {
                        onConsole?.Invoke(av.mv(834654912));
                    }
                    else if (login == false && !loginStale)
                    {
                        // Any other rejection stops linking. With linkAccepted false, the next
                        // apply checks the login again.
                        linkAccepted = false;
                        linkDone();
                        invalidToken();
                    }
                    else
                    {
                        if (loginStale)
                        {
                            invalidLogin();
                        }
                        linkAccepted = true;
                        // The link runs in the background under the key, and link schedules itself
                        // again on failure.
                        linkInBackground(key, () =>
                        {
                            link(host, port, user, password, site, polling, key);
                        });
                    }
                }
            }
        }

        private void invalidLogin()
        {
            onConsole?.Invoke(av.mv(834655090));
            onError(av.mv(834655054));
        }

        /// <summary>
        /// Runs one link attempt with the given settings and decides from the result whether
        /// linking ends or the same attempt is scheduled again.
        /// </summary>
        private void link(string host, int port, string user, string password, string site, int polling, string key)
        {
            onConsole?.Invoke(string.Format(av.mv(834655218),
                av.mv(834653985),
                host,
                port,
                user,
                site,
                polling));
            try
            {
                bool rejected = false;
                void onRejected()
                {
                    rejected = true;
                }
                // With this handler in place, the result below can tell a rejected login apart
                // from other failures. It remains the client's handler after this call returns.
                omada.onInvalidLogin = onRejected;
                bool linked;
                // discoveryDone stays false for the whole Link call, so onDeviceAdded holds back
                // onEnd for switches found during discovery, and the single onEnd below covers
                // them. The lock keeps two link runs from overlapping.
                lock (discoveryLock)
                {
                    discoveryDone = false;
                    omada.pollingSeconds = polling;
                    linked = omada.Link(
                        host,
                        user,
                        password,
                        site == string.Empty ? av.mv(834653673) : site,
                        port);
                    discoveryDone = true;
                }

                // On success a stale login is cleared. A rejection that was not stale ends linking
                // with linkAccepted false, so the next apply checks the login again. Anything
                // else, including a failure without a rejection or a stale rejection, schedules
                // the same link again.
                if (linked)
                {
                    loginStale = false;
                    linkDone();
                }
                else if (rejected && !loginStale)
                {
                    linkAccepted = false;
                    linkDone();
                }
                else
                {
                    linkAgain(() =>
                    {
                        link(host, port, user, password, site, polling, key);
                    });
                }

                // onEnd is called after every outcome, including the ones that schedule a retry.
                onEnd();
            }
            catch (Exception ex)
            {
                onException(av.mv(834655172), ex);
            }
        }

        private void onDeviceAdded(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(av.mv(834654247) + device.ID + av.mv(834572338) + device.Name);
            try
            {
                OmadaPort port = device as OmadaPort;
                if (port == null)
                {
                    // Only ports are routed here, and switches and other devices are ignored.
                    return;
                }

                OmadaSwitch omadaSwitch = port.Device;
                CPLLCSDKPairedListRelays relays;
                bool added;
                // Lookup and insert happen under one lock, so two ports of a new switch cannot
                // both create an extension.
                lock (switches)
                {

                    added = !switches.TryGetValue(omadaSwitch.ID, out relays);
                    // A filtered switch is not recorded, so each of its later ports is checked
                    // against filterPairedDevice again.
                    if (added && filterPairedDevice(omadaSwitch))
                    {
                        return;
                    }

                    if (added)
                    {
                        // Slots are sized from the switch's PoE port count with a floor of one, so
                        // a switch that reports 0 still gets one slot.
                        relays = new CPLLCSDKPairedListRelays(
                            this,
                            omadaSwitch,
                            av.mv(834579326),
                            Math.Max(1, omadaSwitch.PoePortCount),
                            getStorage(),
                            null,
                            true);
                        // When the switch's configuration is applied later, onSwitchApplied loads
                        // its saved port selection.
                        relays.onApplied = applied => onSwitchApplied(applied, omadaSwitch);
                        relays.Settings.eventItem = true;
                        switches[omadaSwitch.ID] = relays;
                    }
                }

                // For a known switch only this port's slot is set. Ports count from 1 and slots
                // from 0, so port 3 goes into slot 2. Names are refreshed only when setDeviceName
                // reports a change.
                if (!added)
                {
                    relays.setRelay(port.Index - 1, port);
                    if (relays.setDeviceName(port.Index - 1, portName(relays, port)))
                    {
                        relays.refreshNames();
                    }
                    return;
                }

                // A new switch fills all of its ports at once from its port list, so the extension
                // is complete before it is established.
                foreach (OmadaPort switchPort in omadaSwitch.Ports)
                {
                    relays.setRelay(switchPort.Index - 1, switchPort);
                    relays.setDeviceName(switchPort.Index - 1, portName(relays, switchPort));
                }

                establishPairedDevice(relays, omadaSwitch, DeviceUxCategory.PowerController);
                // A switch found after discovery has finished needs its own onEnd. During
                // discovery, the final onEnd in link covers it.
                if (discoveryDone)
                {
                    onEnd();
                }
            }
            catch (Exception ex)
            {
                onException(av.mv(834654215), ex);
            }
        }

        protected override void onPairedAgain(
            IPlatformExtension old,
            IPlatformExtension fresh,
            SOLNOTECBaseDevice device
            )
        {
            onConsole?.Invoke(av.mv(834654308) + device?.ID);
            try
            {
                // After the base handling, the fresh extension replaces the old one in switches so
                // later port updates reach it. If the extension is not a list extension or the
                // device is null, the map stays unchanged.
                base.onPairedAgain(old, fresh, device);

                CPLLCSDKPairedListRelays relays = fresh as CPLLCSDKPairedListRelays;
                if (relays == null || device == null)
                {
                    return;
                }

                lock (switches)
                {
                    switches[device.ID] = relays;
                }
            }
            catch (Exception ex)
            {
                onException(av.mv(834654274), ex);
            }
        }

        private void onDeviceUpdated(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(av.mv(834654361) + device.ID);
            try
            {
                OmadaPort port = device as OmadaPort;
                if (port == null)
                {
                    // Devices that are not ports are passed on unchanged.
                    onUpdate(device);
                    return;
                }

                CPLLCSDKPairedListRelays relays;
                lock (switches)
                {
                    // A port whose switch was filtered has no extension, so only the switch update
                    // below runs.
                    switches.TryGetValue(port.Device.ID, out relays);
                }

                if (relays != null &&
                    relays.setDeviceName(port.Index - 1, portName(relays, port)))
                {
                    relays.refreshNames();
                }

                // The update is raised for the port's switch rather than the port, because the
                // switch is the paired device.
                onUpdate(port.Device);
            }
            catch (Exception ex)
            {
                onException(av.mv(834654458), ex);
            }
        }

        private void onSwitchApplied(CPLLCSDKPairedListRelays relays, OmadaSwitch omadaSwitch)
        {
            onConsole?.Invoke(av.mv(834654420) + omadaSwitch.MAC);
            try
            {
                // A missing saved value reads as empty, which leaves the current set unchanged.
                string saved = relays.SavedData.getSaved<string>(av.mv(834654000), string.Empty) ?? string.Empty;
                lock (displayedPorts)
                {
                    HashSet<int> ports = portsFor(omadaSwitch.ID);
                    // Saved numbers are merged into the set and never replace it. For example, a
                    // saved value of "3, 5,x,0" adds 3 and 5: x fails to parse and 0 is not
                    // positive.
                    string[] entries = saved.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string entry in entries)
                    {
                        if (int.TryParse(entry.Trim(), out int number) && number > 0)
                        {
                            ports.Add(number);
                        }
                    }

                    // From this point saveSelection writes for this switch. The call below stores
                    // the merged set, including powered ports that were added before the apply.
                    selectionSwitches.Add(omadaSwitch.ID);
                }

                saveSelection(relays, omadaSwitch.ID);

                bool renamed = false;
                // Names are recomputed because the merged set can show ports that had no name
                // before.
                foreach (OmadaPort port in omadaSwitch.Ports)
                {
                    renamed |= relays.setDeviceName(port.Index - 1, portName(relays, port));
                }

                if (renamed)
                {
                    relays.refreshNames();
                }
            }
            catch (Exception ex)
            {
                onException(av.mv(834654516), ex);
            }
        }

        private string portName(CPLLCSDKPairedListRelays relays, OmadaPort port)
        {
            onConsole?.Invoke(string.Format(av.mv(834654485),
                av.mv(834653985),
                port.Device.MAC,
                port.Index,
                port.isPowered));

            string name;
            HashSet<int> ports;
            bool added;
            bool displayed;
            lock (displayedPorts)
            {
                ports = portsFor(port.Device.ID);
                // A powered port joins the displayed set on its own and stays there after it loses
                // power. For example, with the set {2}, powered port 4 is added and named,
                // unpowered port 6 gets an empty name, and unpowered port 2 keeps its name.
                added = port.isPowered && ports.Add(port.Index);
                displayed = ports.Contains(port.Index);
            }

            // The save happens outside the lock. saveSelection takes the lock itself and does
            // nothing until the switch's configuration has been applied.
            if (added)
            {
                saveSelection(relays, port.Device.ID);
            }

            // An empty name marks a port that is not displayed.
            if (!displayed)
            {
                return string.Empty;
            }

            // A blank port name falls back to a formatted name built from the port number.
            name = port.PortName?.Trim() ?? string.Empty;
            if (name == string.Empty)
            {
                return string.Format(av.mv(834572539),
                    port.Index);
            }
            return name;
        }

        /// <summary>
        /// Creates an empty set on first use. Every caller already holds the displayedPorts lock.
        /// </summary>
        private HashSet<int> portsFor(string switchId)
        {
            onConsole?.Invoke(av.mv(834654579) + switchId);
            if (!displayedPorts.TryGetValue(switchId, out HashSet<int> ports))
            {
                displayedPorts[switchId] = ports = new HashSet<int>();
            }
            return ports;
        }

        private void saveSelection(CPLLCSDKPairedListRelays relays, string switchId)
        {
            onConsole?.Invoke(av.mv(834654543) + switchId);
            string selection;
            lock (displayedPorts)
            {
                // Nothing is stored until onSwitchApplied enables the switch, so the saved value
                // cannot be overwritten before it has been read and merged.
                if (!selectionSwitches.Contains(switchId))
                {
                    return;
                }

                // Numbers are written in ascending order, so {5, 2, 3} is stored as 2, 3 and 5
                // joined by the separator.
                selection = string.Join(
                    av.mv(834589447),
                    portsFor(switchId).OrderBy(number => number)
                    );
            }

            // This is stored outside the lock, under the same key that onSwitchApplied reads.
            relays.SavedData.storeSaved(av.mv(834654000), selection);
        }
    }
}
