/*
 * Builds a button extension around a button device. The constructor fills every setting first and
 * then creates the entity, which is tied to ApplyConfigurationItems. After that, linking,
 * triggers, UI updates and configuration pass through to that entity, and disposal goes through
 * disposeEntity.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extensions;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Device that creates Crestron Button.
    /// </summary>
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Button device.
        /// </summary>
        private SOLNOTECButtonDevice _device;

        /// <summary>
        /// Button interface with attributes.
        /// </summary>
        private CPLLCSDKDeviceButton _entity;

        public CPLLCSDKPairedButton(
            CPLLCSDKPlatform owner,
            SOLNOTECButtonDevice device,
            bool testing = false)
            : base(owner, device.ID)
        {
            // The extension acts as its own Base and Entity, and disposal of the wrapper is routed
            // to disposeEntity.
            Device = device;
            this.setDevice(device);
            Base = this;
            Entity = this;
            disposeWrapper = disposeEntity;

            _module = av.mv(834655691);

            // The testing flag is kept both on the extension and in its settings.
            isTesting = testing;
            Settings.isTesting = testing;

            // The button is shown under the Sensor category.
            UxCategory = DeviceUxCategory.Sensor;

            Settings.ui = av.mv(834656812);
            Settings.isDevice = true;
            // coverType keeps any value it already has and falls back to the ui value only when it
            // is empty. textClose then copies whichever value was chosen.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? av.mv(834656812) : Settings.coverType;
            Settings.textClose = Settings.coverType;

            // Of all the prompts, only the screen prompt is turned on.
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;

            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = av.mv(834590414);

            // Actions, events, click and tile-only are supported, and the pin is not.
            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;

            // The entity is created only after every setting above is in place, from Base, which
            // is this extension. Its attributes are established before its properties and are tied
            // to ApplyConfigurationItems.
            setEntity(new CPLLCSDKDeviceButton(Base, this.getDevice()));
            getEntity().establishAttributes(ApplyConfigurationItems);

            getEntity().establishProperties();
        }

        /// <summary>
        /// Button device.
        /// </summary>
        private SOLNOTECButtonDevice getDevice()
        {
            return _device;
        }

        /// <summary>
        /// Button device.
        /// </summary>
        private void setDevice(SOLNOTECButtonDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// Button interface with attributes.
        /// </summary>
        private CPLLCSDKDeviceButton getEntity()
        {
            return _entity;
        }

        /// <summary>
        /// Button interface with attributes.
        /// </summary>
        private void setEntity(CPLLCSDKDeviceButton entity)
        {
            _entity = entity;
        }

        /// <summary>
        /// Fill text field, friendly name.
        /// </summary>
        public override string ToString()
        {
            return av.mv(834656803) + getDevice()
                .Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // The message is built before the swap, so it names the previous device. A device of
            // another type makes the cast throw.
            onConsole?.Invoke(av.mv(834656775) +
                getDevice().Name + av.mv(834655438));
            this.setDevice((SOLNOTECButtonDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(av.mv(834547490),
                av.mv(834655691),
                getDevice().Name,
                isTesting
                ));
            // The name is captured at link time. The entity gets this extension's console and
            // exception handlers before its own Link runs.
            _name = getDevice().Name;
            getEntity().onConsole = toConsole;
            getEntity().onException = onException;
            getEntity().Link();
        }

        public override void Trigger(string user)
        {
            onConsole?.Invoke(av.mv(834656775) +
                getDevice().Name + av.mv(834656875) +
                user);
            // The user argument is only logged, and the entity's event is raised whoever triggered
            // it.
            getEntity().triggerEvent();
        }

        protected override Crestron.DeviceDrivers.SDK.EntityModel.ConfigurationItemErrors ApplyConfigurationItems(
            Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            // applied runs once applyPaired has applied the configuration for the button.
            return applyPaired(
                getDevice(),
                action,
                stepId,
                values,
                applied);
        }

        public override void onInitialize()
        {
            getEntity().updateUIInitialize();
        }

        public override void onUpdate()
        {
            getEntity().updateUI();
        }

        void disposeEntity()
        {
            // Does nothing if no entity has been set.
            getEntity()?.Dispose();
        }

        /// <summary>
        /// Apply device-specific configuration.
        /// </summary>
        void applied()
        {
            // Only the page is applied. Unlike the appliance and sensor extensions, no onApplied
            // callback is raised here.
            this.applyPage(getEntity(), getDevice(), false);
        }
    }
}
