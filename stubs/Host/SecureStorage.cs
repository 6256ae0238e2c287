/*
 * Stand-in for the controller host's per-driver storage (Crestron.DeviceDrivers.SecureProvider),
 * which no registry serves: values saved by key, kept in memory for the life of the process.
 */
using System.Collections.Concurrent;

namespace Crestron.DeviceDrivers.SecureProvider
{
    public class SecureStorage
    {
        private readonly ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();

        public bool TryGet(string key, out string value)
        {
            return values.TryGetValue(key, out value);
        }

        public void Set(string key, string value)
        {
            values[key] = value;
        }
    }
}
