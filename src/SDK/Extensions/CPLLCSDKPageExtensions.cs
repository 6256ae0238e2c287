/*
 * Applies an extension's page: the applied values become the properties the host shows, a given
 * name renames the device when rename is set, and the entity's UI is updated.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.SDK.Extensions
{
    public static class CPLLCSDKPageExtensions
    {
        public const string NameKey = "name";

        public static void applyPage(this CPLLCSDKPlatformExtension extension, CPLLCSDKDeviceEntity entity, SOLNOTECBaseDevice device, bool rename)
        {
            foreach (KeyValuePair<string, DriverEntityValue?> value in extension.Values)
            {
                extension.Properties[value.Key] = value.Value?.Value;
            }
            if (rename && device != null && extension.Values.TryGetValue(NameKey, out DriverEntityValue? name))
            {
                string text = Convert.ToString(name?.Value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
                if (text != string.Empty)
                {
                    device.Name = text;
                }
            }
            entity?.updateUI();
        }
    }
}
