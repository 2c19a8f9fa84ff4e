/*
 * Implements a DHCP and BOOTP server over UDP ports 67 and 68: a background thread polls a socket
 * bound to port 67, decodes each datagram into a DHCPPacket and passes it to ProcessPacket under a
 * shared lock. ProcessPacket keeps one DHCPRecord per client MAC, moving its Status string and
 * addresses through Discover, Request, Inform, Release, Decline and BOOTP handling, and builds
 * replies with SendDHCPReply. A timer runs CleanUp under the same lock, aging records against the
 * RecentIPs list in DHCPSettings and saving that settings object to DHCPSettings.xml. StartServer
 * must run before any packet or timer work, since it creates the record list, the timer and the
 * thread; ShutDownServer sets the abort flag and waits for the thread to save settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Timers;
using ECIP;
using ECIP.EtherNetIP;
using ECIP.CIP;
using Utilities;

namespace DHCP
{
	/// <summary>
	/// One DHCP option in type-length-value form: Encode builds RawData from OptionType and Data,
	/// and Decode does the reverse.
	/// </summary>
	public class DHCPOptions
	{
		/// <summary>
		/// Wire form: one type byte, one length byte, then the value bytes.
		/// </summary>
		byte[] rawData;
		OptionType optionType;
		byte[] data;

		public byte[] RawData { get { return rawData; } set { rawData = value; } }
		public OptionType OptionType { get { return optionType; } set { optionType = value; } }
		public byte[] Data { get { return data; } set { data = value; } }

		public void Encode()
		{
			// For a 4-byte value the buffer is 6 bytes: [type, 4, d0, d1, d2, d3]; a null Data
			// still yields the two header bytes with length 0.
			rawData = new byte[2 + (data == null ? 0 : data.Length)];

			rawData[0] = (byte)optionType;
			rawData[1] = (byte)(data == null ? 0 : data.Length);

			if (data != null)
				Array.Copy(data, 0, rawData, 2, data.Length);
		}
		
		/// <summary>
		/// Takes the value length from the array size rather than from the length byte, so RawData
		/// must already be cut to exactly 2 + length bytes, as DHCPPacket.Decode does.
		/// </summary>
		public bool Decode()
		{
			int length = rawData.Length;

			optionType = (OptionType)rawData[0];

			// With only the two header bytes, Data is left as it was rather than replaced with an
			// empty array.
			if (length > 2)
			{
				data = new byte[length - 2];
				Array.Copy(rawData, 2, data, 0, length - 2);
			}

			return true;
		}

		public override string ToString()
		{
			string s = string.Format("OptionType: {0} Data Length: {1} Data: ", 
				optionType.ToString(), 
				(data == null ? 0 : data.Length));

			if(data != null)
				foreach(byte b in data)
				{
					s += b.ToString() + " ";
				}

			return s;
		}
	}

	/// <summary>
	/// A BOOTP/DHCP message with its fixed header fields, the magic cookie and a list of options;
	/// Encode writes RawData from the fields and Decode fills the fields from RawData.
	/// </summary>
	public class DHCPPacket
	{
		byte[] rawData;
		MessageType op;
		byte hType;
		byte hLen;
		byte hops;
		uint xId;
		ushort secs;
		ushort flags;
		EIPAddress cIAddr;
		EIPAddress yIAddr;
		EIPAddress sIAddr;
		EIPAddress gIAddr;
		MACAddress cHAddr;
		/// <summary>
		/// The 6-byte MAC plus these 10 bytes fill the 16-byte client hardware address field.
		/// </summary>
		byte[] cHAPadding;
		/// <summary>
		/// Held as text; on the wire it is a 64-byte field.
		/// </summary>
		string sName;
		/// <summary>
		/// Copied to the wire as is, so it must hold exactly 128 bytes for the following fields to
		/// stay in place.
		/// </summary>
		byte[] file;
		List<DHCPOptions> options;

		public byte[] RawData { get { return rawData; } set { rawData = value; } }
		public MessageType Op { get { return op; } set { op = value; } }
		public byte HType { get { return hType; } set { hType = value; } }
		public byte HLen { get { return hLen; } set { hLen = value; } }
		public byte Hops { get { return hops; } set { hops = value; } }
		public uint XId { get { return xId; } set { xId = value; } }
		public ushort Secs { get { return secs; } set { secs = value; } }
		public ushort Flags { get { return flags; } set { flags = value; } }
		public EIPAddress CIAddr { get { return cIAddr; } set { cIAddr = value; } }
		public EIPAddress YIAddr { get { return yIAddr; } set { yIAddr = value; } }
		public EIPAddress SIAddr { get { return sIAddr; } set { sIAddr = value; } }
		public EIPAddress GIAddr { get { return gIAddr; } set { gIAddr = value; } }
		public MACAddress CHAddr { get { return cHAddr; } set { cHAddr = value; } }
		public byte[] CHAPadding { get { return cHAPadding; } set { cHAPadding = value; } }
		public string SName { get { return sName; } set { sName = value; } }
		public byte[] File { get { return file; } set { file = value; } }
		public List<DHCPOptions> Options { get { return options; } set { options = value; } }
		 
		/// <summary>
		/// Field order follows the fixed BOOTP layout, followed by the magic cookie, each option's
		/// TLV bytes and a closing EndOfOptions byte. CIAddr through CHAddr, CHAPadding, SName and
		/// File must all be set, because each is read here without a null check.
		/// </summary>
		public void Encode()
		{
			List<byte> data = new List<byte>();

			data.Add((byte)op);
			data.Add(hType);
			data.Add(hLen);
			data.Add(hops);
			data.AddRange(XId.FromUInt());
			data.AddRange(secs.FromUShort());
			data.AddRange(flags.FromUShort());
			data.AddRange(cIAddr.ToByteArray());
			data.AddRange(yIAddr.ToByteArray());
			data.AddRange(sIAddr.ToByteArray());
			data.AddRange(gIAddr.ToByteArray());
			data.AddRange(cHAddr.ToByteArray());
			data.AddRange(this.cHAPadding);
			data.AddRange(sName.FromString(64));
			data.AddRange(file);
			
			data.AddRange(DHCPConstants.DHCPMagicCookie.FromUInt());

			if (options != null)
			{
				foreach (DHCPOptions o in options)
				{
					// Each option is re-encoded here so that changes to Data since it was added
					// are picked up.
					o.Encode();
					data.AddRange(o.RawData);
				}
			}
			
			// The end marker is always appended, so Options must not already contain an
			// EndOfOptions entry or the message would end twice.
			data.Add((byte)OptionType.EndOfOptions);

			rawData = data.ToArray();
		}

		/// <summary>
		/// Returns false on a short buffer, a wrong magic cookie or options that run past the
		/// buffer; in the last case Options keeps the entries parsed so far.
		/// </summary>
		public bool Decode()
		{
			int index = 0;

			// 240 is the fixed header (1+1+1+1+4+2+2+4*4+6+10+64+128 = 236 bytes) plus the 4-byte
			// magic cookie, so every read before the options stays within the buffer.
			if (rawData == null || rawData.Length < 240)
				return false;
						
			op = (MessageType)rawData[index++];
			hType = rawData[index++];
			hLen = rawData[index++];
			hops = rawData[index++];
			xId = rawData.ToUInt(index); index += 4;
			secs = rawData.ToUShort(index); index += 2;
			flags = rawData.ToUShort(index); index += 2;

			// One scratch array is reused for all four addresses, so EIPAddress has to copy or
			// consume its bytes before the next Array.Copy overwrites them.
			byte[] ip = new byte[4];

			Array.Copy(rawData, index, ip, 0, 4); index += 4;
			cIAddr = new EIPAddress(ip);

			Array.Copy(rawData, index, ip, 0, 4); index += 4;
			yIAddr = new EIPAddress(ip);

			Array.Copy(rawData, index, ip, 0, 4); index += 4;
			sIAddr = new EIPAddress(ip);

			Array.Copy(rawData, index, ip, 0, 4); index += 4;
			gIAddr = new EIPAddress(ip);

			byte[] n = new byte[6];

			Array.Copy(rawData, index, n, 0, 6); index += 6;
			cHAddr = new MACAddress(n);

			cHAPadding = new byte[10];
			Array.Copy(rawData, index, cHAPadding, 0, 10); index += 10;

			// Trailing NUL padding is trimmed so a 64-byte field holding an empty name becomes an
			// empty string.
			sName = System.Text.Encoding.ASCII.GetString(rawData, index, 64).Trim(new char[]{ '\0' }); index += 64;
			file = new Byte[128];

			Array.Copy(rawData, index, file, 0, 128); index += 128;

			uint cookie = rawData.ToUInt(index); index += 4;

			if(cookie != DHCPConstants.DHCPMagicCookie)
				return false;

			options = new List<DHCPOptions>();

			while(true)
			{
				DHCPOptions o = new DHCPOptions();

				// A message that reaches its end without an EndOfOptions byte is rejected.
				if (index >= rawData.Length)
					return false;

				o.OptionType = (OptionType)rawData[index];

				if(o.OptionType == OptionType.EndOfOptions)
					break;

				if (o.OptionType == OptionType.Pad)  // a single byte with no length
				{
					index++;
					continue;
				}

				// The first test keeps the length byte within the buffer; the second keeps type +
				// length + value within it. Example: at index 300 with length byte 4, bytes
				// 300..305 must exist, so Length must be at least 306.
				if (index + 1 >= rawData.Length || index + 2 + rawData[index + 1] > rawData.Length)
					return false;

				o.RawData = new byte[rawData[index + 1] + 2];
				Array.Copy(rawData, index, o.RawData, 0, o.RawData.Length);

				o.Decode();

				options.Add(o);

				// Moves past type, length and value, e.g. 6 bytes for a 4-byte option.
				index += o.RawData.Length;
			}

			return true;
		}

		/// <summary>
		/// Options must already be non-null; SendDHCPReply creates the list before calling this.
		/// Repeated types are kept as separate entries.
		/// </summary>
		public void AddOption(OptionType optionType, byte[] data)
		{
			DHCPOptions o = new DHCPOptions();

			o.OptionType = optionType;
			o.Data = data;

			options.Add(o);
		}

		/// <summary>
		/// Returns the Data of the first option with the given type; data is left untouched when
		/// nothing matches.
		/// </summary>
		public bool FindOptionTypeData(OptionType optionType, ref byte[] data)
		{
			foreach (DHCPOptions o in options)
			{
				if (o.OptionType == optionType)
				{
					data = o.Data;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Reads the first byte of the DHCPMessageType option; a packet without that option, which
		/// is how BOOTP requests arrive, yields Unknown.
		/// </summary>
		public DHCPMsgType GetMsgType()
		{
			DHCPOptions o = options.Find(O => O.OptionType == OptionType.DHCPMessageType);

			if(o != null && o.Data != null && o.Data.Length > 0)
				return (DHCPMsgType)o.Data[0];

			return DHCPMsgType.Unknown;
		}

		public override string ToString()
		{
			DHCPMsgType msgType = GetMsgType();

			string s = string.Format("MSGType: {0} Xid: {1:x8} MAC: {2} CLN IP: {3} SRV IP: {4} CLN GATE IP: {5} HTYPE: {6} HLEN: {7} SECONDS: {8} FLAGS: {9:x4} HOPS: {10:x2}",
				msgType.ToString(),
				XId,
				MACAddress.Decode(cHAddr.RawData),
				cIAddr,
				yIAddr,
				sIAddr,
				hType,
				hLen,
				Secs,
				flags,
				hops);
			
			return s;
		}
	}

	/// <summary>
	/// Per-client state kept by DHCPServer, keyed by MAC. Status holds one of the strings set in
	/// ProcessPacket and CleanUp, for example Unassigned, Discovering, Reserved, Assigned,
	/// StaticAssigned, Expired, CleanResrv or BootP.
	/// </summary>
	public class DHCPRecord
	{
		MACAddress mac;
		EIPAddress assignedIP;
		/// <summary>
		/// Source address of the first packet seen from this client; replies also use it as siaddr
		/// and as the server identifier option.
		/// </summary>
		EIPAddress localIP;
		/// <summary>
		/// The stored Discover and Request packets supply the transaction ID and hardware length
		/// for replies; SendDHCPReply sends nothing when both are null.
		/// </summary>
		DHCPPacket lastDiscover;
		DHCPPacket lastRequest;
		int requestCount;
		/// <summary>
		/// Seconds added by CleanUp on each timer tick while the record holds a recent IP; compared
		/// against SecondsToTimeoutRecord.
		/// </summary>
		double sinceLast;
		string status;
		string identity;
		bool forceStatic;
		/// <summary>
		/// Set when a reply is built while a Discover is stored; a Request arriving while this is
		/// false is answered with a NAK.
		/// </summary>
		bool offerSent;
		bool complete;
		bool isBootP;

		public DHCPPacket LastDiscover { get { return lastDiscover; } set { lastDiscover = value; } }
		public DHCPPacket LastRequest { get { return lastRequest; } set { lastRequest = value; } }
		public MACAddress Mac { get { return mac; } set { mac = value; } }
		public EIPAddress AssignedIP { get { return assignedIP; } set { assignedIP = value; } }
		public EIPAddress LocalIP { get { return localIP; } set { localIP = value; } }
		public int RequestCount { get { return requestCount; } set { requestCount = value;} }
		public double SinceLast { get { return sinceLast; } set { sinceLast = value;} }
		public string Status { get { return status; } set { status = value;} }
		public string Identity { get { return identity; } set { identity = value;} }
		public bool ForceStatic { get { return forceStatic; } set { forceStatic = value;} }
		public bool OfferSent { get { return offerSent; } set { offerSent = value; } }
		public bool Complete { get { return complete; } set { complete = value; } }
		public bool IsBootP { get { return isBootP; } set { isBootP = value; } }
	}

	/// <summary>
	/// Owns the socket, the receive thread, the cleanup timer and the client record list. The
	/// receive path, the cleanup timer and GetRecordFromMACString reach the records through
	/// syncLock.
	/// </summary>
	public class DHCPServer
	{
		List<DHCPRecord> records;
		DHCPSettings dhcpSettings;
		UdpClient dhcpRawServer;
		List<DHCPUDPServices> udpServices;
		/// <summary>
		/// Serialises ProcessPacket, CleanUp, the final settings save and lookups from
		/// GetRecordFromMACString, which run on the receive thread, timer threads and caller
		/// threads.
		/// </summary>
		readonly object syncLock = new object();
		/// <summary>
		/// Polled by the receive loop; once true the loop ends and FatalError stops logging.
		/// </summary>
		bool abort;
		bool inCleanup;
		System.Timers.Timer cleanUpTimer;
		bool leaseRunning;
		Thread serverThread;

		/// <summary>
		/// Set from the server identifier of the first Offer or Ack seen from another server; later
		/// ones do not replace it.
		/// </summary>
		string duplicateDHCPServerIP;
		string duplicateDHCPServerMac;

		/// <summary>
		/// Compared against the decoded MAC text and the LocalIP text before Discover, Request and
		/// BOOTP handling; both start empty on each server thread start.
		/// </summary>
		List<string> ignoreRequestMACList;
		List<string> ignoreRequestIPList;

		EventLogger logger;
		LogEventThresholdType logThreshold;

		System.Drawing.Icon icon = new System.Drawing.Icon(@"LorroRel.ico");

		public bool Abort { get { return abort; } set { abort = value; } }

		public List<DHCPRecord> Records { get { return records; } set { records = value; } }
		public DHCPSettings DHCPSettings { get { return dhcpSettings; } set { dhcpSettings = value; } }

		public System.Drawing.Icon WindowsIcon { get { return icon; } set { icon = value; } }

		/// <summary>
		/// True once another server's Offer or Ack with a 4-byte server identifier has been seen
		/// since the thread started.
		/// </summary>
		public bool DuplicateDHCPServerDetected { get { return !string.IsNullOrEmpty(duplicateDHCPServerIP); } }
		public string DuplicateDHCPServer { get { return duplicateDHCPServerIP; } }

		/// <summary>
		/// The log level must be read first because the logger takes the threshold when it is
		/// created.
		/// </summary>
		public DHCPServer(DHCPSettings mapDHCPSettings)
		{
			dhcpSettings = mapDHCPSettings;

			TryReadDefaultLogLevel();
			logger = new EventLogger("DHCP", "Deep Thought", NotificationReceiverIP.NotificationReceiverInstance.Notification, logThreshold);
		}

		/// <summary>
		/// Leaves the threshold at Error when the LogLevel setting is missing, empty or not a
		/// member name, because a failed parse throws before the assignment.
		/// </summary>
		private void TryReadDefaultLogLevel()
		{
			logThreshold = LogEventThresholdType.Error;

			try
			{
				string logLevel = System.Configuration.ConfigurationSettings.AppSettings["LogLevel"];

				if (!string.IsNullOrEmpty(logLevel))
					logThreshold = (LogEventThresholdType)Enum.Parse(typeof(LogEventThresholdType), logLevel);
			}
			catch
			{ }
		}

		/// <summary>
		/// Replaces the record list, so records from a previous run are dropped. The list and timer
		/// are created before the thread starts, so neither ProcessPacket nor the first timer tick
		/// finds them null.
		/// </summary>
		public void StartServer()
		{
			records = new List<DHCPRecord>();			

			ThreadPool.SetMinThreads(0, 0);
			ThreadPool.SetMaxThreads(100, 0);

			dhcpRawServer = null;
			abort = false;
			inCleanup = false;
			
			// Each tick runs CleanUp under syncLock on a timer thread.
			cleanUpTimer = new System.Timers.Timer(DHCPConstants.MillisecondsBetweenRecordTimerExecution);
			cleanUpTimer.Elapsed += new ElapsedEventHandler(CleanUpTimer_Elapsed);
			cleanUpTimer.Enabled = true;			

			Thread t = new Thread(new ThreadStart(DHCPServerThreadProc));

			// A background thread does not keep the process alive if ShutDownServer is never
			// called.
			t.IsBackground = true;
			t.Start();
			serverThread = t;

			logger.AddEvent(string.Format(EventLogMessage.DHCPServerStarted.Message, logger.MachineIP), EventLogMessage.DHCPServerStarted.EventID, LogEventSevereLevelType.Info);
		}
						
		/// <summary>
		/// The wait lasts until the receive loop sees the flag, closes the socket and writes
		/// DHCPSettings.xml.
		/// </summary>
		public void ShutDownServer()
		{
			abort = true;
			serverThread.Join();
			logger.AddEvent(string.Format(EventLogMessage.DHCPServerStopped.Message, logger.MachineIP), EventLogMessage.DHCPServerStopped.EventID, LogEventSevereLevelType.Info);
		}

		public bool IPAddressAssigned(DHCPRecord record)
		{
			if (record.AssignedIP.ToString() == "0.0.0.0")
				return false;
	
			return true;
		}

		/// <summary>
		/// Walks a copy of RecentIPs, so entries can be removed inside the loop. For each entry,
		/// the records holding that address are split three ways: Reserved ones are released to
		/// CleanResrv, StaticAssigned ones are kept, and the rest age by one tick and become
		/// Expired once SinceLast passes the timeout. An entry with no Reserved holder is dropped
		/// from the list. The settings file is rewritten on every tick while RecentIPs exists.
		/// </summary>
		private void CleanUp()
		{
			// Not read by any of the code shown here; marks that a cleanup pass is in progress.
			inCleanup = true;

			if (dhcpSettings.RecentIPs != null)
			{
				foreach (string s in dhcpSettings.RecentIPs.ToList())
				{
					if (IP.Parse(s).IsZero == true)
						continue;

					IP ip = IP.Parse(s);

					bool reserved = false;
					bool stillReserved = false;
					DHCPRecord stealer = null;

					// Only records currently holding this address take part, so records on other
					// addresses do not age here.
					List<DHCPRecord> matches = (from o in records where o.AssignedIP.IPAddress == ip select o).ToList();

					foreach (DHCPRecord record in matches)
					{
						if (record.Status == "Reserved")
						{
							reserved = true;

							// A reservation whose address differs from the client's source address
							// causes the non-reserved holder of the same IP, if any, to be reset
							// below.
							if (record.AssignedIP != record.LocalIP)
								stillReserved = true;

							record.AssignedIP = EIPAddress.EmptyIP;
							record.Status = "CleanResrv";
							record.SinceLast = 0.0f;

							continue;
						}

						if (record.Status == "StaticAssigned")
						{
							continue;
						}
						else if (record.Status != "Expired")
						{
							if (record.SinceLast > DHCPConstants.SecondsToTimeoutRecord)
							{
								record.AssignedIP = EIPAddress.EmptyIP;
								record.Status = "Expired";
								record.SinceLast = 0.0f;

								continue;
							}
							else
							{
								// Adds one tick in seconds; with a 5000 ms interval each pass adds
								// 5.0, and the record expires on the first pass after SinceLast
								// exceeds SecondsToTimeoutRecord.
								record.SinceLast += DHCPConstants.MillisecondsBetweenRecordTimerExecution / 1000.0f;
								// When several records share the address, the last non-expired one
								// in the list is the one reset.
								stealer = record;
							}
						}
					}

					if (!reserved)
						dhcpSettings.RecentIPs.Remove(s);
					else
					{
						if (stillReserved && stealer != null)
						{
							stealer.AssignedIP = EIPAddress.EmptyIP;
							stealer.Status = "Unassigned";
						}
					}
				}

				XMLParser<DHCPSettings>.SerializeFromClass(dhcpSettings, "DHCPSettings.xml");
			}

			inCleanup = false;
		}

		/// <summary>
		/// Runs until abort is set: binds port 67 on all interfaces and polls for datagrams, then
		/// stops the timer, closes the socket and saves settings.
		/// </summary>
		private void DHCPServerThreadProc()
		{
			leaseRunning = false;

			dhcpRawServer = new UdpClient(new IPEndPoint(IPAddress.Any, 67));

			// Broadcast must be enabled because replies go to ReplyIP, which defaults to
			// 255.255.255.255.
			dhcpRawServer.DontFragment = true;
			dhcpRawServer.EnableBroadcast = true;

			duplicateDHCPServerIP = null;
			duplicateDHCPServerMac = null;

			ignoreRequestMACList = new List<string>();
			ignoreRequestIPList = new List<string>();

			while (!abort)
			{				
				byte[] packetData = null;

				// Returns at once when no datagram is waiting, so the loop checks abort between
				// polls and never blocks in Receive.
				ReceiveDataOnAll(ref packetData);
			}

			cleanUpTimer.Enabled = false;
			dhcpRawServer.Close();
				
			// Taken so the final save cannot overlap a CleanUp pass that is writing the same file.
			lock (syncLock)
				if (XMLParser<DHCPSettings>.SerializeFromClass(dhcpSettings, "DHCPSettings.xml") != true)
					logger.AddEvent(string.Format(EventLogMessage.FailedToSaveSettings.Message, logger.MachineIP), EventLogMessage.FailedToSaveSettings.EventID, LogEventSevereLevelType.Warning);
		}

		/// <summary>
		/// Called with syncLock held. Finds or creates the record for the packet's MAC, fills
		/// LocalIP from the first source address, then branches on the DHCP message type. Unknown
		/// types are answered as BOOTP; other server-side types such as Offer, Ack or Nak only
		/// update the record lookup.
		/// </summary>
		private void ProcessPacket(DHCPPacket packet, IPAddress sourceIP)
		{
			// An Offer or Ack arriving on port 67 comes from another server, because this server
			// sends its own replies to port 68.
			if (packet.GetMsgType() == DHCPMsgType.DHCPOffer || packet.GetMsgType() == DHCPMsgType.DHCPAck)
			{
				if (duplicateDHCPServerIP == null)
				{
					byte[] id = null;

					if (packet.FindOptionTypeData(OptionType.DHCPServerIdentifier, ref id) && id != null && id.Length == 4)
					{
						duplicateDHCPServerIP = (new IPAddress(id)).ToString();
						duplicateDHCPServerMac = MACAddress.Decode(packet.CHAddr.RawData);

						string message = "A Different DHCP Server has been detected on the network. " + Environment.NewLine +
							"If multiple DHCP Servers are running on the same network, IP Conflicts will occur. " + Environment.NewLine +
							"The IP of the alternate DHCP Server is: " + duplicateDHCPServerIP;
						// Shown on a pool thread because MessageBox.Show blocks until dismissed,
						// which would stop packet processing here.
						ThreadPool.QueueUserWorkItem(o => MessageBox.Show(message));
					}
				}
			}

			DHCPRecord record = FindRecordFromMAC(packet.CHAddr);

			if (record == null)
			{
				record = new DHCPRecord();

				record.AssignedIP = EIPAddress.EmptyIP;
				record.Mac = packet.CHAddr;
				record.ForceStatic = false;
				record.SinceLast = 0.0f;
				record.Status = "Unassigned";

				records.Add(record);
			}

			if (record.LocalIP == null)
			{
				record.LocalIP = new EIPAddress(sourceIP.GetAddressBytes());
			}

			switch (packet.GetMsgType())
			{
				case DHCPMsgType.DHCPDiscover:

					if (ignoreRequestMACList.Contains(MACAddress.Decode(packet.CHAddr.RawData)) || ignoreRequestIPList.Contains(record.LocalIP.ToString()))
						break;

					LogDHCP(DHCPMsgType.DHCPDiscover, record);

					// A MAC listed in RecentIPs takes priority over a forced static address.
					if (CheckRecentIPList(MACAddress.Decode(record.Mac.RawData)))
						record.Status = "Reserved";
					else if (record.ForceStatic)
						record.Status = "PreAssigned";
					else
						record.Status = "Discovering";

					record.OfferSent = false;

					record.LastDiscover = packet;

					if (IPAddressAssigned(record))
						SendDHCPReply(DHCPMsgType.DHCPOffer, record);

					break;

				case DHCPMsgType.DHCPRequest:

					if (ignoreRequestMACList.Contains(MACAddress.Decode(packet.CHAddr.RawData)) || ignoreRequestIPList.Contains(record.LocalIP.ToString()))
						break;

					LogDHCP(DHCPMsgType.DHCPRequest, record);

					// A Request with a new transaction ID discards the stored Discover and
					// Request, so the reply takes its ID from this packet.
					if (packet.XId != 0)
					{
						if (record.LastRequest != null)
						{
							if (packet.XId != record.LastRequest.XId)
							{
								record.LastDiscover = null;
								record.LastRequest = null;
							}
						}
					}

					// A repeat of the last Request's transaction ID, including two zero IDs, is
					// counted and gets no second reply.
					if (record.LastRequest != null && packet.XId == record.LastRequest.XId)
					{
						record.RequestCount++;
						break;
					}
					else
						record.LastRequest = null;

					// A Request with no Offer since the last Discover gets a NAK. LastRequest is
					// set only for the call, because SendDHCPReply needs a stored packet to copy
					// the transaction ID from.
					if (record.OfferSent != true)
					{
						record.LastRequest = packet;
						SendDHCPReply(DHCPMsgType.DHCPNak, record);
						record.LastRequest = null;
						break;
					}

					record.LastRequest = packet;

					record.Complete = true;

					byte[] data = null;

					// Requested IP option present: the address becomes the assignment, any
					// RecentIPs entry for it is dropped, and a change from the current assignment
					// marks the client as forced static.
					if (packet.FindOptionTypeData(OptionType.RequestedIPAddress, ref data) && data != null && data.Length == 4)
					{
						IPAddress ip = new IPAddress(data);

						if (dhcpSettings.RecentIPs != null && dhcpSettings.CheckIPExistsInRecentList(ip.ToString()))
							dhcpSettings.RecentIPs.RemoveAll(o => o.Split(' ')[0] == ip.ToString());

						EIPAddress ipAddress = new EIPAddress(ip.GetAddressBytes());

						if (ipAddress.IPAddress != record.AssignedIP.IPAddress)
							record.ForceStatic = true;
						record.AssignedIP = ipAddress;

						if (record.Status == "Reserved")
							record.Status = "StaticAssigned";
						else if (record.ForceStatic == true)
							record.Status = "StaticAssigned";
						else
							record.Status = "Assigned";
					}
					else
					{
						// Without the option, the client's ciaddr becomes the assignment.
						record.AssignedIP = new EIPAddress(packet.CIAddr.ToByteArray());

						if (record.Status == "Reserved")
							record.Status = "StaticAssigned";
						else if (record.ForceStatic == true)
							record.Status = "StaticAssigned";
						else
							record.Status = "Assigned";
					}

					if (record.LocalIP != null)
					{
						if ((new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[0] == 0 && 
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[1] == 0 && 
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[2] == 0 && 
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[3] == 0)
						{
							return;
						}

						// When the assigned address equals the source address it is zeroed in
						// place, so the Ack carries yiaddr 0.0.0.0.
						if (record.AssignedIP.IPAddress.Equals(new IPAddress(record.LocalIP.ToByteArray())))
						{
							record.AssignedIP.IPAddress = EIPAddress.EmptyIP.IPAddress;
						}
					}

					SendDHCPReply(DHCPMsgType.DHCPAck, record);

					break;

				case DHCPMsgType.DHCPInform:

					// A stored Discover or Request is reused, so the Ack may carry that older
					// packet's transaction ID rather than this Inform's.
					if (record.LastDiscover == null && record.LastRequest == null)
						record.LastRequest = packet;

					SendDHCPReply(DHCPMsgType.DHCPAck, record);

					break;

				case DHCPMsgType.DHCPRelease:

					LogDHCP(DHCPMsgType.DHCPRelease, record);

					record.Complete = false;
					record.OfferSent = false;

					// Release drops the assignment, its RecentIPs entry and both stored packets; a
					// ForceStatic client goes back to StaticAssigned, others to Unassigned.
					record.AssignedIP = new EIPAddress(new byte[] { 0, 0, 0, 0 });

					if (dhcpSettings.RecentIPs != null)
					{
						if (dhcpSettings.CheckIPExistsInRecentList(new IPAddress(packet.CIAddr.ToByteArray()).ToString()))
							dhcpSettings.RecentIPs.RemoveAll(o => o.Split(' ')[0] == new IPAddress(packet.CIAddr.ToByteArray()).ToString());
					}

					if (record.Status == "Reserved")
						record.Status = "Unassigned";
					else if (record.ForceStatic == true)
						record.Status = "StaticAssigned";
					else
						record.Status = "Unassigned";

					record.LastDiscover = null;
					record.LastRequest = null;

					if (record.LocalIP != null)
					{
						if ((new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[0] == 0 &&
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[1] == 0 &&
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[2] == 0 &&
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[3] == 0)
						{
							return;
						}

						if (new IPAddress(record.LocalIP.ToByteArray()).Equals(new IPAddress(packet.CIAddr.ToByteArray())))
						{
							record.LocalIP = new EIPAddress(new byte[] { 0, 0, 0, 0 });
						}
					}

					break;

				case DHCPMsgType.DHCPDecline:

					LogDHCP(DHCPMsgType.DHCPDecline, record);

					if (dhcpSettings.RecentIPs != null)
					{
						if (dhcpSettings.CheckIPExistsInRecentList(new IPAddress(packet.CIAddr.ToByteArray()).ToString()))
							dhcpSettings.RecentIPs.RemoveAll(o => o.Split(' ')[0] == new IPAddress(packet.CIAddr.ToByteArray()).ToString());
					}

					// Decline clears the record like Release, but sets the status to Unknown and
					// never resets LocalIP.
					record.Complete = false;
					record.OfferSent = false;
					record.AssignedIP = new EIPAddress(new byte[] { 0, 0, 0, 0 });
					record.LastDiscover = null;
					record.LastRequest = null;
					record.Status = "Unknown";

					if (record.LocalIP != null)
					{
						if ((new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[0] == 0 &&
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[1] == 0 &&
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[2] == 0 &&
							(new IPAddress(record.LocalIP.ToByteArray())).GetAddressBytes()[3] == 0)
						{
							return;
						}

						if (record.AssignedIP.IPAddress.Equals(new IPAddress(record.LocalIP.ToByteArray())))
						{
							record.AssignedIP.IPAddress = EIPAddress.EmptyIP.IPAddress;
						}
					}
					break;

				default:

					if (packet.GetMsgType() != DHCPMsgType.Unknown)  // another server's offer, ack or nak is no BootP request
						break;

					// Set before the ignore check, so ignored clients still show BootP.
					record.Status = "BootP";

					if (ignoreRequestMACList.Contains(MACAddress.Decode(packet.CHAddr.RawData)) || ignoreRequestIPList.Contains(record.LocalIP.ToString()))
						break;

					LogDHCP(DHCPMsgType.BOOTPRequest, record);

					record.IsBootP = true;
					record.LastRequest = packet;
					record.Status = "BootP";

					// The source address of the request is passed on so the BOOTP reply's siaddr
					// uses it instead of LocalIP.
					SendDHCPReply(DHCPMsgType.BOOTPReply, record, sourceIP);

					break;
			}
		}
		
		/// <summary>
		/// Entry point for callers outside the receive thread, so the lookup runs under syncLock;
		/// the string must be in a form the MACAddress constructor accepts.
		/// </summary>
		public DHCPRecord GetRecordFromMACString(string mac)
		{
			MACAddress macAddress = new MACAddress(mac);

			lock (syncLock)
				return FindRecordFromMAC(macAddress);
		}
		
		/// <summary>
		/// Linear search by MAC value; callers must hold syncLock. Both sides are rebuilt from
		/// their bytes so the comparison goes by the bytes rather than by object identity.
		/// </summary>
		private DHCPRecord FindRecordFromMAC(MACAddress mac)
		{
			return records.Find(o => new MACAddress(o.Mac.ToByteArray()).Equals(new MACAddress(mac.ToByteArray())));
		}

		/// <summary>
		/// Any failure while formatting, such as a null LocalIP, is swallowed so logging cannot
		/// stop packet handling.
		/// </summary>
		private void LogDHCP(DHCPMsgType type, DHCPRecord record)
		{
			try
			{
				string name = type.ToString();
				string sourceMAC = record.Mac.ToString();
				string clientIP = record.AssignedIP.ToString();

				IPAddress ipClient = new IPAddress(record.LocalIP.ToByteArray());
				string ipText = string.Format("{0}.{1}.{2}.{3}", ipClient.GetAddressBytes()[0], ipClient.GetAddressBytes()[1], ipClient.GetAddressBytes()[2], ipClient.GetAddressBytes()[3]);

				logger.AddEvent(string.Format(EventLogMessage.DHCPLog.Message, logger.MachineIP, name, sourceMAC, clientIP, ipText), EventLogMessage.DHCPLog.EventID, LogEventSevereLevelType.Info);
			}
			catch { }
		}
		
		/// <summary>
		/// Builds and broadcasts an Offer, Ack, Nak or BOOTP reply from the record and its stored
		/// packets. The transaction ID and hardware length come from the stored Discover when
		/// present, otherwise from the stored Request. receivedFrom must be non-null for
		/// BOOTPReply.
		/// </summary>
		private void SendDHCPReply(DHCPMsgType replyType, DHCPRecord record, IPAddress receivedFrom = null)
		{
			DHCPPacket discoverPacket = null;
			DHCPPacket requestPacket = null;

			if(record.LastDiscover != null)
				discoverPacket = record.LastDiscover;

			if (record.LastRequest != null)
				requestPacket = record.LastRequest;

			// With no stored packet there is no transaction ID to answer, so nothing is sent.
			if(discoverPacket == null && requestPacket == null)
				return;

			DHCPPacket sendPacket = new DHCPPacket();
						
			byte msgType = 0;

			switch (replyType)
			{
				case DHCPMsgType.DHCPOffer:
					msgType = (byte)DHCPMsgType.DHCPOffer; 
					break;
				case DHCPMsgType.DHCPAck:
					msgType = (byte)DHCPMsgType.DHCPAck;
					break;
				case DHCPMsgType.DHCPNak:
					msgType = (byte)DHCPMsgType.DHCPNak;
					break;
				case DHCPMsgType.BOOTPReply:
					msgType = (byte)DHCPMsgType.BOOTPReply;
					break;
			}
		
			sendPacket.Op = MessageType.BootReply;
			sendPacket.HType = 1; // Hardware Address Type

			if (discoverPacket == null)
				sendPacket.HLen = requestPacket.HLen; // Hardware Address Length
			else
				sendPacket.HLen = discoverPacket.HLen; // Hardware Address Length

			sendPacket.Hops = 0;			
	
			if (discoverPacket == null)
				sendPacket.XId = requestPacket.XId;
			else
			    sendPacket.XId = discoverPacket.XId;
						 
			sendPacket.Secs = 0;
			// With the broadcast flag clear and ciaddr zero, the destination depends entirely on
			// ReplyIP.
			sendPacket.Flags = 0;
			sendPacket.CIAddr = new EIPAddress(new byte[] { 0, 0, 0, 0 });
			
			sendPacket.YIAddr = new EIPAddress(record.AssignedIP.ToByteArray());

			if (replyType == DHCPMsgType.BOOTPReply)
			{
				sendPacket.SIAddr = new EIPAddress(receivedFrom.GetAddressBytes());
			}
			else
			{
				sendPacket.SIAddr = new EIPAddress(record.LocalIP.ToByteArray());
			}

			// Gateway, SubNetMask and both DNS settings must be dotted quads; BitParser throws
			// otherwise, and the exception is not caught here.
			sendPacket.GIAddr = new EIPAddress(BitParser(dhcpSettings.Gateway));

			sendPacket.CHAddr = new MACAddress(new byte[6] { record.Mac.ToByteArray()[0], record.Mac.ToByteArray()[1], record.Mac.ToByteArray()[2], record.Mac.ToByteArray()[3], record.Mac.ToByteArray()[4], record.Mac.ToByteArray()[5] });
			
			sendPacket.CHAPadding = new byte[10];
			sendPacket.SName = "";
			sendPacket.File = new byte[128];	
			
			sendPacket.Options = new List<DHCPOptions>();

			if (replyType != DHCPMsgType.BOOTPReply)
			{
				sendPacket.AddOption(OptionType.DHCPMessageType, new byte[] { msgType });
				sendPacket.AddOption(OptionType.SubnetMask, BitParser(dhcpSettings.SubNetMask));
				sendPacket.AddOption(OptionType.Router, BitParser(dhcpSettings.Gateway));
				sendPacket.AddOption(OptionType.NetworkTimeProtocolServers, BitParser(dhcpSettings.Gateway));
				sendPacket.AddOption(OptionType.DomainNameServer, BitParser(dhcpSettings.PrimaryDNS));
				// Each DNS server goes out as its own DomainNameServer option rather than as one
				// option with two addresses.
				sendPacket.AddOption(OptionType.DomainNameServer, BitParser(dhcpSettings.SecondaryDNS));
				sendPacket.AddOption(OptionType.DHCPServerIdentifier, record.LocalIP.ToByteArray());
			}
			else
			{
				// A BOOTP reply carries only the message type option plus the end marker.
				sendPacket.AddOption(OptionType.DHCPMessageType, new byte[] { msgType });
			}
							
			sendPacket.Encode();

			// Any reply built while a Discover is stored counts as an offer, including an Ack or
			// Nak.
			if(discoverPacket != null)
				record.OfferSent = true;

			try
			{
				if (dhcpRawServer == null)
					return;

				// Sent to ReplyIP on port 68. A short send is logged; an exception leads to one
				// retry below, and a second exception is reported through FatalError.
				if (dhcpRawServer.Send(sendPacket.RawData, sendPacket.RawData.Length, new IPEndPoint(IPAddress.Parse(dhcpSettings.ReplyIP), 68)) != sendPacket.RawData.Length)
					logger.AddEvent(string.Format(EventLogMessage.DHCPEncodeLengthIssue.Message, logger.MachineIP), EventLogMessage.DHCPEncodeLengthIssue.EventID, LogEventSevereLevelType.Info);
			}
			catch (Exception)
			{
				try
				{
					if (dhcpRawServer == null)
						return;

					if(dhcpRawServer.Send(sendPacket.RawData, sendPacket.RawData.Length, new IPEndPoint(IPAddress.Parse(dhcpSettings.ReplyIP), 68)) != sendPacket.RawData.Length)
						logger.AddEvent(string.Format(EventLogMessage.DHCPEncodeLengthIssue.Message, logger.MachineIP), EventLogMessage.DHCPEncodeLengthIssue.EventID, LogEventSevereLevelType.Info);
				}
				catch (Exception)
				{
					FatalError(new Exception("UDP Server Problem: Send Crashed"));
				}
			}
		}

		byte[] BitParser(string bits)
		{
			byte[] vs = new byte[4];

			string[] strbytes = bits.Split('.');

			vs[0] = (byte)int.Parse(strbytes[0]);
			vs[1] = (byte)int.Parse(strbytes[1]);
			vs[2] = (byte)int.Parse(strbytes[2]);
			vs[3] = (byte)int.Parse(strbytes[3]);

			return vs;
		}

		/// <summary>
		/// Nothing is logged during shutdown, because sends can fail once the socket has closed.
		/// </summary>
		private void FatalError(Exception e)
		{
			if (abort == true)
				return;

			logger.AddEvent(string.Format(EventLogMessage.DHCPFatalError.Message, logger.MachineIP, e), EventLogMessage.DHCPFatalError.EventID, LogEventSevereLevelType.Error);
		}

		public bool old__SendData(byte[] sendData)
		{
			return true;
		}

		/// <summary>
		/// RecentIPs entries are "&lt;ip&gt; &lt;mac&gt;"; the text after the first space is
		/// trimmed and compared with the decoded MAC string.
		/// </summary>
		private bool CheckRecentIPList(string mac)
		{
			if(mac == null)
				return false;

			if (dhcpSettings.RecentIPs != null)
			{
				foreach (string s in dhcpSettings.RecentIPs)
				{
					if(s == null)
						continue;

					string m = s.Substring(s.IndexOf(" ")).Trim();

					if (m == mac)
						return true;
				}
			}

			return false;
		}

		public bool old_ReceiveData(ref byte[] receivedData)
		{
			if (abort == true)
				return false;

			IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);

			var data = dhcpRawServer.BeginReceive(null, null);

			var waitHandle = data.AsyncWaitHandle;

			try
			{
				if (!data.IsCompleted)
				{
					waitHandle.WaitOne(1000, false);

					if (!data.IsCompleted)
					{
						return false;
					}
				}
				receivedData = dhcpRawServer.EndReceive(data, ref remoteIpEndPoint);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reads at most one datagram per call, and only when bytes are already waiting. Datagrams
		/// that fail to decode are dropped, yet the call still returns true.
		/// </summary>
		public bool ReceiveDataOnAll(ref byte[] receivedData)
		{
			if (abort == true)
				return false;

			if (dhcpRawServer.Available > 0)
			{
				IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);

				receivedData = dhcpRawServer.Receive(ref remoteIpEndPoint);

				DHCPPacket packet = new DHCPPacket();
				packet.RawData = receivedData;

				// Processing runs under syncLock, so a CleanUp tick never sees a record half
				// updated.
				if (packet.Decode())
					lock (syncLock)
						ProcessPacket(packet, remoteIpEndPoint.Address);

				return true;
			}

			return false;
		}
		
		private bool SendData(byte[] sendData)
		{
			try
			{
				if (dhcpRawServer == null)
					return false;

				if (dhcpRawServer.Send(sendData, sendData.Length, new IPEndPoint(IPAddress.Parse(dhcpSettings.ReplyIP), 68)) != sendData.Length)
					logger.AddEvent(string.Format(EventLogMessage.DHCPEncodeLengthIssue.Message, logger.MachineIP), EventLogMessage.DHCPEncodeLengthIssue.EventID, LogEventSevereLevelType.Warning);

				return true;
			}
			catch (Exception ex)
			{
				logger.AddEvent(ex.ToString(), EventLogMessage.DHCPException.EventID, LogEventSevereLevelType.Warning);
				return false;
			}
		}

		/// <summary>
		/// Timer ticks arrive on thread pool threads; the lock makes a tick wait for any packet
		/// being processed.
		/// </summary>
		private void CleanUpTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			lock (syncLock)
				CleanUp();
		}
	}


	/// <summary>
	/// Server settings saved to and loaded from DHCPSettings.xml; the scalar settings are XML
	/// attributes, while RawData is excluded from the file.
	/// </summary>
	public class DHCPSettings
	{
		byte[] rawData;
		string subnetMask;
		string gateway;
		string primaryDNS;
		string secondaryDNS;
		string domain;
		string replyIP = IPAddress.Broadcast.ToString();
		List<string> recentIPs;

		[System.Xml.Serialization.XmlIgnore]
		public byte[] RawData { get { return rawData; } set { rawData = value; } }

		[System.Xml.Serialization.XmlAttribute("SubNetMask")]
		public string SubNetMask { get { return subnetMask; } set { subnetMask = value; } }
		[System.Xml.Serialization.XmlAttribute("Gateway")]
		public string Gateway { get { return gateway; } set { gateway = value; } }
		[System.Xml.Serialization.XmlAttribute("PrimaryDNS")]
		public string PrimaryDNS { get { return primaryDNS; } set { primaryDNS = value; } }
		[System.Xml.Serialization.XmlAttribute("SecondaryDNS")]
		public string SecondaryDNS { get { return secondaryDNS; } set { secondaryDNS = value; } }
		[System.Xml.Serialization.XmlAttribute("Domain")]
		public string Domain { get { return domain; } set { domain = value; } }
		[System.Xml.Serialization.XmlAttribute("ReplyIP")]
		public string ReplyIP { get { return replyIP; } set { replyIP = value; } }
		/// <summary>
		/// Each entry is "&lt;ip&gt; &lt;mac&gt;"; CleanUp, CheckRecentIPList and ProcessPacket
		/// split it at the first space.
		/// </summary>
		public List<string> RecentIPs { get { return recentIPs; } set { recentIPs = value; } }

		/// <summary>
		/// Keeps at most one entry per IP: an existing entry whose text before the first space
		/// matches the new one is removed first. Creates the list on first use.
		/// </summary>
		public void AddToRecentIPList(string ip)
		{
			if(recentIPs != null)
				if(CheckIPExistsInRecentList(ip.Split(' ')[0]) != false)
					recentIPs.RemoveAll(o => o.Split(' ')[0] == ip.Split(' ')[0]);

			if(recentIPs == null)
				recentIPs = new List<string>();
			
			recentIPs.Add(ip);
		}

		/// <summary>
		/// Matches on the text before the first space of each entry.
		/// </summary>
		public bool CheckIPExistsInRecentList(string ip)
		{
			if(recentIPs == null)
				return false;

			foreach(string s in recentIPs)
			{
				string i = s.Substring(0, s.IndexOf(" "));

				if(i == ip)
					return true;
			}

			return false;
		}
	}
}
