/*
 * Routes device operations either to a local backend or to remote gateways that a discovery
 * service reports. Each reported gateway is connected with a timeout and queued. Discovery merges
 * the local devices with each gateway's devices, stamping each gateway device with its gateway's
 * id. The merged list is cached and used to route per-device calls. Calls with no device go to the
 * local backend, or, when discovery was supplied, to the first queued gateway.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XlDeviceAccess.Contracts;
using XlDeviceAccess.Vtp;

namespace DeviceAccess
{
    public class DeviceBackendManager : IDeviceBackend, IDisposable
    {
        private readonly ILocalDeviceBackend _localBackend;
        private readonly IVtpDeviceDiscovery _vtpDeviceDiscovery;
        private readonly ConcurrentQueue<XlDeviceGateway> _gateways = new ConcurrentQueue<XlDeviceGateway>();
        /// <summary>
        /// Cache of the last merged discovery result; it is refilled lazily by GetBackend(Guid)
        /// only when empty.
        /// </summary>
        private readonly List<DeviceBrief> _knownDevices = new List<DeviceBrief>();

        
        public DeviceBackendManager(ILocalDeviceBackend localBackend, IVtpDeviceDiscovery vtpDiscovery)
        {
            _localBackend = localBackend;
            _vtpDeviceDiscovery = vtpDiscovery;
            // Without this callback no gateway is ever queued, so every device resolves to the
            // local backend.
            _vtpDeviceDiscovery.GatewayDiscoveredAction = OnGatewayCreatedAsync;
        }

        /// <summary>
        /// With no discovery object IsRemote is false and _gateways stays empty, so all calls reach
        /// _localBackend.
        /// </summary>
        public DeviceBackendManager(ILocalDeviceBackend localBackend)
        {
            _localBackend = localBackend;
        }

        private bool IsRemote => _vtpDeviceDiscovery != null;

        /// <summary>
        /// connect to the new gateway
        /// </summary>
        /// <param name="info">Gateway connection info</param>
        public async Task OnGatewayCreatedAsync(IGatewayConnectionInfo info)
        {
            // SingleOrDefault throws if two known local devices share the ObjectId; with no match
            // the gateway gets a fresh Guid.
            var device = _localBackend
                .GetKnownDevices()
                .SingleOrDefault(d => d.ObjectId == info.ObjectId);
            var gateway = new XlDeviceGateway
            {
                GatewayId = device?.Id ?? Guid.NewGuid()
            };

            using var cts = new CancellationTokenSource();
            cts.CancelAfter(5000);
            // The method has no await, so it blocks here; if the connect faults, WaitAll throws
            // and the gateway is not queued.
            Task.WaitAll(gateway.ConnectAsync(info, cts.Token));

            _gateways.Enqueue(gateway);
        }

        public IEnumerable<DeviceBrief> DiscoverDevices()
        {
            // The results are materialised first, so the cache is cleared only after the whole
            // enumeration succeeds.
            var devices = InternalDiscoverDevices().ToList();
            _knownDevices.Clear();
            _knownDevices.AddRange(devices);
            return devices;
        }

        public IEnumerable<DeviceInfo> ConnectedDevices(int hwType, int hwIndex)
        {
            return _localBackend.ConnectedDevices(hwType, hwIndex);
        }

        /// <summary>
        /// Lazy iterator: local devices come first, then each gateway's devices in queue order.
        /// </summary>
        public IEnumerable<DeviceBrief> InternalDiscoverDevices()
        {
            foreach(var device in _localBackend.DiscoverDevices())
            {
                yield return device;
            }

            foreach(var gateway in _gateways)
            {
                foreach(var device in gateway.DiscoverDevices())
                {
                    device.GatewayId = gateway.GatewayId;
                    yield return device;
                }
            }
        }

        public IEnumerable<DeviceInfo> GetDeviceDetails()
        {
            foreach (var device in _localBackend.GetDeviceDetails())
            {
                yield return device;
            }

            foreach(var gateway in _gateways)
            {
                foreach(var device in gateway.GetDeviceDetails())
                {
                    device.GatewayId = gateway.GatewayId;
                    yield return device;
                }
            }
        }

        public byte[] GetGpbModel(Guid deviceUid)
        {
            return GetBackend(deviceUid).GetGpbModel(deviceUid);
        }

        public void WriteGpbModel(Guid deviceUid, byte[] data)
        {
            GetBackend(deviceUid).WriteGpbModel(deviceUid, data);
        }

        public void ExecuteCommand(IXlCommand command)
        {
            // Device commands route by their DeviceId; any other command goes to the default
            // backend.
            if (command is XlDeviceCommand deviceCommand)
            {
                GetBackend(deviceCommand.DeviceId).ExecuteCommand(command);
            }
            else
            {
                GetBackend().ExecuteCommand(command);
            }
        }

        private IDeviceBackend GetBackend(Guid deviceId)
        {
            if (!_knownDevices.Any())
            {
                DiscoverDevices();
            }

            // A device is only rediscovered when the cache is empty, so an id added later makes
            // First throw until DiscoverDevices is called again.
            var device = _knownDevices.First(d => d.Id == deviceId);
            // An empty GatewayId marks a device as local, since only gateway devices get a
            // GatewayId stamped in InternalDiscoverDevices.
            if (device.GatewayId == Guid.Empty)
            {
                return _localBackend;
            }

            return _gateways.First(g => g.GatewayId == device.GatewayId);
        }

        private static readonly TimeSpan ConnectToRemoteGatewayTimeout = TimeSpan.FromSeconds(3);
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private IDeviceBackend GetBackend()
        {
            if (IsRemote)
            {
                // Waits one 3-second interval for a gateway to connect, then checks once more
                // before giving up.
                if (!_gateways.Any())
                    Thread.Sleep(ConnectToRemoteGatewayTimeout);

                if (!_gateways.Any())
                    throw new InvalidOperationException("Could not connect to gateway.");

                return _gateways.First();
            }

            return _localBackend;
        }

        public void Dispose()
        {
            _cts.Cancel();
        }

        public IEnumerable<string> GetBackupVasetContents()
        {
            return GetBackend().GetBackupVasetContents();
        }
    }
}
