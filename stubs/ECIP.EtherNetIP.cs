// Stand-in for the outside ECIP library's address types and byte-order helpers (namespaces ECIP,
// ECIP.EtherNetIP and ECIP.CIP), written from what the DHCP server calls; not the library itself.
using System;
using System.Linq;
using System.Text;

namespace ECIP.CIP
{
    /// <summary>
    /// An IPv4 address compared by value; also equal to a System.Net.IPAddress with the same bytes.
    /// </summary>
    public class IP
    {
        readonly byte[] bytes;

        public IP(byte[] address)
        {
            bytes = (byte[])address.Clone();
        }

        /// <summary>
        /// Takes a dotted address, or a recent-IP entry "ip mac" by the address before the space.
        /// </summary>
        public static IP Parse(string text)
        {
            return new IP(System.Net.IPAddress.Parse(text.Split(' ')[0]).GetAddressBytes());
        }

        public bool IsZero { get { return bytes.All(b => b == 0); } }

        public byte[] ToByteArray()
        {
            return (byte[])bytes.Clone();
        }

        public override bool Equals(object other)
        {
            byte[] otherBytes = other is System.Net.IPAddress ? ((System.Net.IPAddress)other).GetAddressBytes() : (other as IP)?.bytes;
            return otherBytes != null && bytes.SequenceEqual(otherBytes);
        }

        public override int GetHashCode()
        {
            return BitConverter.ToInt32(bytes, 0);
        }

        public static bool operator ==(IP a, IP b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(IP a, IP b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return string.Join(".", bytes);
        }
    }
}

namespace ECIP.EtherNetIP
{
    using ECIP.CIP;

    public class EIPAddress
    {
        public IP IPAddress { get; set; }

        public EIPAddress(byte[] address)
        {
            IPAddress = new IP(address);
        }

        /// <summary>
        /// 0.0.0.0, a new instance each time.
        /// </summary>
        public static EIPAddress EmptyIP { get { return new EIPAddress(new byte[4]); } }

        public byte[] ToByteArray()
        {
            return IPAddress.ToByteArray();
        }

        public override string ToString()
        {
            return IPAddress.ToString();
        }
    }

    public class MACAddress
    {
        public byte[] RawData { get; }

        public MACAddress(byte[] address)
        {
            RawData = (byte[])address.Clone();
        }

        /// <summary>
        /// From text such as 00:1A:2B:3C:4D:5E.
        /// </summary>
        public MACAddress(string text) : this(text.Split(':', '-').Select(part => Convert.ToByte(part, 16)).ToArray())
        {
            if (RawData.Length != 6)
                throw new FormatException("A MAC address has six bytes: " + text);
        }

        public byte[] ToByteArray()
        {
            return (byte[])RawData.Clone();
        }

        public static string Decode(byte[] address)
        {
            return BitConverter.ToString(address, 0, 6).Replace('-', ':');
        }

        public override string ToString()
        {
            return Decode(RawData);
        }

        public override bool Equals(object other)
        {
            return other is MACAddress && RawData.SequenceEqual(((MACAddress)other).RawData);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}

namespace ECIP
{
    /// <summary>
    /// Conversions to and from network byte order.
    /// </summary>
    public static class ByteOrderExtensions
    {
        public static byte[] FromUInt(this uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static byte[] FromUShort(this ushort value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// The text as ASCII in exactly n bytes, zero-padded or cut.
        /// </summary>
        public static byte[] FromString(this string text, int n)
        {
            byte[] data = new byte[n];
            byte[] ascii = Encoding.ASCII.GetBytes(text ?? "");
            Array.Copy(ascii, data, Math.Min(n, ascii.Length));
            return data;
        }

        public static uint ToUInt(this byte[] data, int index)
        {
            return (uint)(data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3]);
        }

        public static ushort ToUShort(this byte[] data, int index)
        {
            return (ushort)(data[index] << 8 | data[index + 1]);
        }
    }
}
