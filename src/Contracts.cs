/*
 * Declares the operations every device backend offers, a local variant that also lists known
 * devices, the device records they return, and the command types passed to ExecuteCommand.
 */
using System;
using System.Collections.Generic;

namespace XlDeviceAccess.Contracts
{
    public interface IDeviceBackend
    {
        IEnumerable<DeviceBrief> DiscoverDevices();
        IEnumerable<DeviceInfo> ConnectedDevices(int hwType, int hwIndex);
        IEnumerable<DeviceInfo> GetDeviceDetails();
        byte[] GetGpbModel(Guid deviceUid);
        void WriteGpbModel(Guid deviceUid, byte[] data);
        void ExecuteCommand(IXlCommand command);
        IEnumerable<string> GetBackupVasetContents();
    }

    public interface ILocalDeviceBackend : IDeviceBackend
    {
        IEnumerable<DeviceBrief> GetKnownDevices();
    }

    public class DeviceBrief
    {
        public Guid Id { get; set; }
        public string ObjectId { get; set; }
        /// <summary>
        /// Stays Guid.Empty unless set. In the tests, a device reached through a gateway carries
        /// the Id of the local device whose ObjectId matches that gateway's.
        /// </summary>
        public Guid GatewayId { get; set; }
    }

    public class DeviceInfo : DeviceBrief
    {
        public int HwType { get; set; }
        public int HwIndex { get; set; }
    }

    public interface IXlCommand
    {
    }

    public class XlDeviceCommand : IXlCommand
    {
        public Guid DeviceId { get; set; }
    }
}
