/*
 * What every device shows: its identity, its availability and its polling bounds.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole = null;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        /// <summary>Web page of the device or driver.</summary>
        public string URL { get; set; } = string.Empty;
        public bool isInitialized { get; set; }
        public bool isAvailable { get; set; } = true;
        public bool isOn { get; set; }

        public bool hasPolling { get; set; }
        public int pollingSeconds { get; set; } = 60;
        public int pollingMin { get; set; } = 30;
        public int pollingMax { get; set; } = 3600;

        /// <summary>The device no longer answers.</summary>
        public virtual void markUnavailable()
        {
            onConsole?.Invoke("markUnavailable " + ID);
            isAvailable = false;
        }

        /// <summary>Read the device's state again.</summary>
        public virtual void pollingUpdate()
        {
        }
    }
}
