/*
 * These tests drive the paired extensions directly against a Platform built with empty creation
 * arguments and resources, and Dispose disposes it after each test. Button and appliance events
 * are recorded in the events queue through each extension's onEvent callback, and the test
 * compares the queue with the expected order. Each test covers one case: linking, applying
 * configuration, raising events, or commanding and syncing a relay shown as a light.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Omada.PoE.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SOLNOTEC.Tests
{
    /// <summary>The framework's paired extensions, owned by the platform as the host creates it.</summary>
    public class ExtensionTests : System.IDisposable
    {
        readonly Platform platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
        /// <summary>
        /// A ConcurrentQueue keeps events in arrival order even when a callback fires on another
        /// thread, so Assert.Equal can compare it to an array.
        /// </summary>
        readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        public void Dispose()
        {
            platform.Dispose();
        }

        /// <summary>
        /// Builds the one-entry map that ApplyConfiguration takes; for example, values("room",
        /// "Hall") gives room mapped to a DriverEntityValue holding "Hall".
        /// </summary>
        static Dictionary<string, DriverEntityValue?> values(string key, object value)
        {
            return new Dictionary<string, DriverEntityValue?> { [key] = new DriverEntityValue(value) };
        }

        [Fact]
        public void ButtonTriggersItsEventOnceLinkedAndAppliesItsPage()
        {
            CPLLCSDKPairedButton button = new CPLLCSDKPairedButton(platform, new SOLNOTECButtonDevice { ID = "b1", Name = "Door" });
            button.onEvent = (id, name) => events.Enqueue(id + " " + name);
            // A trigger before Link raises nothing. After Link, one trigger gives exactly one "id
            // name" entry, here "b1 pressed".
            button.Trigger("user");
            Assert.Empty(events);
            button.Link();
            button.Trigger("user");
            Assert.Equal(new[] { "b1 pressed" }, events);
            // A saved room value is expected to appear in Properties, while the name property
            // still comes from the device's Name.
            button.Configuration.ApplyConfiguration(Action.Save, "", values("room", "Hall"));
            Assert.Equal("Hall", button.Properties["room"]);
            Assert.Equal("Door", button.Properties["name"]);
        }

        [Fact]
        public void ApplianceUpdatesAlertsAndRaisesOnAppliedOnlyWhenSaved()
        {
            SOLNOTECApplianceDevice device = new SOLNOTECApplianceDevice { ID = "a1", Name = "Fan" };
            CPLLCSDKPairedAppliance appliance = new CPLLCSDKPairedAppliance(platform, device);
            int applied = 0;
            appliance.onApplied = a => applied++;
            appliance.onEvent = (id, name) => events.Enqueue(name);
            appliance.Link();
            device.isOn = true;
            // The device's isOn only reaches Properties after Update. alert then returns true and
            // queues the alert name.
            appliance.Update();
            Assert.Equal(true, appliance.Properties["on"]);
            Assert.True(appliance.alert("motion"));
            Assert.Equal(new[] { "motion" }, events);
            // Verify must not call onApplied; only Save does, so the count goes from 0 to 1.
            appliance.Configuration.ApplyConfiguration(Action.Verify, "", null);
            Assert.Equal(0, applied);
            appliance.Configuration.ApplyConfiguration(Action.Save, "", null);
            Assert.Equal(1, applied);
        }

        [Fact]
        public void BinarySensorRaisesStatesAndShowsItsRenamedDisplayWhenApplied()
        {
            SOLNOTECRelayDevice relay = new SOLNOTECRelayDevice { ID = "r1", Name = "Gate" };
            CPLLCSDKPairedBinarySensor sensor = new CPLLCSDKPairedBinarySensor(platform, relay);
            CPLLCSDKPairedBinarySensor applied = null;
            sensor.onApplied = s => applied = s;
            // deviceEvent returns false while unlinked and true once linked.
            Assert.False(sensor.deviceEvent("open"));
            sensor.Link();
            Assert.True(sensor.deviceEvent("open"));
            // Saving a new name renames the underlying relay device as well as the property, shows
            // the sensor, and passes the sensor itself to onApplied.
            sensor.Configuration.ApplyConfiguration(Action.Save, "", values("name", "Back gate"));
            Assert.Same(sensor, applied);
            Assert.True(sensor.isShown);
            Assert.Equal("Back gate", relay.Name);
            Assert.Equal("Back gate", sensor.Properties["name"]);
        }

        /// <summary>
        /// Counts pollingUpdate calls so the test can check that the light forwards one poll to its
        /// relay.
        /// </summary>
        class CountedRelay : SOLNOTECRelayDevice
        {
            public int polls;

            public override void pollingUpdate()
            {
                polls++;
            }
        }

        [Fact]
        public void RelayAsLightCommandsTheRelayAndShowsItsStateOnSync()
        {
            CountedRelay relay = new CountedRelay { ID = "r2", Name = "Lamp" };
            SOLNOTECRelayAsLight light = new SOLNOTECRelayAsLight(relay);
            light.setOn();
            Assert.True(relay.isOn);
            Assert.False(light.isOn);
            light.sync();
            Assert.Equal((true, 1), (light.isOn, light.I));
            // A level of 0 turns the relay off and a level of 40 turns it on.
            light.I = 0;
            light.setI();
            Assert.False(relay.isOn);
            light.I = 40;
            light.setI();
            Assert.True(relay.isOn);
            light.setOff();
            Assert.False(relay.isOn);
            light.pollingUpdate();
            Assert.Equal(1, relay.polls);
        }

        [Fact]
        public void InterlockedListSelectsOneListedMode()
        {
            // A list named "Scene" with three entries and no platform. Current starts empty, and
            // "Scene 4", past the three entries, leaves the selection at "Scene 2".
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(null, new SOLNOTECListButtonsDevice { Name = "Scenes", coverType = "list" }, "Scene", 3);
            Assert.Equal("", list.Current);
            list.setMode("Scene 2");
            Assert.Equal("Scene 2", list.Current);
            list.setMode("Scene 4");
            Assert.Equal("Scene 2", list.Current);
        }
    }
}
