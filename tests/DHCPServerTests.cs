/*
 * Integration tests that run a real DHCPServer for each test and talk to it over loopback UDP. A
 * client bound to port 68 sends packets to port 67 and decodes the replies. Send stamps each
 * packet with a rising transaction ID. Discover uses that ID to wait until the server has
 * processed a particular discover, and Assign then gives the record found an IP. Because both
 * ports are fixed, only one instance of this class can run at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using DHCP;
using ECIP.EtherNetIP;
using Utilities;
using Xunit;

namespace Tests
{
	/// <summary>
	/// A real server on UDP 67, replies pointed at 127.0.0.1:68 where the test's client listens.
	/// </summary>
	public class DHCPServerTests : IDisposable
	{
		/// <summary>
		/// The default client; the tests use …5F and …60 where a second, distinct client is needed.
		/// </summary>
		const string MAC = "00:1A:2B:3C:4D:5E";
		readonly UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 68));
		readonly DHCPServer server = new DHCPServer(new DHCPSettings { SubNetMask = "255.0.0.0", Gateway = "127.0.0.1", PrimaryDNS = "127.0.0.2", SecondaryDNS = "127.0.0.3", ReplyIP = "127.0.0.1" });

		public DHCPServerTests()
		{
			// Three seconds, so a missing reply fails the test with a SocketException instead of
			// hanging.
			client.Client.ReceiveTimeout = 3000;
			server.StartServer();
			// Waits one second after starting the server before any test sends.
			Thread.Sleep(1000);
		}

		public void Dispose()
		{
			server.ShutDownServer();
			client.Close();
		}

		/// <summary>
		/// Starts at 0, so the first packet of each test carries ID 1.
		/// </summary>
		uint xid;

		void Send(DHCPMsgType? type, string mac, params byte[][] options)
		{
			byte[] raw = DHCPPacketTests.Packet(type, mac, ++xid, options).RawData;
			client.Send(raw, raw.Length, new IPEndPoint(IPAddress.Loopback, 67));
		}

		DHCPPacket Exchange(DHCPMsgType? type, string mac, params byte[][] options)
		{
			Send(type, mac, options);
			IPEndPoint from = null;
			DHCPPacket reply = new DHCPPacket { RawData = client.Receive(ref from) };
			Assert.True(reply.Decode());
			return reply;
		}

		DHCPRecord Discover(string mac)
		{
			Send(DHCPMsgType.DHCPDiscover, mac);
			// The ?. chain counts a missing record or a missing LastDiscover as "not yet".
			// Matching the XId ensures that this discover, not an earlier one, was seen.
			Assert.True(Wait(() => server.Records.Find(o => o.Mac.ToString() == mac)?.LastDiscover?.XId == xid));
			return server.GetRecordFromMACString(mac);
		}

		static bool Wait(Func<bool> condition)
		{
			// Tries up to 300 times 10 ms (about 3 s), then returns one final check.
			for (int i = 0; i < 300 && !condition(); i++)
				Thread.Sleep(10);
			return condition();
		}

		DHCPRecord Assign(string mac, string ip)
		{
			DHCPRecord record = Discover(mac);
			// The IP can be set only once the server holds a record, which exists only after
			// Discover has seen the discover processed.
			record.AssignedIP = new EIPAddress(IPAddress.Parse(ip).GetAddressBytes());
			return record;
		}

		static byte[] Option(DHCPPacket packet, OptionType type)
		{
			byte[] data = null;
			// The option's bytes come back through the ref parameter; the assertion fails when the
			// option is absent.
			Assert.True(packet.FindOptionTypeData(type, ref data));
			return data;
		}

		[Fact]
		public void ServerLogsStartAndStopSavesSettingsAndFreesPort()
		{
			// TextWriter.Synchronized keeps writes from several threads from interleaving.
			StringWriter log = new StringWriter();
			NotificationReceiverIP.NotificationReceiverInstance.Notification = TextWriter.Synchronized(log);
			File.Delete("DHCPSettings.xml");
			DHCPServer second = new DHCPServer(new DHCPSettings { ReplyIP = "127.0.0.1" });
			// The fixture's server is stopped first so that the second server can take port 67. It
			// is restarted at the end so that Dispose has a running server to shut down.
			server.ShutDownServer();
			second.StartServer();
			second.ShutDownServer();

			Assert.Contains(EventLogMessage.DHCPServerStarted.EventID + ": DHCP server started", log.ToString());
			Assert.Contains(EventLogMessage.DHCPServerStopped.EventID + ": DHCP server stopped", log.ToString());
			Assert.Equal("127.0.0.1", XMLParser<DHCPSettings>.DeserializeToClass("DHCPSettings.xml").ReplyIP);
			server.StartServer();
		}

		[Fact]
		public void DiscoverOfferRequestAckAndInform()
		{
			Assert.Equal("Discovering", Assign(MAC, "127.0.0.9").Status);

			DHCPPacket offer = Exchange(DHCPMsgType.DHCPDiscover, MAC);
			Assert.Equal(DHCPMsgType.DHCPOffer, offer.GetMsgType());
			Assert.Equal(MessageType.BootReply, offer.Op);
			Assert.Equal("127.0.0.9", offer.YIAddr.ToString());
			Assert.Equal(new byte[] { 255, 0, 0, 0 }, Option(offer, OptionType.SubnetMask));
			Assert.Equal(new byte[] { 127, 0, 0, 1 }, Option(offer, OptionType.Router));
			Assert.Equal(new byte[] { 127, 0, 0, 2 }, Option(offer, OptionType.DomainNameServer));
			Assert.Equal(4, Option(offer, OptionType.DHCPServerIdentifier).Length);

			// Option 50, the requested IP address, with the value 127.0.0.9.
			DHCPPacket ack = Exchange(DHCPMsgType.DHCPRequest, MAC, new byte[] { 50, 127, 0, 0, 9 });
			Assert.Equal(DHCPMsgType.DHCPAck, ack.GetMsgType());
			Assert.Equal("127.0.0.9", ack.YIAddr.ToString());
			Assert.Equal("Assigned", server.GetRecordFromMACString(MAC).Status);

			Assert.Equal(DHCPMsgType.DHCPAck, Exchange(DHCPMsgType.DHCPInform, MAC).GetMsgType());
			// An Inform is acked even from a MAC that was never discovered.
			Assert.Equal(DHCPMsgType.DHCPAck, Exchange(DHCPMsgType.DHCPInform, "00:1A:2B:3C:4D:60").GetMsgType());
		}

		[Fact]
		public void RequestWithoutOfferIsRefusedAndReleaseAndDeclineClear()
		{
			Assert.Equal(DHCPMsgType.DHCPNak, Exchange(DHCPMsgType.DHCPRequest, "00:1A:2B:3C:4D:60", new byte[] { 50, 127, 0, 0, 9 }).GetMsgType());
			Discover(MAC);
			// Discovered but with no IP assigned, so the request is still refused.
			Assert.Equal(DHCPMsgType.DHCPNak, Exchange(DHCPMsgType.DHCPRequest, MAC, new byte[] { 50, 127, 0, 0, 9 }).GetMsgType());

			DHCPRecord record = Assign(MAC, "127.0.0.9");
			// An offer must come before the request can be acked.
			Exchange(DHCPMsgType.DHCPDiscover, MAC);
			Exchange(DHCPMsgType.DHCPRequest, MAC, new byte[] { 50, 127, 0, 0, 9 });
			Assert.True(record.Complete);
			// Release gets no reply, so the test polls the record's status.
			Send(DHCPMsgType.DHCPRelease, MAC);
			Assert.True(Wait(() => record.Status == "Unassigned"));
			Assert.False(record.Complete);
			Assert.False(server.IPAddressAssigned(record));

			record = Assign("00:1A:2B:3C:4D:5F", "127.0.0.10");
			Send(DHCPMsgType.DHCPDecline, "00:1A:2B:3C:4D:5F");
			Assert.True(Wait(() => record.Status == "Unknown"));
			Assert.False(server.IPAddressAssigned(record));
		}

		[Fact]
		public void BootpRequestGetsReplyWithAssignedIP()
		{
			Assign(MAC, "127.0.0.11");
			// A null message type sends a plain BOOTP request without the DHCP message-type
			// option.
			DHCPPacket reply = Exchange(null, MAC);
			Assert.Equal(MessageType.BootReply, reply.Op);
			Assert.Equal("127.0.0.11", reply.YIAddr.ToString());
			Assert.Equal("BootP", server.GetRecordFromMACString(MAC).Status);
		}

		[Fact]
		public void OfferFromAnotherServerIsDetected()
		{
			Assert.False(server.DuplicateDHCPServerDetected);
			byte[] raw = DHCPPacketTests.Packet(DHCPMsgType.DHCPOffer, MAC, 7, new byte[] { 54, 127, 0, 0, 77 }).RawData;
			client.Send(raw, raw.Length, new IPEndPoint(IPAddress.Loopback, 67));

			Assert.True(Wait(() => Application.OpenForms.Count > 0));
			Assert.True(server.DuplicateDHCPServerDetected);
			Assert.Equal("127.0.0.77", server.DuplicateDHCPServer);
			Form box = Application.OpenForms[0];
			// The form belongs to another thread, so it is closed through Invoke.
			box.Invoke(new Action(box.Close));
		}

		[Fact]
		public void CleanUpExpiresRecordsPastTimeoutAndSavesSettings()
		{
			DHCPRecord record = Assign(MAC, "127.0.0.12");
			server.DHCPSettings.AddToRecentIPList("127.0.0.12 " + MAC);
			Assert.True(server.DHCPSettings.CheckIPExistsInRecentList("127.0.0.12"));
			// The file is deleted first, so its reappearance proves that clean-up saved the
			// settings again.
			File.Delete("DHCPSettings.xml");
			// Pushes the record one second past the timeout so that the next clean-up expires it.
			record.SinceLast = DHCPConstants.SecondsToTimeoutRecord + 1;

			Assert.True(Wait(() => record.Status == "Expired"));
			Assert.False(server.IPAddressAssigned(record));
			Assert.True(Wait(() => File.Exists("DHCPSettings.xml")));
			Assert.False(server.DHCPSettings.CheckIPExistsInRecentList("127.0.0.12"));
		}
	}
}
