/*
 * Builds an in-memory local backend holding "gateway-1" and a remote one holding a sensor,
 * announces the remote one as gateway "gateway-1", then lists devices and writes, reads and
 * commands the sensor through the manager.
 */
using System;
using DeviceAccess;
using XlDeviceAccess.Contracts;

var sensor = new DeviceInfo { Id = Guid.NewGuid(), ObjectId = "sensor-1" };
var local = new BackendStandIn { Devices = { new DeviceInfo { Id = Guid.NewGuid(), ObjectId = "gateway-1" } } };
var remote = new BackendStandIn { Devices = { sensor } };
var discovery = new DiscoveryStandIn();
// The manager must exist before the next line, because DiscoveryStandIn never sets
// GatewayDiscoveredAction itself, and invoking it while null would throw.
var manager = new DeviceBackendManager(local, discovery);
await discovery.GatewayDiscoveredAction(new GatewayStandIn("gateway-1", remote));

foreach (var device in manager.DiscoverDevices())
{
    Console.WriteLine($"{device.ObjectId} Id {device.Id} GatewayId {device.GatewayId}");
}

manager.WriteGpbModel(sensor.Id, new byte[] { 1, 2, 3 });
Console.WriteLine($"GPB model read back: {string.Join(", ", manager.GetGpbModel(sensor.Id))}");
manager.ExecuteCommand(new XlDeviceCommand { DeviceId = sensor.Id });
Console.WriteLine($"Commands run on the gateway: {remote.Commands.Count}");
