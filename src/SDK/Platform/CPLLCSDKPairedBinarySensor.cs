/*
 * Pairs a relay device with a dry-contact entity. Linking, UI updates and state events go to the
 * entity, and configuration passes through applyPaired with applied as the completion step. Sensor
 * exposes the relay read-only, and updateDevice swaps it.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extensions;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Device that creates Crestron DryContact based device.
    /// </summary>
    public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Relay device.
        /// </summary>
        private SOLNOTECRelayDevice _sensor;

        /// <summary>
        /// Dry contact interface with attributes.
        /// </summary>
        private CPLLCSDKDeviceRelay _entity;

        public CPLLCSDKPairedBinarySensor(
            CPLLCSDKPlatform owner,
            SOLNOTECRelayDevice sensor,
            bool testing = false)
            : base(owner, sensor.ID)
        {
            Device = sensor;
            setSensor(sensor);
            Base = this;
            Entity = this;
            _module = av.mv(834655530);
            isTesting = testing;
            setEntity(new CPLLCSDKDeviceRelay(Base, getSensor()));
            disposeWrapper = getEntity().Dispose;
            getEntity().establishAttributes(ApplyConfigurationItems);
        }

        /// <summary>
        /// Relay device.
        /// </summary>
        private SOLNOTECRelayDevice getSensor()
        {
            return _sensor;
        }

        /// <summary>
        /// Relay device.
        /// </summary>
        private void setSensor(SOLNOTECRelayDevice sensor)
        {
            _sensor = sensor;
        }

        /// <summary>
        /// Dry contact interface with attributes.
        /// </summary>
        private CPLLCSDKDeviceRelay getEntity()
        {
            return _entity;
        }

        /// <summary>
        /// Dry contact interface with attributes.
        /// </summary>
        private void setEntity(CPLLCSDKDeviceRelay entity)
        {
            _entity = entity;
        }

        /// <summary>
        /// Unexposed sensor device instance.
        /// </summary>
        public SOLNOTECRelayDevice Sensor
        {
            // Read-only. The relay changes only through updateDevice.
            get { return getSensor(); }
        }

        /// <summary>
        /// Fill text field, friendly name.
        /// </summary>
        public override string ToString()
        {
            return av.mv(834655648) + getSensor()
                .Name;
        }

        /// <summary>
        /// Applied configuration action callback.
        /// </summary>
        public Action<CPLLCSDKPairedBinarySensor> onApplied;

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // The message is built before the swap, so it names the previous relay. A device of
            // another type makes the cast throw.
            onConsole?.Invoke(av.mv(834655618) +
                getSensor().Name + av.mv(834655438));
            setSensor((SOLNOTECRelayDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(av.mv(834547490),
                av.mv(834655530),
                getSensor().Name,
                isTesting
                ));
            // The name is captured at link time. The entity gets this extension's console and
            // exception handlers before its own Link runs, so its output during linking is routed
            // here.
            _name = getSensor().Name;
            getEntity().onConsole = toConsole;
            getEntity().onException = onException;
            getEntity().Link();
        }

        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(
            Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            // applied runs once applyPaired has applied the configuration for the sensor.
            return applyPaired(
                getSensor(),
                action,
                stepId,
                values,
                applied);
        }

        public override void Update()
        {
            getEntity().update();
        }

        public override void onInitialize()
        {
            getEntity().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getEntity().updateUI();
        }

        /// <summary>
        /// Respond to selected binary sensor state.
        /// </summary>
        /// <param name="name">State name (i.e. triggered, open, etc.).</param>
        public bool deviceEvent(string name)
        {
            onConsole?.Invoke(av.mv(834655618) +
                getSensor().Name + av.mv(834655708) +
                name);
            // A missing entity, or an entity that returns false, gives false rather than throwing.
            return getEntity()?.deviceEvent(name) == true;
        }

        /// <summary>
        /// Apply device-specific configuration.
        /// </summary>
        void applied()
        {
            // The page is applied with the sensor and true. showDisplay runs next, and onApplied
            // is raised last.
            this.applyPage(getEntity(), getSensor(), true);
            showDisplay();
            onApplied?.Invoke(this);
        }
    }
}
