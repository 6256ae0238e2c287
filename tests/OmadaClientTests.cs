using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OmadaStandIn;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public static class StandIn
    {
        public const string Id = "client-id";
        public const string Secret = "client-secret";

        /// <summary>Two switches: four ports with 1 powered, and three ports with 2 and 3 powered.</summary>
        public static ControllerStandIn Start()
        {
            // Port 0 lets the server pick a free port, which tests read back from controller.Port.
            // Id and Secret are the only credentials the token endpoint accepts.
            return ControllerStandIn.Start("localhost", 0, Id, Secret, new List<StandInSwitch>
            {
                StandInSwitch.Make("AA-BB-CC-00-00-01", "Rack A", "192.0.2.11", 4, 1),
                StandInSwitch.Make("AA-BB-CC-00-00-02", "Rack B", "192.0.2.12", 3, 2, 3)
            });
        }

        /// <summary>
        /// Fails the test if the condition does not hold within 10 seconds.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 10000));
        }
    }

    public class OmadaClientTests : IDisposable
    {
        readonly ControllerStandIn controller = StandIn.Start();
        readonly SOLNOTECOmada omada = new SOLNOTECOmada();
        readonly ConcurrentQueue<SOLNOTECBaseDevice> added = new ConcurrentQueue<SOLNOTECBaseDevice>();
        readonly ConcurrentQueue<SOLNOTECBaseDevice> updated = new ConcurrentQueue<SOLNOTECBaseDevice>();

        public OmadaClientTests()
        {
            omada.onAdd = added.Enqueue;
            omada.onUpdate = updated.Enqueue;
            // A one-second poll lets poll-driven changes show well inside the 10-second wait.
            omada.pollingSeconds = 1;
        }

        public void Dispose()
        {
            omada.Dispose();
            controller.Dispose();
        }

        bool link()
        {
            return omada.Link("localhost", StandIn.Id, StandIn.Secret, "", controller.Port);
        }

        [Fact]
        public void CheckLoginTellsGoodWrongAndBlankCredentials()
        {
            Assert.True(omada.checkLogin("localhost", StandIn.Id, StandIn.Secret, controller.Port));
            Assert.False(omada.checkLogin("localhost", StandIn.Id, "wrong", controller.Port));
            Assert.False(omada.checkLogin("localhost", "", StandIn.Secret, controller.Port));
            // A blank host gives null, which is distinct from the false given for rejected
            // credentials.
            Assert.Null(omada.checkLogin("", StandIn.Id, StandIn.Secret, controller.Port));
        }

        [Fact]
        public void LinkWithWrongSecretIsAnInvalidLogin()
        {
            bool rejected = false;
            omada.onInvalidLogin = () => rejected = true;
            Assert.False(omada.Link("localhost", StandIn.Id, "wrong", "", controller.Port));
            Assert.True(rejected);
        }

        [Fact]
        public void LinkDiscoversBothSwitchesAndTheirPorts()
        {
            Assert.True(link());
            Assert.True(omada.isOnline);
            // Two switches and 4 + 3 = 7 ports arrive through onAdd. Unpowered ports are open and
            // powered ones closed, and a port's name is prefixed with its switch name.
            Assert.Equal(2, added.OfType<OmadaSwitch>().Count());
            OmadaSwitch rackB = omada.getSwitch("AA-BB-CC-00-00-02");
            Assert.Equal("Rack B", rackB.Name);
            Assert.Equal(3, rackB.PoePortCount);
            Assert.Equal(new[] { 1, 2, 3 }, rackB.Ports.Select(p => p.Index));
            Assert.Equal(new[] { false, true, true }, rackB.Ports.Select(p => p.isOn));
            Assert.Equal(new[] { SOLNOTECMoveState.open, SOLNOTECMoveState.closed, SOLNOTECMoveState.closed }, rackB.Ports.Select(p => p.state));
            Assert.Equal("Rack B Port 2", rackB.Ports[1].Name);
            Assert.Equal(7, added.OfType<OmadaPort>().Count());
        }

        [Fact]
        public void PollCarriesPortChangesAndMarksAnUnreachableControllerUnavailable()
        {
            Assert.True(link());
            // The lookup accepts a lowercase colon MAC although the controller sends dashes.
            // Ports[2] is port 3 because Index starts at 1.
            OmadaPort port = omada.getSwitch("aa:bb:cc:00:00:01").Ports[2];
            Assert.False(port.isOn);
            controller.PortOf(0, 3).Powered = true;
            StandIn.Until(() => updated.Contains(port) && port.isOn);

            // Stopping the server is expected to take the client offline and mark every switch and
            // port unavailable.
            controller.Dispose();
            StandIn.Until(() => !omada.isOnline && omada.Switches.All(s => !s.isAvailable) && !port.isAvailable);
        }

        [Fact]
        public void ToggleAndCycleReachTheController()
        {
            Assert.True(link());
            OmadaPort port = omada.getSwitch("aa:bb:cc:00:00:01").Ports[0];
            // Port 1 starts powered, so the first toggle powers it off on the controller, and the
            // client's isOn follows without waiting for a poll.
            port.setToggle();
            Assert.False(controller.PortOf(0, 1).Powered);
            Assert.False(port.isOn);
            port.setToggle();
            Assert.True(controller.PortOf(0, 1).Powered);

            controller.PortOf(0, 2).Enabled = false;
            omada.getSwitch("aa:bb:cc:00:00:01").Ports[1].setOn();
            Assert.True(controller.PortOf(0, 2).Enabled && controller.PortOf(0, 2).Powered);

            Assert.True(port.setCycle());
            Assert.Equal(1, controller.PortOf(0, 1).CableTests);
        }

        [Fact]
        public void DisposeStopsPolling()
        {
            Assert.True(link());
            omada.Dispose();
            Assert.False(omada.isOnline);
            controller.PortOf(0, 3).Powered = true;
            // 2.5 seconds covers two poll periods, and no update may arrive. Link after Dispose
            // returns false.
            Thread.Sleep(2500);
            Assert.Empty(updated);
            Assert.False(link());
        }
    }
}
