/*
 * Represents one switch known to the controller and owns its list of ports. Its MAC is normalized
 * once in the constructor into a colon form used as ID and starting name, and a dash form used in
 * API calls. updateFromOperation refreshes the fields from an operation row and compares ToString
 * snapshots to report changes. setConfigName only renames a switch that still carries its MAC as
 * its name. The ports list is shared between addPort and the Ports getter under one lock.
 */
using Crestron.DeviceDrivers.SecureProvider;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Represents an individual PoE switch managed by SOLNOTECOmada.
    /// The switch owns its ports (OmadaPort).
    /// </summary>
    public class OmadaSwitch : SOLNOTECBaseDevice
    {
        private SOLNOTECOmada owner = null;
        private string apiMac = "";
        private int status = -1;
        private string subtype = "";
        private int poePortCount = 0;
        private readonly List<OmadaPort> ports = new List<OmadaPort>();

        internal OmadaSwitch(SOLNOTECOmada owner, string mac)
        {
            this.Owner = owner;
            // Both forms come from the same raw input, so "AABBCCDDEEFF" gives MAC
            // "aa:bb:cc:dd:ee:ff" and ApiMac "AA-BB-CC-DD-EE-FF".
            MAC = OmadaJson.mac(mac);
            ApiMac = OmadaJson.apiMac(mac);
            ID = MAC;
            // Starting with the MAC as the name lets setConfigName tell that no real name has been
            // applied yet.
            Name = MAC;
            Manufacturer = "Cynozo Security Group";
            isInitialized = true;
        }

        #region Properties

        public SOLNOTECOmada Owner
        {
            get { return owner; }
            private set { owner = value; }
        }

        /// <summary>Dash-uppercase MAC the Omada API expects in request paths/bodies.</summary>
        public string ApiMac
        {
            get { return apiMac; }
            private set { apiMac = value; }
        }

        /// <summary>Raw Omada operation status; 1 = connected.</summary>
        public int Status
        {
            get { return status; }
            private set { status = value; }
        }

        /// <summary>Omada device type.</summary>
        public string Subtype
        {
            get { return subtype; }
            private set { subtype = value; }
        }

        /// <summary>PoE port count, 0 until discovered.</summary>
        public int PoePortCount
        {
            get { return poePortCount; }
            private set { poePortCount = value; }
        }

        /// <summary>Snapshot of this switch's ports, ordered by index.</summary>
        public List<OmadaPort> Ports
        {
            get
            {
                // Sorts a copy under the lock, so callers can iterate or change the returned list
                // without affecting the switch or racing addPort.
                lock (ports)
                {
                    return ports.OrderBy(p => p.Index).ToList();
                }
            }
        }

        #endregion

        /// <summary>Compare-string for change detection (used in the poll loop).</summary>
        public override string ToString()
        {
            // SerialNumber, Subtype and PoePortCount are not part of the snapshot, so changes to
            // them alone do not count as changes.
            return string.Format("OmadaSwitch-->{0} {1} {2} {3} {4} {5} {6}",
                                 MAC,
                                 Name,
                                 Model,
                                 Address,
                                 Status,
                                 FirmwareVersion,
                                 isAvailable ? string.Empty : "unavailable");
        }

        #region Updates (called by SOLNOTECOmada discovery / poll loops)

        /// <summary>
        /// Update state from one device/poe operation entry. 
        /// Returns true if anything observable actually changed.
        /// </summary>
        internal bool updateFromOperation(JObject row)
        {
            onConsole?.Invoke("OmadaSwitch.updateFromOperation: " + MAC);
            
            string before = ToString();
            
            // Each string field keeps its current value when the row lacks the key, so a partial
            // row never blanks out known data.
            Name = OmadaJson.getString(row, "name", Name);
            // Model prefers showModel, then model, then the value already held.
            Model = OmadaJson.getString(row, "showModel", OmadaJson.getString(row, "model", Model));
            Address = OmadaJson.getString(row, "ip", Address);
            SerialNumber = OmadaJson.getString(row, "sn", SerialNumber);
            FirmwareVersion = OmadaJson.getString(row, "fwVersion", FirmwareVersion);
            Subtype = OmadaJson.getString(row, "deviceType", Subtype);
            // Unlike the fields above, a missing operationStatus resets Status to -1, which makes
            // the switch unavailable.
            Status = OmadaJson.getInt(row, "operationStatus", -1);
            isAvailable = Status == 1;
            return before != ToString();
        }

        /// <summary>Use the configured name while the switch is still named by its MAC.</summary>
        internal bool setConfigName(string name)
        {
            onConsole?.Invoke("OmadaSwitch.setConfigName: " + MAC + " " + name);
            
            // Renames only while Name still equals MAC. Once a row has supplied a name such as
            // "Rack A", a configured name is ignored and the method returns false.
            if (string.IsNullOrEmpty(name) || Name != MAC)
            {
                return false;
            }

            Name = name;
            return true;
        }

        /// <summary>Update the available flag after a monitor ping.</summary>
        internal void setAvailable(bool value)
        {
            onConsole?.Invoke(String.Format("OmadaSwitch.setAvailable: switch = {0}, value = {1}", MAC, value));
            isAvailable = value;
        }

        /// <summary>Record the number of PoE ports on this switch.</summary>
        internal void setPoePortCount(int count)
        {
            onConsole?.Invoke(String.Format("OmadaSwitch.setPoePortCount: switch = {0}, count = {1}", MAC, count));
            PoePortCount = count;
        }

        /// <summary>Add a port to the switch's port collection.</summary>
        internal void addPort(OmadaPort port)
        {
            onConsole?.Invoke(String.Format("OmadaSwitch.addPort: switch = {0}, port = {1}", MAC, port.Index));
            lock (ports)
            {
                // Duplicates, as judged by Contains, are skipped, so adding the same port twice
                // leaves one entry.
                if (!ports.Contains(port)) ports.Add(port);
            }
        }

        #endregion
    }
}
