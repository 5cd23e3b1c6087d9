// Stand-ins for the hardware driver's device backend, a remote gateway device and gateway discovery, which these machines lack.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using XlDeviceAccess.Contracts;
using XlDeviceAccess.Vtp;

public class BackendStandIn : ILocalDeviceBackend
{
    public List<DeviceInfo> Devices = new List<DeviceInfo>();
    public Dictionary<Guid, byte[]> Models = new Dictionary<Guid, byte[]>();
    public List<IXlCommand> Commands = new List<IXlCommand>();
    public List<string> Backup = new List<string>();

    public IEnumerable<DeviceBrief> DiscoverDevices() => Devices;

    public IEnumerable<DeviceBrief> GetKnownDevices() => Devices;

    public IEnumerable<DeviceInfo> GetDeviceDetails() => Devices;

    public IEnumerable<DeviceInfo> ConnectedDevices(int hwType, int hwIndex) => Devices.Where(d => d.HwType == hwType && d.HwIndex == hwIndex);

    public byte[] GetGpbModel(Guid deviceUid) => Models[deviceUid];

    public void WriteGpbModel(Guid deviceUid, byte[] data) => Models[deviceUid] = data;

    public void ExecuteCommand(IXlCommand command) => Commands.Add(command);

    public IEnumerable<string> GetBackupVasetContents() => Backup;
}

public class GatewayStandIn : IGatewayConnectionInfo
{
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

    public GatewayStandIn(string objectId, IDeviceBackend backend)
    {
        ObjectId = objectId;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        Task.Run(() => Serve(backend));
    }

    public string ObjectId { get; }

    public string Host => "localhost";

    public int Port { get; }

    public void Stop() => _listener.Stop();

    private void Serve(IDeviceBackend backend)
    {
        using var client = _listener.AcceptTcpClient();
        var reader = new StreamReader(client.GetStream());
        var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            var request = JsonSerializer.Deserialize<VtpRequest>(line);
            var args = request.Args.Select((a, i) => ((JsonElement)a).Deserialize(Type.GetType(request.Types[i]))).ToArray();
            writer.WriteLine(JsonSerializer.Serialize(typeof(IDeviceBackend).GetMethod(request.Method).Invoke(backend, args)));
        }
    }
}

public class DiscoveryStandIn : IVtpDeviceDiscovery
{
    public Func<IGatewayConnectionInfo, Task> GatewayDiscoveredAction { get; set; }
}
