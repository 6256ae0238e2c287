/*
 * Shows one device as a list of relay slots. The platform sets each slot's relay and name; the
 * names reach the host (Names) only when refreshNames runs, and the relay states (States) each time
 * the UI is updated. With hideUnnamed, a slot without a name is not shown. The host's on, off,
 * toggle and cycle of a slot go to its relay. Applying the configuration keeps the values and
 * raises onApplied; SavedData keeps the values saved for the device.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SecureProvider;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedListRelays : CPLLCSDKPlatformExtension
    {
        private readonly SOLNOTECRelayDevice[] relays;
        private readonly string[] names;
        private readonly bool hideUnnamed;

        /// <summary>
        /// Applied configuration action callback.
        /// </summary>
        public Action<CPLLCSDKPairedListRelays> onApplied;

        public CPLLCSDKPairedListRelays(
            CPLLCSDKPlatform owner,
            SOLNOTECBaseDevice device,
            string item,
            int number,
            SecureStorage storage,
            string[] initialNames,
            bool hideUnnamed)
            : base(owner, device.ID)
        {
            Device = device;
            Base = this;
            Entity = this;
            Item = item;
            _module = item;
            relays = new SOLNOTECRelayDevice[number];
            names = new string[number];
            for (int i = 0; i < number; i++)
            {
                names[i] = initialNames != null && i < initialNames.Length ? initialNames[i] : string.Empty;
            }
            this.hideUnnamed = hideUnnamed;
            Names = (string[])names.Clone();
            States = new bool[number];
            SavedData = new CPLLCSDKSavedData(storage, device.ID);
            Settings.hasActions = true;
            Configuration = new DataDrivenConfigurationController(ApplyConfigurationItems);
        }

        public string Item { get; }

        public CPLLCSDKSavedData SavedData { get; }

        /// <summary>
        /// Slot names as last shown to the host.
        /// </summary>
        public string[] Names { get; private set; }

        /// <summary>
        /// Relay states as last shown to the host.
        /// </summary>
        public bool[] States { get; private set; }

        public int Count => relays.Length;

        public override string ToString()
        {
            return Item + " " + Device.Name;
        }

        public bool isShown(int slot)
        {
            return !hideUnnamed || Names[slot] != string.Empty;
        }

        public SOLNOTECRelayDevice getRelay(int slot)
        {
            return relays[slot];
        }

        public void setRelay(int slot, SOLNOTECRelayDevice relay)
        {
            relays[slot] = relay;
        }

        /// <summary>
        /// Tells whether the name changed.
        /// </summary>
        public bool setDeviceName(int slot, string name)
        {
            lock (names)
            {
                if (names[slot] == name)
                {
                    return false;
                }
                names[slot] = name;
                return true;
            }
        }

        public void refreshNames()
        {
            lock (names)
            {
                Names = (string[])names.Clone();
            }
            onConsole?.Invoke("refreshNames " + string.Join("|", Names));
        }

        public void setOn(int slot)
        {
            onConsole?.Invoke("setOn " + slot);
            relays[slot]?.setOn();
        }

        public void setOff(int slot)
        {
            onConsole?.Invoke("setOff " + slot);
            relays[slot]?.setOff();
        }

        public void setToggle(int slot)
        {
            onConsole?.Invoke("setToggle " + slot);
            relays[slot]?.setToggle();
        }

        public bool setCycle(int slot)
        {
            onConsole?.Invoke("setCycle " + slot);
            return relays[slot]?.setCycle() == true;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("updateDevice " + device.Name);
            Device = device;
        }

        public override void Link()
        {
            _name = Device.Name;
            onConsole?.Invoke("Link");
            refreshNames();
            onUpdate();
        }

        public override void onInitialize()
        {
            onUpdate();
        }

        public override void onUpdate()
        {
            bool[] states = new bool[relays.Length];
            for (int i = 0; i < relays.Length; i++)
            {
                states[i] = relays[i]?.isOn == true;
            }
            States = states;
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(Device, action, stepId, values, () => onApplied?.Invoke(this));
        }
    }
}
