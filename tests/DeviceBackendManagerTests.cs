/*
 * Uses in-memory backends to check where the manager sends calls. Built with only a local backend,
 * it must send every call there. Built with discovery, calls about a device behind a discovered
 * gateway, along with commands and backup queries, must reach that gateway over TCP, and the
 * device's GatewayId must be the Id of the local device whose ObjectId names the gateway. The last
 * test covers a gateway that cannot be reached.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using XlDeviceAccess.Contracts;
using Xunit;

namespace DeviceAccess.Tests
{
    /// <summary>
    /// Names no device, so it checks where a command without a DeviceId goes: to the local backend
    /// in local mode and to the gateway in remote mode.
    /// </summary>
    public class PingCommand : IXlCommand
    {
    }

    public class DeviceBackendManagerTests
    {
        [Fact]
        public void LocalModeRoutesEachCallToTheLocalBackend()
        {
            var device = new DeviceInfo { Id = Guid.NewGuid(), HwType = 1, HwIndex = 2 };
            // The second device shares HwType 1 but has HwIndex 0, so ConnectedDevices(1, 2) must
            // filter it out and leave only the first device.
            var local = new BackendStandIn { Devices = { device, new DeviceInfo { Id = Guid.NewGuid(), HwType = 1 } }, Backup = { "a" } };
            var manager = new DeviceBackendManager(local);

            Assert.Equal(2, manager.DiscoverDevices().Count(d => d.GatewayId == Guid.Empty));
            Assert.Same(device, manager.ConnectedDevices(1, 2).Single());
            Assert.Equal(2, manager.GetDeviceDetails().Count());
            manager.WriteGpbModel(device.Id, new byte[] { 1, 2 });
            Assert.Equal(new byte[] { 1, 2 }, manager.GetGpbModel(device.Id));
            manager.ExecuteCommand(new XlDeviceCommand { DeviceId = device.Id });
            manager.ExecuteCommand(new PingCommand());
            Assert.Equal(2, local.Commands.Count);
            Assert.Equal(local.Backup, manager.GetBackupVasetContents());
            // The test expects InvalidOperationException, not the KeyNotFoundException that the
            // in-memory dictionary lookup would raise.
            Assert.Throws<InvalidOperationException>(() => manager.GetGpbModel(Guid.NewGuid()));
        }

        [Fact]
        public async Task RemoteModeRoutesGatewayDevicesToTheirGateway()
        {
            var gatewayDevice = new DeviceInfo { Id = Guid.NewGuid(), ObjectId = "gateway-1" };
            var sensor = new DeviceInfo { Id = Guid.NewGuid(), ObjectId = "sensor-1" };
            var local = new BackendStandIn { Devices = { gatewayDevice } };
            var remote = new BackendStandIn { Devices = { sensor }, Backup = { "b" } };
            var discovery = new DiscoveryStandIn();
            var manager = new DeviceBackendManager(local, discovery);
            // Awaited so the gateway is registered before any assertion runs. Its ObjectId
            // "gateway-1" matches gatewayDevice, whose Id the sensor must then report as
            // GatewayId.
            await discovery.GatewayDiscoveredAction(new GatewayStandIn("gateway-1", remote));

            Assert.Equal(gatewayDevice.Id, manager.DiscoverDevices().Single(d => d.Id == sensor.Id).GatewayId);
            Assert.Equal(gatewayDevice.Id, manager.GetDeviceDetails().Single(d => d.Id == sensor.Id).GatewayId);
            manager.WriteGpbModel(sensor.Id, new byte[] { 7 });
            Assert.Equal(new byte[] { 7 }, remote.Models[sensor.Id]);
            Assert.Equal(new byte[] { 7 }, manager.GetGpbModel(sensor.Id));
            manager.ExecuteCommand(new XlDeviceCommand { DeviceId = sensor.Id });
            manager.ExecuteCommand(new PingCommand());
            Assert.Equal(sensor.Id, Assert.IsType<XlDeviceCommand>(remote.Commands[0]).DeviceId);
            Assert.IsType<PingCommand>(remote.Commands[1]);
            Assert.Equal(remote.Backup, manager.GetBackupVasetContents());
            // Announces a second gateway while GetDeviceDetails is being enumerated. With one
            // matching device the loop runs once, and the test requires only that this neither
            // throws nor breaks the enumeration.
            foreach (var device in manager.GetDeviceDetails().Where(d => d.Id == sensor.Id))
            {
                await discovery.GatewayDiscoveredAction(new GatewayStandIn("gateway-2", remote));
            }
        }

        [Fact]
        public async Task RemoteModeWithoutAReachableGatewayThrows()
        {
            var discovery = new DiscoveryStandIn();
            var manager = new DeviceBackendManager(new BackendStandIn(), discovery);
            var gateway = new GatewayStandIn("gateway-1", new BackendStandIn());
            gateway.Stop();

            // Once Stop has closed the listener, the connection must fail. The callback must then
            // surface AggregateException, and later calls must throw InvalidOperationException
            // with this exact message.
            await Assert.ThrowsAsync<AggregateException>(() => discovery.GatewayDiscoveredAction(gateway));
            var error = Assert.Throws<InvalidOperationException>(() => manager.GetBackupVasetContents());
            Assert.Equal("Could not connect to gateway.", error.Message);
        }
    }
}
