/*
 * Carries each IDeviceBackend call to a remote gateway as one JSON line over TCP and reads one
 * JSON line back. ConnectAsync must complete before any other call, since it creates the reader
 * and writer that every call uses. Call packs the method name, the arguments and each argument's
 * type name into a VtpRequest, then blocks until the reply line arrives. IVtpDeviceDiscovery hands
 * each found gateway's connection details to whatever callback is assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using XlDeviceAccess.Contracts;

namespace XlDeviceAccess.Vtp
{
    public interface IVtpDeviceDiscovery
    {
        Func<IGatewayConnectionInfo, Task> GatewayDiscoveredAction { get; set; }
    }

    public interface IGatewayConnectionInfo
    {
        string ObjectId { get; }
        string Host { get; }
        int Port { get; }
    }

    public class VtpRequest
    {
        public string Method { get; set; }
        public object[] Args { get; set; }
        public string[] Types { get; set; }
    }

    /// <summary>
    /// A remote gateway over TCP: each call writes one request line and reads one answer line.
    /// </summary>
    public class XlDeviceGateway : IDeviceBackend
    {
        private StreamReader _reader;
        private StreamWriter _writer;

        public Guid GatewayId { get; set; }

        public async Task ConnectAsync(IGatewayConnectionInfo info, CancellationToken token)
        {
            var client = new TcpClient();
            await client.ConnectAsync(info.Host, info.Port, token).ConfigureAwait(false);
            _reader = new StreamReader(client.GetStream());
            // Without AutoFlush, a request could stay in the buffer while Call waits in ReadLine
            // for a reply the gateway never got.
            _writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
        }

        public IEnumerable<DeviceBrief> DiscoverDevices() => Call<List<DeviceBrief>>(nameof(DiscoverDevices));

        public IEnumerable<DeviceInfo> ConnectedDevices(int hwType, int hwIndex) => Call<List<DeviceInfo>>(nameof(ConnectedDevices), hwType, hwIndex);

        public IEnumerable<DeviceInfo> GetDeviceDetails() => Call<List<DeviceInfo>>(nameof(GetDeviceDetails));

        public byte[] GetGpbModel(Guid deviceUid) => Call<byte[]>(nameof(GetGpbModel), deviceUid);

        /// <summary>
        /// Void methods still read and discard one reply line, so the next call does not take this
        /// call's reply as its own.
        /// </summary>
        public void WriteGpbModel(Guid deviceUid, byte[] data) => Call<object>(nameof(WriteGpbModel), deviceUid, data);

        public void ExecuteCommand(IXlCommand command) => Call<object>(nameof(ExecuteCommand), command);

        public IEnumerable<string> GetBackupVasetContents() => Call<List<string>>(nameof(GetBackupVasetContents));

        private T Call<T>(string method, params object[] args)
        {
            var request = new VtpRequest
            {
                Method = method,
                Args = args,
                Types = args.Select(a => a.GetType().AssemblyQualifiedName).ToArray()
            };
            _writer.WriteLine(JsonSerializer.Serialize(request));
            // If the gateway has closed the stream, ReadLine gives null, and Deserialize then
            // throws ArgumentNullException.
            return JsonSerializer.Deserialize<T>(_reader.ReadLine());
        }
    }
}
