/*
 * Encodes DHCP packets built by a helper, decodes the raw bytes back and checks header fields,
 * option lookup and the refusal of truncated input.
 */
using System.Collections.Generic;
using System.Linq;
using DHCP;
using ECIP.EtherNetIP;
using Xunit;

namespace Tests
{
	public class DHCPPacketTests
	{
		/// <summary>
		/// Each extra option array holds its option code in the first byte and its data in the
		/// rest; the message-type option, when a type is given, goes in first, and Encode fills
		/// RawData for the caller.
		/// </summary>
		public static DHCPPacket Packet(DHCPMsgType? type, string mac, uint xid, params byte[][] options)
		{
			DHCPPacket packet = new DHCPPacket { Op = MessageType.BootRequest, HType = 1, HLen = 6, XId = xid, CIAddr = EIPAddress.EmptyIP, YIAddr = EIPAddress.EmptyIP, SIAddr = EIPAddress.EmptyIP, GIAddr = EIPAddress.EmptyIP, CHAddr = new MACAddress(mac), CHAPadding = new byte[10], SName = "", File = new byte[128], Options = new List<DHCPOptions>() };
			if (type != null)
				packet.AddOption(OptionType.DHCPMessageType, new[] { (byte)type });
			foreach (byte[] option in options)
				packet.AddOption((OptionType)option[0], option.Skip(1).ToArray());
			packet.Encode();
			return packet;
		}

		[Fact]
		public void PacketWithOptionsDecodesBackAndShortPacketIsRefused()
		{
			byte[] raw = Packet(DHCPMsgType.DHCPRequest, "00:1A:2B:3C:4D:5E", 0x12345678, new byte[] { 50, 127, 0, 0, 9 }).RawData;
			// The DHCP magic cookie sits right after the 236-byte fixed header.
			Assert.Equal(new byte[] { 99, 130, 83, 99 }, raw.Skip(236).Take(4));

			DHCPPacket decoded = new DHCPPacket { RawData = raw };
			Assert.True(decoded.Decode());
			Assert.Equal(0x12345678u, decoded.XId);
			Assert.Equal("00:1A:2B:3C:4D:5E", decoded.CHAddr.ToString());
			Assert.Equal(DHCPMsgType.DHCPRequest, decoded.GetMsgType());
			byte[] data = null;
			Assert.True(decoded.FindOptionTypeData(OptionType.RequestedIPAddress, ref data));
			Assert.Equal(new byte[] { 127, 0, 0, 9 }, data);
			Assert.False(decoded.FindOptionTypeData(OptionType.Router, ref data));

			// 239 bytes end inside the cookie, so Decode has to fail.
			Assert.False(new DHCPPacket { RawData = raw.Take(239).ToArray() }.Decode());
			Assert.False(new DHCPPacket { RawData = raw.Take(raw.Length - 3).ToArray() }.Decode());
			// Without a message-type option the type reads as Unknown.
			Assert.Equal(DHCPMsgType.Unknown, Packet(null, "00:1A:2B:3C:4D:5E", 1).GetMsgType());
		}
	}
}
