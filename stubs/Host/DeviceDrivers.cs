/*
 * Stand-ins for the controller host's driver SDK types (Crestron.DeviceDrivers.*), which no
 * registry serves: the creation arguments and resources the host hands a driver, the configuration
 * controller through which the host applies entered values, its errors and value type, and the
 * categories a device is shown under. Plain types only; the host's UI is not rebuilt.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SecureProvider;
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host passes when it creates a driver.</summary>
    public class DriverControllerCreationArgs
    {
    }

    /// <summary>Resources the host gives a driver: its per-driver storage.</summary>
    public class DriverImplementationResources
    {
        public SecureStorage Storage { get; } = new SecureStorage();
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>Runs a driver's handler when the host applies a configuration step.</summary>
    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            Initialize,
            Verify,
            Save
        }

        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

        public DataDrivenConfigurationController(Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            this.apply = apply;
        }

        /// <summary>Called by the host with the entered values; the errors are shown per item.</summary>
        public ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values ?? new Dictionary<string, DriverEntityValue?>());
        }
    }

    /// <summary>Error text by configuration item key.</summary>
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }

    public enum DeviceUxCategory
    {
        PowerController,
        Sensor
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>One value entered in the host's configuration.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
