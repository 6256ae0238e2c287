/*
 * Base of the entities that show a device on the host. The entity ties the configuration handler
 * to its owner, writes the device's name, availability and state into the owner's properties on
 * each UI update, and raises events through the owner once it is linked.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceEntity : IDisposable
    {
        public Action<string> onConsole;

        public Action<string, Exception> onException;

        protected readonly ICPLLCOwner owner;

        protected readonly SOLNOTECBaseDevice device;

        public CPLLCSDKDeviceEntity(ICPLLCOwner owner, SOLNOTECBaseDevice device)
        {
            this.owner = owner;
            this.device = device;
        }

        public bool isLinked { get; private set; }

        public void establishAttributes(Func<DataDrivenConfigurationController.ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            owner.Configuration = new DataDrivenConfigurationController(apply);
        }

        public void establishProperties()
        {
            updateUI();
        }

        public void Link()
        {
            onConsole?.Invoke("Link " + device.Name);
            isLinked = true;
            updateUIInitialize();
        }

        public void updateUIInitialize()
        {
            updateUI();
        }

        public void updateUI()
        {
            if (owner == null)
            {
                return;
            }
            owner.Properties["name"] = device.Name;
            owner.Properties["online"] = device.isAvailable;
            owner.Properties["on"] = device.isOn;
        }

        /// <summary>
        /// Raises the event on the host; an entity not linked yet raises nothing.
        /// </summary>
        protected bool raise(string name)
        {
            onConsole?.Invoke("raise " + name);
            if (!isLinked || owner == null)
            {
                return false;
            }
            owner.raiseEvent(name);
            return true;
        }

        public virtual void Dispose()
        {
            isLinked = false;
        }
    }
}
