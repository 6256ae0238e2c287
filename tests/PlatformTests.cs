using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using OmadaStandIn;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Omada.PoE.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using Action = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SOLNOTEC.Tests
{
    /// <summary>The platform as the host joins it (see example/Program.cs), against the stand-in.</summary>
    public class PlatformTests : IDisposable
    {
        /// <summary>
        /// Field keys and the configuration step name come from av.mv, and the tests compare keys
        /// only against these same values.
        /// </summary>
        static readonly string Host = av.mv(834579156), Port = av.mv(834579211), User = av.mv(834653230), Password = av.mv(834653426), Step = av.mv(834579170);

        readonly ControllerStandIn controller = StandIn.Start();
        readonly DriverImplementationResources resources = new DriverImplementationResources();
        readonly Platform platform;

        public PlatformTests()
        {
            platform = new Platform(new DriverControllerCreationArgs(), resources);
        }

        public void Dispose()
        {
            platform.Dispose();
            controller.Dispose();
        }

        /// <summary>
        /// Sends all four connection fields in one step, with the port as a long.
        /// </summary>
        ConfigurationItemErrors apply(Action action, string password)
        {
            return platform.Configuration.ApplyConfiguration(action, Step, new Dictionary<string, DriverEntityValue?>
            {
                [Host] = new DriverEntityValue("localhost"),
                [Port] = new DriverEntityValue((long)controller.Port),
                [User] = new DriverEntityValue(StandIn.Id),
                [Password] = new DriverEntityValue(password)
            });
        }

        /// <summary>
        /// A good Verify returns no errors and links in the background. This waits until linking
        /// ends and both switches have extensions, then picks one by device name.
        /// </summary>
        CPLLCSDKPairedListRelays link(string name)
        {
            Assert.Empty(apply(Action.Verify, StandIn.Secret));
            StandIn.Until(() => !platform.isLinking && platform.Extensions.Count == 2);
            return platform.Extensions.OfType<CPLLCSDKPairedListRelays>().Single(e => e.Device.Name == name);
        }

        [Fact]
        public void DefinesHostPortUserPasswordSiteAndPolling()
        {
            List<CPLLCSDKPlatformFields.Field> fields = platform.Fields.Fields;
            // There are six fields in this order. The defaults include port 443 and a polling time
            // of 60, which is bounded to 30–3600, and errors are reported against User and
            // Password.
            Assert.Equal(new[] { Host, Port, User, Password, av.mv(834653458), CPLLCSDKPlatformFields.PollingKey }, fields.Select(f => f.Key));
            Assert.Equal(new object[] { "", 443L, "", "", av.mv(834653673), 60L }, fields.Select(f => f.Default));
            Assert.Equal((30L, 3600L), (fields[5].Minimum, fields[5].Maximum));
            Assert.Equal(new[] { User, Password }, platform.Fields.ErrorKeys);
        }

        [Fact]
        public void BlankAndWrongPasswordsAreErrorsAndAGoodOneLinks()
        {
            // Both a blank and a wrong password flag both keys. OrderBy(k == Password) puts false
            // first, so User comes before Password whatever the dictionary order.
            Assert.Equal(new[] { User, Password }, apply(Action.Verify, " ").Keys.OrderBy(k => k == Password));
            Assert.Equal(new[] { User, Password }, apply(Action.Verify, "wrong").Keys.OrderBy(k => k == Password));
            Assert.Empty(platform.Extensions);
            Assert.Empty(apply(Action.Verify, StandIn.Secret));
            // Verify returns while linking is still under way, and the extensions appear later.
            Assert.True(platform.isLinking);
            StandIn.Until(() => platform.Extensions.Count == 2);
        }

        [Fact]
        public void DiscoveryGivesOneListPerSwitchWithPoweredPortsNamed()
        {
            CPLLCSDKPairedListRelays rackB = link("Rack B");
            Assert.Equal(3, rackB.Count);
            // Rack B powers ports 2 and 3. The unpowered port 1 gets a blank name and a hidden
            // slot, and shown names are the bare port names without the switch prefix.
            Assert.Equal(new[] { "", "Port 2", "Port 3" }, rackB.Names);
            Assert.Equal(new[] { false, true, true }, rackB.States);
            Assert.False(rackB.isShown(0));
            Assert.Equal(DeviceUxCategory.PowerController, rackB.UxCategory);
        }

        [Fact]
        public void APortChangeReachesItsSlotAtTheNextPoll()
        {
            CPLLCSDKPairedListRelays rackA = link("Rack A");
            controller.PortOf(0, 3).Powered = true;
            link("Rack B").setOn(0);
            // Slot 2 is port 3. Its powered state and name are expected after a later poll.
            StandIn.Until(() => rackA.States[2] && rackA.Names[2] == "Port 3");
        }

        [Fact]
        public void OnOffToggleAndCycleReachTheController()
        {
            CPLLCSDKPairedListRelays rackA = link("Rack A");
            // Commands reach the controller before the call returns, while States only follows
            // later.
            rackA.setOff(0);
            Assert.False(controller.PortOf(0, 1).Powered);
            StandIn.Until(() => !rackA.States[0]);
            rackA.setOn(0);
            Assert.True(controller.PortOf(0, 1).Powered);
            StandIn.Until(() => rackA.States[0]);
            rackA.setToggle(0);
            Assert.False(controller.PortOf(0, 1).Powered);
            Assert.True(rackA.setCycle(0));
            Assert.Equal(1, controller.PortOf(0, 1).CableTests);
        }

        [Fact]
        public void AppliedSwitchMergesAndStoresItsDisplayedPorts()
        {
            CPLLCSDKPairedListRelays rackA = link("Rack A");
            // After storing "3" and saving, the stored value holds the powered port 1 and the
            // stored 3, joined by the av.mv value. Names then shows ports 1 and 3 among Rack A's
            // four slots.
            rackA.SavedData.storeSaved(av.mv(834654000), "3");
            rackA.Configuration.ApplyConfiguration(Action.Save, "", null);
            Assert.Equal("1" + av.mv(834589447) + "3", rackA.SavedData.getSaved(av.mv(834654000), ""));
            Assert.Equal(new[] { "Port 1", "", "Port 3", "" }, rackA.Names);
        }

        [Fact]
        public void DisposeReleasesTheClient()
        {
            CPLLCSDKPairedListRelays rackA = link("Rack A");
            // Once the platform is disposed, a command no longer reaches the controller, so port 1
            // stays powered.
            platform.Dispose();
            rackA.setOff(0);
            Assert.True(controller.PortOf(0, 1).Powered);
        }
    }

    [Collection("debug folder")]
    public class PlatformDebugTests
    {
        [Fact]
        public void DebugFlagRunsHandleDebug()
        {
            string flag = Path.Combine(SOLNOTECLicensePaths.cDebug, "SOLNOTEC.Omada.PoE");
            Directory.CreateDirectory(SOLNOTECLicensePaths.cDebug);
            File.Delete(flag);
            using (Platform platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources()))
            {
                // onConsole is null without the module flag, is set once the flag appears, and is
                // cleared after the flag is deleted.
                Assert.Null(platform.onConsole);
                File.WriteAllText(flag, "");
                StandIn.Until(() => platform.onConsole != null);
                File.Delete(flag);
                StandIn.Until(() => platform.onConsole == null);
            }
        }
    }
}
