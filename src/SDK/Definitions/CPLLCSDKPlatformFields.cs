/*
 * The configuration fields a platform defines and the values the host last applied to them. A
 * field without an applied value reads as its default. errorsOn names the message and the fields
 * that an invalid token marks.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLNOTEC.SDK.Definitions
{
    public class CPLLCSDKPlatformFields
    {
        /// <summary>
        /// get returns Default when no value has been applied; numeric defaults are stored as long
        /// so that getLong converts them directly.
        /// </summary>
        public class Field
        {
            public string Key;
            public string Label;
            public string Description;
            public object Default;
            public long Minimum;
            public long Maximum;
            public bool isRequired;
            public bool isReadOnly;
        }

        public const string PollingKey = "pollingSeconds";

        /// <summary>
        /// Applied values by field key, and every read and write locks it.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public List<Field> Fields { get; } = new List<Field>();

        public string HostKey { get; private set; }

        public string ErrorMessage { get; private set; }

        public string[] ErrorKeys { get; private set; } = new string[0];

        /// <summary>
        /// The port default is boxed as long, like the other numeric defaults, with bounds 1 to
        /// 65535.
        /// </summary>
        public void establishIP(string host, int port)
        {
            HostKey = av.mv(834579156);
            Fields.Add(new Field { Key = HostKey, Label = "Host", Default = host });
            Fields.Add(new Field { Key = av.mv(834579211), Label = "Port", Default = (long)port, Minimum = 1, Maximum = 65535 });
        }

        public void addString(string key, string label, string description, string defaultValue, bool isRequired, bool isReadOnly)
        {
            Fields.Add(new Field { Key = key, Label = label, Description = description, Default = defaultValue, isRequired = isRequired, isReadOnly = isReadOnly });
        }

        public void addPollingSeconds(int defaultValue, int minimum, int maximum, string label)
        {
            Fields.Add(new Field { Key = PollingKey, Label = label, Default = (long)defaultValue, Minimum = minimum, Maximum = maximum });
        }

        /// <summary>
        /// Each call replaces the earlier message and keys; with no keys, ErrorKeys becomes empty.
        /// </summary>
        public void errorsOn(string message, params string[] keys)
        {
            ErrorMessage = message;
            ErrorKeys = keys;
        }

        /// <summary>
        /// Keeps the applied values of defined fields; other keys are ignored.
        /// </summary>
        public void setValues(IDictionary<string, DriverEntityValue?> applied)
        {
            lock (values)
            {
                foreach (Field field in Fields)
                {
                    // A key that is missing or null leaves the earlier applied value in place; for
                    // example, applying a host and then an empty set keeps that host.
                    if (applied.TryGetValue(field.Key, out DriverEntityValue? value) && value?.Value != null)
                    {
                        // The first Value unwraps the nullable struct, and the second is the
                        // object it carries.
                        values[field.Key] = value.Value.Value;
                    }
                }
            }
        }

        private object get(string key)
        {
            lock (values)
            {
                if (values.TryGetValue(key, out object value))
                {
                    return value;
                }
            }
            // With no applied value, the field's Default is used, and a key that no field defines
            // gives null.
            return Fields.Find(f => f.Key == key)?.Default;
        }

        public string getString(string key)
        {
            return Convert.ToString(get(key), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public long getLong(string key)
        {
            // A missing value reads as 0, while text that is not a number throws.
            return Convert.ToInt64(get(key) ?? 0L, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The polling value held within its bounds.
        /// </summary>
        public int getPollingSeconds()
        {
            // Requires addPollingSeconds to have run, since the field's bounds are read here.
            Field field = Fields.Find(f => f.Key == PollingKey);
            // For example, with bounds 30 and 3600, an applied 10 becomes 30 and 5000 becomes
            // 3600.
            return (int)Math.Min(Math.Max(getLong(PollingKey), field.Minimum), field.Maximum);
        }
    }
}
