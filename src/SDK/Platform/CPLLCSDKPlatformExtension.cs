/*
 * Base of the extensions a platform pairs with its devices. It is the owner of its entity: the
 * host applies the entity's configuration through Configuration, reads Properties and receives
 * events through onEvent. Log lines go through the platform's console delegate as it stands.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
    public abstract class CPLLCSDKPlatformExtension : ICPLLCOwner, IPlatformExtension
    {
        protected readonly CPLLCSDKPlatform owner;

        protected string _module = string.Empty;

        protected string _name = string.Empty;

        /// <summary>
        /// Releases the entity when the extension is disposed.
        /// </summary>
        protected Action disposeWrapper;

        public Action<string> onConsole;

        /// <summary>
        /// Events raised to the host, with the extension's ID and the event name.
        /// </summary>
        public Action<string, string> onEvent;

        protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id)
        {
            this.owner = owner;
            ID = id;
            onConsole = toConsole;
        }

        public string ID { get; }

        public SOLNOTECBaseDevice Device { get; protected set; }

        public ICPLLCOwner Base { get; protected set; }

        public CPLLCSDKPlatformExtension Entity { get; protected set; }

        public bool isTesting { get; protected set; }

        public bool isShown { get; private set; }

        public DeviceUxCategory UxCategory { get; set; }

        public CPLLCSDKSettings Settings { get; } = new CPLLCSDKSettings();

        public DataDrivenConfigurationController Configuration { get; set; }

        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// The values of the last applied configuration.
        /// </summary>
        public IDictionary<string, DriverEntityValue?> Values { get; } = new ConcurrentDictionary<string, DriverEntityValue?>();

        public void toConsole(string message)
        {
            owner?.onConsole?.Invoke(_module + " " + _name + " " + message);
        }

        public void onException(string message, Exception e)
        {
            owner?.onException(_module + " " + _name + " " + message, e);
        }

        public void raiseEvent(string name)
        {
            onConsole?.Invoke("raiseEvent " + name);
            onEvent?.Invoke(ID, name);
        }

        /// <summary>
        /// Verify checks nothing more; Initialize and Save keep the values and run applied.
        /// </summary>
        protected ConfigurationItemErrors applyPaired(
            SOLNOTECBaseDevice device,
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values,
            Action applied)
        {
            onConsole?.Invoke(string.Format("applyPaired {0} {1} {2}", device?.Name, action, stepId));
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            if (action == DataDrivenConfigurationController.ApplyConfigurationAction.Verify)
            {
                return errors;
            }
            foreach (KeyValuePair<string, DriverEntityValue?> value in values)
            {
                Values[value.Key] = value.Value;
            }
            try
            {
                applied();
            }
            catch (Exception e)
            {
                onException("applyPaired", e);
            }
            return errors;
        }

        protected abstract ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values);

        /// <summary>
        /// Shows the extension's display on the host.
        /// </summary>
        protected void showDisplay()
        {
            isShown = true;
            onUpdate();
        }

        public abstract void updateDevice(SOLNOTECBaseDevice device);

        public abstract void Link();

        public virtual void Trigger(string user)
        {
        }

        public virtual void Update()
        {
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        public virtual void Dispose()
        {
            disposeWrapper?.Invoke();
        }
    }
}
