/*
 * Holds the state of one switch port and passes power commands to the controller object that owns
 * the parent switch. updateFromStatus fills the port fields from a status row, then updateDetail
 * copies name, model, address and availability from the parent switch, and setPowered records the
 * on/off flag. ToString acts as a snapshot: it is compared before and after parsing to report
 * whether anything visible changed. setClose, setOpen and setCycle do not change local state
 * themselves; they hand the work to Device.Owner.
 */
using Crestron.DeviceDrivers.SecureProvider;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A single PoE port on an Omada PoE switch.
    /// This class keeps per-port state and exposes:
    ///   - PortName  - display name, e.g. "PoE 3"
    ///   - PoePower  - PD draw in watts
    ///   - PdClass   - PD classification from the switch
    ///   - isUp      - link state
    ///   - isPowered - port has PoE power
    ///   - setClose / setOpen / setToggle / setCycle - PoE power control
    /// </summary>
    public class OmadaPort : SOLNOTECRelayDevice
    {
        private OmadaSwitch device;
        private string portName = "";
        private double poePower = 0.0;
        private string pdClass = "";
        private bool poeInUse = false;
        private bool up = false;

        internal OmadaPort(OmadaSwitch device, int number)
        {
            this.Device = device;
            Index = number;
            Number = number;
            // The ID joins the switch's colon MAC and the port number, e.g. "aa:bb:cc:dd:ee:ff:3",
            // so it stays unique across switches.
            ID = string.Format("{0}:{1}", device.MAC, number);
            Manufacturer = "Cynozo Security Group";
            hasTransition = false;
            isInitialized = true;
        }

        #region Properties

        public OmadaSwitch Device
        {
            get { return device; }
            private set { device = value; }
        }

        /// <summary>Port name as configured on the switch, e.g. "PoE 3".</summary>
        public string PortName
        {
            get { return portName; }
            private set { portName = value; }
        }

        /// <summary>Current PoE draw from the port's PD in watts.</summary>
        public double PoePower
        {
            get { return poePower; }
            private set { poePower = value; }
        }

        /// <summary>PoE+ PD class as reported by the switch (availMaxCls).</summary>
        public string PdClass
        {
            get { return pdClass; }
            private set { pdClass = value; }
        }

        /// <summary>PoE in use as reported in the pePlus entry.</summary>
        public bool PoeInUse
        {
            get { return poeInUse; }
            private set { poeInUse = value; }
        }

        /// <summary>True if the switch reports the link as up.</summary>
        public bool isUp
        {
            get { return up; }
            private set { up = value; }
        }

        /// <summary>Port is furnishing PoE power (powered or drawing wattage).</summary>
        public bool isPowered
        {
            // Counts as powered if the switch flags PoE in use or reports any draw above zero, so
            // 0.5 W with inUse false still counts as powered.
            get { return PoeInUse || PoePower > 0.0; }
        }

        #endregion

        /// <summary>Compare-string for change detection (used in the port poll loop).</summary>
        public override string ToString()
        {
            // Only the fields listed here take part in change detection. PdClass is not included,
            // so a row that changes only the PD class makes updateFromStatus return false.
            return string.Format("OmadaPort-->{0}:{1} {2} {3} W {4} {5} {6} {7}",
                                 Device.MAC,
                                 Index,
                                 Name,
                                 isOn ? "ON" : "OFF",
                                 PoePower.ToString("0.###", CultureInfo.InvariantCulture),
                                 isPowered ? "powered" : string.Empty,
                                 isUp ? "up" : string.Empty,
                                 isAvailable ? string.Empty : "unavailable");
        }

        #region Parsing (called by SOLNOTECOmada discovery / poll loops)

        /// <summary>
        /// Update state from one PoE status row. 
        /// Returns true if the status actually changed.
        /// </summary>
        internal bool updateFromStatus(JObject row)
        {
            onConsole?.Invoke(String.Format("OmadaPort.updateFromStatus: switch = {0}, port = {1}", Device.MAC, Index));
           
            // The snapshot is taken before any field is written, so the comparison at the end
            // covers every update made below.
            string before = ToString();
            
            JObject pePlus = OmadaJson.getObject(row, "pePlus");
            PortName = OmadaJson.getString(row, "name", "").Trim();
            // A blank or missing name falls back to "PoE <index>", e.g. "PoE 3", so the display
            // name is never empty.
            if (PortName == string.Empty)
            {
                PortName = String.Format("PoE {0}", Index);
            }
            // Prefers the row's own poePower, then the pePlus entry's value, then 0. A missing
            // pePlus object reads as null, which token turns into the default.
            PoePower = OmadaJson.getDouble(row, "poePower", OmadaJson.getDouble(pePlus, "poePower", 0.0));
            PdClass = OmadaJson.getString(row, "availMaxCls", string.Empty);
            PoeInUse = OmadaJson.getBool(pePlus, "inUse", false);
            // The link counts as up only when pePlus portStatus is exactly 1; a missing value
            // reads as 0, which is down.
            isUp = OmadaJson.getInt(pePlus, "portStatus", 0) == 1;
            // Runs before the final snapshot so that a rename of the parent switch or a change in
            // its availability also counts as a change for this port.
            updateDetail();
            // The on/off flag comes from the row-level inUse value, not from pePlus inUse, which
            // only feeds PoeInUse.
            setPowered(OmadaJson.getInt(row, "inUse", 0) == 1);
            
            // Matching strings mean no visible field changed, so the caller can skip reporting the
            // port.
            if (before == ToString())
            {
                return false;
            }
  
            onConsole?.Invoke(String.Format("OmadaPort.updateFromStatus: {0}", this));
            return true;
        }

        /// <summary>Display name combines the switch name and port name.</summary>
        internal void updateDetail()
        {
            onConsole?.Invoke(String.Format("OmadaPort.updateDetail: switch = {0}, port = {1}", Device.MAC, Index));
            // With a switch named "Rack A" and port name "PoE 3", the display name is "Rack A PoE
            // 3".
            Name = Device.Name + " " + PortName;
            Model = Device.Model;
            Address = Device.Address;
            isAvailable = Device.isAvailable;
        }

        #endregion

        #region PoE control (actual switch writes go through SOLNOTECOmada.setPortPower)

        /// <summary>Set the local power state.</summary>
        internal void setPowered(bool value)
        {
            onConsole?.Invoke(String.Format("OmadaPort.setPowered: switch = {0}, port = {1}, value = {2}, isOn = {3}", Device.MAC, Index, value, isOn));
            isOn = value;
            state = isOn ? SOLNOTECMoveState.closed : SOLNOTECMoveState.open;
        }

        /// <summary>Turn PoE power on for this port.</summary>
        public override void setClose()
        {
            onConsole?.Invoke(String.Format("OmadaPort.setClose: switch = {0}, port = {1}", Device.MAC, Index));
            // Turning power on only asks the owner to write the setting; isOn keeps its current
            // value until setPowered runs again.
            Device.Owner.setPortPower(this, true);
        }

        /// <summary>Turn PoE power off on this port.</summary>
        public override void setOpen()
        {
            onConsole?.Invoke(String.Format("OmadaPort.setOpen: switch = {0}, port = {1}", Device.MAC, Index));
            Device.Owner.setPortPower(this, false);
        }

        /// <summary>Toggle PoE power for this port.</summary>
        public override void setToggle()
        {
            onConsole?.Invoke(String.Format("OmadaPort.setToggle: switch = {0}, port = {1}", Device.MAC, Index));
            // The direction is chosen from the locally recorded isOn, so the result depends on
            // when the last status row was parsed.
            if (isOn)
            {
                setOpen();
            }
            else
            {
                setClose();
            }
        }

        /// <summary>Pulse PoE power off and back on (device reboot).</summary>
        public override bool setCycle()
        {
            onConsole?.Invoke(String.Format("OmadaPort.setCycle: switch = {0}, port = {1}", Device.MAC, Index));
            // The return value is whatever the owner's resetPort reports.
            return Device.Owner.resetPort(this);
        }

        #endregion
    }
}
