/*
 * Pairs an appliance device with its entity. It forwards linking, updates and alerts to the
 * entity, and passes configuration through applyPaired with applied as the completion step, which
 * applies the entity page and then raises onApplied. describeType maps an appliance type name to a
 * pair of descriptive values.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extensions;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Device that creates Crestron Composite Appliance.
    /// </summary>
    public class CPLLCSDKPairedAppliance : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Appliance device.
        /// </summary>
        private SOLNOTECApplianceDevice _device;

        /// <summary>
        /// Appliance interface with attributes.
        /// </summary>
        private CPLLCSDKDeviceAppliance _entity;

        public CPLLCSDKPairedAppliance(
            CPLLCSDKPlatform owner,
            SOLNOTECApplianceDevice device,
            bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;
            setDevice(device);
            Base = this;
            Entity = this;
            _module = av.mv(834655853);
            isTesting = testing;
            setEntity(new CPLLCSDKDeviceAppliance(Base, getDevice()));
            disposeWrapper = getEntity().Dispose;
            getEntity().establishAttributes(ApplyConfigurationItems);
        }

        /// <summary>
        /// Appliance device.
        /// </summary>
        private SOLNOTECApplianceDevice getDevice()
        {
            return _device;
        }

        /// <summary>
        /// Appliance device.
        /// </summary>
        private void setDevice(SOLNOTECApplianceDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Appliance interface with attributes.
        /// </summary>
        private CPLLCSDKDeviceAppliance getEntity()
        {
            return _entity;
        }

        /// <summary>
        /// Appliance interface with attributes.
        /// </summary>
        private void setEntity(CPLLCSDKDeviceAppliance entity)
        {
            _entity = entity;
        }

        /// <summary>
        /// Fill text field, friendly name.
        /// </summary>
        public override string ToString()
        {
            // The text is built from the current device's name, so it changes after updateDevice.
            return av.mv(834655827) + getDevice()
                .Name;
        }

        /// <summary>
        /// Applied configuration action callback.
        /// </summary>
        public Action<CPLLCSDKPairedAppliance> onApplied;

        /// <summary>
        /// Maps an appliance type name to its two descriptive values.
        /// </summary>
        private static void describeType(string type, out string first, out string second)
        {
            // The type is matched without regard to case and with one substring removed. A null
            // type is treated as an empty string.
            string normalized = (type ?? string.Empty).
                ToLowerInvariant().Replace(av.mv(834568994), string.Empty);
            // Several branches accept two spellings that give the same pair. A type that matches
            // none of them gets the same fallback value in both outputs.
            if (normalized == av.mv(834655920))
            {
                first = av.mv(834656108);
                second = av.mv(834656094);
            }
            else if (normalized == av.mv(834655886) ||
                normalized == av.mv(834656045))
            {
                first = av.mv(834655261);
                second = av.mv(834655240);
            }
            else if (normalized == av.mv(834655898))
            {
                first = av.mv(834656073);
                second = av.mv(834656184);
            }
            else if (normalized == av.mv(834655874) ||
                normalized == av.mv(834655981))
            {
                first = av.mv(834656168);
                second = av.mv(834656150);
            }
            else if (normalized == av.mv(834655964))
            {
                first = av.mv(834656253);
                second = av.mv(834656229);
            }
            else if (normalized == av.mv(834655945))
            {
                first = av.mv(834656210);
                second = av.mv(834655285);
            }
            else if (normalized == av.mv(834655911) ||
                normalized == av.mv(834656038))
            {
                first = av.mv(834655353);
                second = av.mv(834655339);
            }
            else if (normalized == av.mv(834656016))
            {
                first = av.mv(834655322);
                second = av.mv(834655421);
            }
            else if (normalized == av.mv(834656124) ||
                normalized == av.mv(834656063))
            {
                first = av.mv(834655397);
                second = av.mv(834655382);
            }
            else
            {
                first = av.mv(834655360);
                second = av.mv(834655360);
            }
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // The message is built before the swap, so it names the previous device. A device of
            // another type makes the cast throw.
            onConsole?.Invoke(av.mv(834655465) +
                getDevice().Name + av.mv(834655438));
            setDevice((SOLNOTECApplianceDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(av.mv(834547490),
                av.mv(834655853),
                getDevice().Name,
                isTesting
                ));
            // The name is captured at link time. The entity gets this extension's console and
            // exception handlers before its own Link runs, so its output during linking is routed
            // here.
            _name = getDevice().Name;
            getEntity().onConsole = toConsole;
            getEntity().onException = onException;
            getEntity().Link();
        }

        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(
            Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            // applied is handed to applyPaired as the step that runs once the configuration has
            // been applied.
            return applyPaired(
                getDevice(),
                action,
                stepId,
                values,
                applied);
        }

        /// <summary>
        /// Update, onInitialize and onUpdate only forward to the entity's update, first-time UI and
        /// UI refresh.
        /// </summary>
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
        /// Response to device alert (if applicable).
        /// </summary>
        /// <param name="name">Feedback name (i.e. motion).</param>
        public bool alert(string name)
        {
            onConsole?.Invoke(av.mv(834655465) + getDevice().Name +
                av.mv(834655541) + name);
            // Returns whatever the entity reports for the given alert name.
            return getEntity().alert(name);
        }

        /// <summary>
        /// Apply device-specific configuration.
        /// </summary>
        void applied()
        {
            // The page is applied with no device and with false, unlike the binary sensor, which
            // passes its sensor and true. onApplied is raised only after the page is in place.
            this.applyPage(getEntity(), null, false);
            onApplied?.Invoke(this);
        }
    }
}
