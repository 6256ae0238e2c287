/*
 * Wraps a relay so it can be shown as a light that cannot be dimmed. Commands go straight to the
 * relay, but the light's own state is copied from the relay only when sync runs.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Light-shaped adapter for a listed relay.
    /// </summary>
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        /// <summary>
        /// Backing relay.
        /// </summary>
        private SOLNOTECRelayDevice _relay;

        /// <summary>
        /// Light-shaped adapter for a listed relay.
        /// </summary>
        /// <param name="relay">Backing relay.</param>
        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            // The relay is assigned first, because sync at the end reads it through Relay.
            assignRelay(relay);

            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;

            // Polling settings are copied so the light polls with the same timing as its relay.
            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;

            isDimmable = false;
            isInitialized = true;
            onConsole = relay.onConsole;

            sync();
        }

        /// <summary>
        /// Backing relay.
        /// </summary>
        public SOLNOTECRelayDevice Relay
        {
            get { return _relay; }
        }

        private void assignRelay(SOLNOTECRelayDevice relay)
        {
            _relay = relay;
        }

        /// <summary>
        /// Synchronizes the adapter with relay state.
        /// </summary>
        public void sync()
        {
            onConsole?.Invoke(
                string.Format(av.mv(834654621),
                    Relay.Name,
                    Relay.isOn));
            // State only flows from relay to light. setOn and setOff below do not change the
            // light's fields, so the new state shows only after sync runs again.
            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;

            // The level mirrors on and off only: 1 when on and 0 when off.
            I = Relay.isOn ? 1 : 0;
        }

        /// <summary>
        /// Turns the backing relay on.
        /// </summary>
        public override void setOn()
        {
            onConsole?.Invoke(av.mv(834654712) + Name);
            Relay.setOn();
        }

        /// <summary>
        /// Turns the backing relay off.
        /// </summary>
        public override void setOff()
        {
            onConsole?.Invoke(av.mv(834654681) + Name);
            Relay.setOff();
        }

        /// <summary>
        /// Switches the backing relay from the level.
        /// </summary>
        public override void setI()
        {
            onConsole?.Invoke(
                string.Format(av.mv(834655801),
                    Name,
                    I));
            // Any positive level turns the relay on, and 0 or below turns it off. For example, a
            // level of 40 switches it on.
            if (I > 0)
            {
                Relay.setOn();
                return;
            }
            Relay.setOff();
        }

        /// <summary>
        /// Refreshes the backing relay.
        /// </summary>
        public override void pollingUpdate()
        {
            onConsole?.Invoke(
                av.mv(834655764) + Name);
            // Polling is forwarded to the relay, and its new state reaches this light only through
            // sync.
            Relay.pollingUpdate();
        }
    }
}
