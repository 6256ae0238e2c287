/*
 * Values an extension keeps across restarts, in the host's per-driver storage under the
 * extension's ID.
 */
using Crestron.DeviceDrivers.SecureProvider;
using System;
using System.Globalization;

namespace SOLNOTEC.SDK.Definitions
{
    public class CPLLCSDKSavedData
    {
        private readonly SecureStorage storage;
        private readonly string prefix;

        public CPLLCSDKSavedData(SecureStorage storage, string id)
        {
            this.storage = storage;
            // The ID and a slash prefix every key, so one extension's entries do not mix with
            // another's.
            prefix = id + "/";
        }

        public T getSaved<T>(string key, T defaultValue)
        {
            // Without storage, or without a stored entry, the caller's default is returned.
            if (storage == null || !storage.TryGet(prefix + key, out string value))
            {
                return defaultValue;
            }
            // Stored text is converted with the invariant culture; text that does not convert to T
            // throws.
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void storeSaved<T>(string key, T value)
        {
            // Without storage this does nothing.
            storage?.Set(prefix + key, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
