// Stand-in for the outside ECIP device-protocol library (namespaces ECIP and ECIP.IncendiaProtocol)
// and for the device it talks to: each loopback address (127.0.0.0/8) has a device simulated in
// this process, no other address has one. Written from what DeviceFlash calls; not the library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ECIP.IncendiaProtocol;

namespace ECIP
{
    public class Target
    {
        readonly string address;

        public Target(string address)
        {
            this.address = address;
        }

        public string GetTargetAddress()
        {
            return address;
        }
    }

    public class MAPPort
    {
        public enum Status { ConnectionOpened, ConnectionFailed }
    }

    public static class Connection
    {
        public static MAPPort.Status OpenPriorityCommunication(Target target)
        {
            SimulatedDevice device = SimulatedDevice.At(target.GetTargetAddress());
            if (device == null)
                return MAPPort.Status.ConnectionFailed;
            lock (device)
                device.PriorityConnectionOpen = true;
            return MAPPort.Status.ConnectionOpened;
        }

        public static void ClosePriorityCommunication(Target target)
        {
            SimulatedDevice device = SimulatedDevice.At(target.GetTargetAddress());
            if (device != null)
                lock (device)
                    device.PriorityConnectionOpen = false;
        }
    }

    /// <summary>
    /// The bootloader commands. Every call but EnableBootLoadMode names the device by its address.
    /// </summary>
    public static class Incendia
    {
        /// <summary>
        /// The device's ID: the last byte of its address; 0 where no device answers.
        /// </summary>
        public static byte GetDeviceID(string address)
        {
            SimulatedDevice device = SimulatedDevice.At(address);
            return device == null ? (byte)0 : device.DeviceID;
        }

        /// <summary>
        /// Puts every device whose priority connection is open into its bootloader. The simulated
        /// device keeps its node ID either way, so the flag changes nothing here.
        /// </summary>
        public static void EnableBootLoadMode(bool newNodeID)
        {
            foreach (SimulatedDevice device in SimulatedDevice.All())
                lock (device)
                    if (device.PriorityConnectionOpen)
                        device.InBootloader = true;
        }

        public static bool SendEraseFlashMemory(Target target, int timeoutMilliseconds)
        {
            return SimulatedDevice.Run(target.GetTargetAddress(), 0, device => device.Erase());
        }

        public static bool StartXfer(byte devid, out IntPtr conn, out uint xferid, out uint size, IntPtr[] chunks, string address)
        {
            uint id = 0;
            bool started = SimulatedDevice.Run(address, devid, device => device.OpenTransfer(out id));
            xferid = id;
            size = started ? SimulatedDevice.ChunkSize : 0;
            conn = started ? new IntPtr(devid) : IntPtr.Zero;
            chunks[0] = started ? new IntPtr(id) : IntPtr.Zero;
            return started;
        }

        public static bool FlashXfer(byte devid, ref uint xferid, uint size, int chunk, ref byte[] data, IntPtr[] chunks, string address)
        {
            uint id = xferid;
            byte[] chunkData = data;
            return chunks[0] == new IntPtr(id) && SimulatedDevice.Run(address, devid, device => device.Store(id, (long)chunk * size, chunkData));
        }

        public static bool AbortFlash(IntPtr conn, uint xferid, string address)
        {
            return SimulatedDevice.Run(address, (byte)conn, device => device.CloseTransfer(xferid));
        }

        public static bool StartProgram(byte devid, IntPtr[] chunks, uint length, uint checksum, string address)
        {
            return SimulatedDevice.Run(address, devid, device => device.Program((uint)chunks[0], length, checksum));
        }

        /// <summary>
        /// The sum of the image's bytes.
        /// </summary>
        public static uint CalculateChecksum(byte[] data)
        {
            uint sum = 0;
            foreach (byte b in data)
                sum += b;
            return sum;
        }
    }
}

namespace ECIP.IncendiaProtocol
{
    /// <summary>
    /// A device that runs its application until it is put into its bootloader; only the bootloader
    /// takes transfers, erase and program start.
    /// </summary>
    public class SimulatedDevice
    {
        public const uint ChunkSize = 256;

        static readonly Dictionary<string, SimulatedDevice> devices = new Dictionary<string, SimulatedDevice>();
        static uint lastTransferID;

        MemoryStream image;
        uint openTransfer;

        public byte DeviceID { get; private set; }
        public bool PriorityConnectionOpen { get; set; }
        public bool InBootloader { get; set; }
        public byte[] Firmware { get; private set; } = new byte[0];

        /// <summary>
        /// The device at a loopback address, null for any other address.
        /// </summary>
        public static SimulatedDevice At(string address)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip) || !IPAddress.IsLoopback(ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return null;
            lock (devices)
            {
                if (!devices.ContainsKey(ip.ToString()))
                    devices[ip.ToString()] = new SimulatedDevice { DeviceID = ip.GetAddressBytes()[3] };
                return devices[ip.ToString()];
            }
        }

        public static List<SimulatedDevice> All()
        {
            lock (devices)
                return devices.Values.ToList();
        }

        /// <summary>
        /// Runs a bootloader command on the device at address; false where none answers, the ID
        /// (when given) is not its own, or it runs its application.
        /// </summary>
        internal static bool Run(string address, byte devid, Func<SimulatedDevice, bool> command)
        {
            SimulatedDevice device = At(address);
            if (device == null)
                return false;
            lock (device)
                return (devid == 0 || devid == device.DeviceID) && device.InBootloader && command(device);
        }

        internal bool Erase()
        {
            Firmware = new byte[0];
            return true;
        }

        internal bool OpenTransfer(out uint id)
        {
            id = openTransfer = ++lastTransferID;
            image = new MemoryStream();
            return true;
        }

        internal bool CloseTransfer(uint id)
        {
            if (id != openTransfer)
                return false;
            openTransfer = 0;
            return true;
        }

        internal bool Store(uint id, long offset, byte[] data)
        {
            if (id == 0 || id != openTransfer || data.Length > ChunkSize)
                return false;
            image.Position = offset;
            image.Write(data, 0, data.Length);
            return true;
        }

        internal bool Program(uint id, uint length, uint checksum)
        {
            if (id == 0 || id != openTransfer || image.Length != length || Incendia.CalculateChecksum(image.ToArray()) != checksum)
                return false;
            Firmware = image.ToArray();
            openTransfer = 0;
            InBootloader = false;
            return true;
        }
    }
}
