/*
 * Base of a platform: the driver the host creates, which links to a remote system and pairs one
 * extension with each device it finds. The derived platform defines its fields between
 * beginPlatform and endPlatform and sets its apply handler with useApply. The host applies the
 * configuration through Configuration: the values are kept, a missing host is marked on a link
 * step, and the handler runs; the errors collected meanwhile (getErrors) are returned. A link runs
 * in the background and is scheduled again by linkAgain until linkDone. Paired extensions are
 * linked as they are established, initialized at onEnd and refreshed by onUpdate. The debug switch
 * started by establishSOLNOTEC runs handleDebug on each change, which points onConsole at the debug
 * log while debug is on.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SecureProvider;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPlatform : IDisposable
    {
        /// <summary>
        /// Seconds before a failed link runs again.
        /// </summary>
        public const int linkRetrySeconds = 30;

        public Action<string> onConsole;

        private readonly DriverImplementationResources resources;
        private CPLLCSDKPlatformFields fields = new CPLLCSDKPlatformFields();
        private ConfigurationItemErrors errors = new ConfigurationItemErrors();
        private Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> apply;
        private readonly List<IPlatformExtension> paired = new List<IPlatformExtension>();
        private readonly HashSet<string> initialized = new HashSet<string>();
        private SOLNOTECDebugSwitch debug;
        private Timer retry;
        private bool disposed;

        /// <summary>
        /// The key of the settings the current link runs with.
        /// </summary>
        protected string linkedKey = string.Empty;

        public CPLLCSDKPlatform(
            DriverControllerCreationArgs args,
            DriverImplementationResources resources,
            SOLNOTECBaseDevice definition,
            string module,
            string description)
        {
            this.resources = resources;
            Definition = definition;
            Module = module;
            Description = description;
            Configuration = new DataDrivenConfigurationController(applyConfigurationItems);
        }

        public SOLNOTECBaseDevice Definition { get; }

        public string Module { get; }

        public string Description { get; }

        public DataDrivenConfigurationController Configuration { get; }

        public CPLLCSDKPlatformFields Fields => fields;

        public bool isLinking { get; private set; }

        public List<IPlatformExtension> Extensions
        {
            get { lock (paired) return paired.ToList(); }
        }

        protected ConfigurationItemErrors getErrors()
        {
            return errors;
        }

        protected SecureStorage getStorage()
        {
            return resources?.Storage;
        }

        protected void beginPlatform(bool append)
        {
            if (!append)
            {
                fields = new CPLLCSDKPlatformFields();
            }
        }

        protected void endPlatform()
        {
            onConsole?.Invoke(Module + " fields " + string.Join(",", fields.Fields.Select(f => f.Key)));
        }

        protected void establishSOLNOTEC()
        {
            debug = new SOLNOTECDebugSwitch(GetType().Assembly, Module, false);
            debug.onException = onException;
            debug.onChanged = on => handleDebug();
            debug.Start();
        }

        protected virtual void handleDebug()
        {
            SOLNOTECDebugSwitch current = debug;
            onConsole = current != null && current.isOn ? message => current.Log(Module + " " + message) : null;
        }

        protected void useApply(Action<DataDrivenConfigurationController.ApplyConfigurationAction, string> handler)
        {
            apply = handler;
        }

        private ConfigurationItemErrors applyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            errors = new ConfigurationItemErrors();
            fields.setValues(values);
            if (isLinkStep(action, stepId) && fields.HostKey != null && fields.getString(fields.HostKey).Trim() == string.Empty)
            {
                errors[fields.HostKey] = "Host is required";
            }
            try
            {
                apply?.Invoke(action, stepId);
            }
            catch (Exception e)
            {
                onException("apply", e);
            }
            return errors;
        }

        /// <summary>
        /// The platform's own step, entered or saved by the user.
        /// </summary>
        protected bool isLinkStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            return action != DataDrivenConfigurationController.ApplyConfigurationAction.Initialize && stepId == av.mv(834579170);
        }

        /// <summary>
        /// The values the host restores at start, once a host has been given.
        /// </summary>
        protected bool isTcpStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId)
        {
            return action == DataDrivenConfigurationController.ApplyConfigurationAction.Initialize && fields.HostKey != null && fields.getString(fields.HostKey).Trim() != string.Empty;
        }

        protected void linkInBackground(string key, Action link)
        {
            linkedKey = key;
            isLinking = true;
            Task.Run(() => run(link));
        }

        protected void linkAgain(Action link)
        {
            lock (paired)
            {
                if (disposed)
                {
                    return;
                }
                retry?.Dispose();
                retry = new Timer(_ => run(link), null, linkRetrySeconds * 1000, Timeout.Infinite);
            }
        }

        protected void linkDone()
        {
            isLinking = false;
            lock (paired)
            {
                retry?.Dispose();
                retry = null;
            }
        }

        private void run(Action link)
        {
            try
            {
                link();
            }
            catch (Exception e)
            {
                onException("link", e);
            }
        }

        /// <summary>
        /// Marks the fields that errorsOn named with its message.
        /// </summary>
        protected void invalidToken()
        {
            foreach (string key in fields.ErrorKeys)
            {
                errors[key] = fields.ErrorMessage;
            }
        }

        protected void invalidIPAddress()
        {
            if (fields.HostKey != null)
            {
                errors[fields.HostKey] = "Invalid IP address";
            }
            onError("Invalid IP address");
        }

        public void onError(string message)
        {
            CrestronConsole.PrintLine(Module + " Error: " + message);
        }

        public void onException(string message, Exception e)
        {
            CrestronConsole.PrintLine(Module + " Exception: " + message + " " + e.Message);
            onConsole?.Invoke(message + " " + e);
        }

        /// <summary>
        /// Discovery has ended: extensions not yet initialized are.
        /// </summary>
        protected void onEnd()
        {
            foreach (IPlatformExtension extension in Extensions)
            {
                bool first;
                lock (paired)
                {
                    first = initialized.Add(extension.ID);
                }
                if (first)
                {
                    extension.onInitialize();
                }
            }
        }

        /// <summary>
        /// Refreshes the UI of the extension paired with the device.
        /// </summary>
        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            Extensions.Find(e => e.ID == device.ID)?.onUpdate();
        }

        /// <summary>
        /// A device without an ID cannot be paired.
        /// </summary>
        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            return string.IsNullOrEmpty(device?.ID);
        }

        protected void establishPairedDevice(CPLLCSDKPlatformExtension extension, SOLNOTECBaseDevice device, DeviceUxCategory category)
        {
            onConsole?.Invoke(Module + " establishPairedDevice " + device.ID);
            extension.UxCategory = category;
            IPlatformExtension old;
            lock (paired)
            {
                old = paired.Find(e => e.ID == extension.ID);
                if (old != null)
                {
                    paired.Remove(old);
                    initialized.Remove(old.ID);
                }
                paired.Add(extension);
            }
            if (old != null)
            {
                onPairedAgain(old, extension, device);
            }
            extension.Link();
        }

        /// <summary>
        /// A device paired again: the old extension is released.
        /// </summary>
        protected virtual void onPairedAgain(IPlatformExtension old, IPlatformExtension fresh, SOLNOTECBaseDevice device)
        {
            old.Dispose();
        }

        public virtual void Dispose()
        {
            lock (paired)
            {
                disposed = true;
                retry?.Dispose();
                retry = null;
            }
            debug?.Dispose();
            foreach (IPlatformExtension extension in Extensions)
            {
                extension.Dispose();
            }
        }
    }
}
